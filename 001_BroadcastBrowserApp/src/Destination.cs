/*
 * Drives one output destination from its settings. StartAsync creates a video output through the
 * current provider and wires its audio, either embedded in that output or through a separate
 * WindowsAudioOutput reading the same OutputRoute, then publishes it as Output. StopAsync disposes
 * the audio first and then the video output. ReconfigureAsync uses RequiresOutputRestart to choose
 * between a full stop and an in-place update of the route, processing settings and audio.
 * UpdateDeviceAsync swaps the device and provider, and stops the output when the configuration no
 * longer fits. Start, stop and device updates return early while Busy is set.
 */
using System.Linq;

using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

public sealed class Destination
{
    private IVideoOutputProvider currentProvider;
    /// <summary>
    /// Delegate attached to the running output's Stopped event, kept so UnobserveStop can detach
    /// exactly the same instance.
    /// </summary>
    private EventHandler outputStoppedHandler;
    private WindowsAudioOutput audioOutput;
    /// <summary>
    /// Audio failure text shown by AudioStatus; it takes precedence over the live audio output's
    /// own Error and is cleared on every start and restart.
    /// </summary>
    private string audioError;
    /// <summary>
    /// Label for embedded audio, used by AudioStatus when no WindowsAudioOutput exists.
    /// </summary>
    private string audioName;
    /// <summary>
    /// Null until the first start; written with Volatile so the running output, which reads it
    /// through CurrentProcessingSettings, sees replacements made by ReconfigureAsync.
    /// </summary>
    private OutputSettings processingSettings;

    public Destination(DestinationSettings configuration, OutputDevice device,
        IVideoOutputProvider provider)
    {
        currentProvider = provider;
        Configuration = configuration;
        Device = device;
        // The route lives as long as the destination and is updated in place, so the running
        // output and audio reader keep pulling from the same object.
        Route = new OutputRoute(configuration.Name) { Scale = configuration.Scale };
    }

    internal long AudioFramesRead => audioOutput?.SourceFramesRead ?? 0;
    /// <summary>
    /// Order of precedence: audio set to "off", then any stored or live audio error, then the
    /// Windows output name, embedded label or AudioDevices label, suffixed by whether video is
    /// running.
    /// </summary>
    public string AudioStatus => Configuration.AudioDeviceId == "off" ? "Audio: Off"
        : (audioError ?? audioOutput?.Error) is { } error ? $"AUDIO FAULT · {error}"
        : $"Audio: {audioOutput?.Name ?? audioName ?? AudioDevices.Label(Configuration, Device?.ProviderId)}{(Output is null ? " · stopped" : " · follows video")}";

    public DestinationSettings Configuration { get; private set; }
    /// <summary>
    /// True when the new settings can only take effect by recreating the output rather than
    /// updating it live.
    /// </summary>
    internal bool RequiresOutputRestart(DestinationSettings settings)
    {
        string providerId = currentProvider?.Id ?? Device?.ProviderId;
        bool audioChanged = !AudioDevices.SameRoute(settings, Configuration, providerId);
        // While running, an audio route change forces a restart only if either side resolves to
        // embedded audio, because embedded audio is attached at start; a separate Windows device
        // is swapped live by ReconfigureAsync. If Resolve throws, audioChanged stays true and the
        // change counts as a restart.
        if (audioChanged && Output is not null)
        {
            try { audioChanged = AudioDevices.Resolve(settings, providerId) == "embedded"
                || AudioDevices.Resolve(Configuration, providerId) == "embedded"; }
            catch (InvalidOperationException) { }
        }
        // NDI and ZENVAREX outputs are created under the destination name, so a rename needs a new
        // output. The && binds tighter than ||.
        bool identityChanged = audioChanged
            || currentProvider?.Id is "ndi" or "zenvarex" && settings.Name != Configuration.Name;
        // A mode change, a transport-level processing change (compared without a mode) or, for
        // zenvarex, an alpha change also needs a new output.
        return identityChanged
            || settings.ModeId != Configuration.ModeId
            || ProcessingSettings(settings, null)
                .RequiresTransportRestart(ProcessingSettings(Configuration, null))
            || currentProvider?.Id == "zenvarex" && settings.Alpha != Configuration.Alpha;
    }

    public async Task ReconfigureAsync(DestinationSettings settings)
    {
        // A different device needs a new Destination rather than reconfiguration.
        if (settings.DeviceId != Configuration.DeviceId)
            throw new InvalidOperationException("A destination cannot change its device in place.");
        string providerId = currentProvider?.Id ?? Device?.ProviderId;
        // Computed before Configuration is replaced, since SameRoute compares against the old
        // settings.
        bool audioChanged = !AudioDevices.SameRoute(settings, Configuration, providerId);
        // After a restart stop, Output is null, so the live audio swap below is skipped and the
        // new settings apply on the next StartAsync.
        if (RequiresOutputRestart(settings))
        {
            await StopAsync();
            audioError = audioName = null;
        }
        Configuration = settings;
        // Exists once an output has been started; the new value keeps the mode the output started
        // with and reaches it through its CurrentProcessingSettings callback.
        if (processingSettings is not null)
            Volatile.Write(ref processingSettings,
                ProcessingSettings(settings, processingSettings.Mode));
        Route.Name = settings.Name;
        Route.Scale = settings.Scale;
        // Live audio swap: the old Windows audio output is disposed before the new one opens, and
        // a failure shows as audioError without stopping video.
        if (audioChanged && Output is not null)
        {
            Busy = true;
            try
            {
                var next = audioOutput;
                audioOutput = null;
                audioError = audioName = null;
                if (next is not null) await Task.Run(next.Dispose);
                string audioId = AudioDevices.Resolve(settings, providerId);
                if (audioId != "off") await StartWindowsAudioAsync(audioId, Output);
            }
            catch (Exception ex) { audioError = ex.Message; }
            finally { Busy = false; }
            // A Stopped event during the swap was skipped by the handler because Busy was set, so
            // the stop is carried out here.
            if (Output is IVideoOutputStopNotification { IsStopped: true })
                await StopAsync();
        }
    }

    /// <summary>
    /// Audio keeps running only while the video output has no error and has not reported stopping;
    /// audioOutput is assigned only after Start succeeds, and a failed start disposes the new
    /// instance before rethrowing.
    /// </summary>
    private async Task StartWindowsAudioAsync(string audioId, IVideoOutput output)
    {
        var next = new WindowsAudioOutput();
        try
        {
            await Task.Run(() => next.Start(audioId, new AudioRouteReader(Route), () =>
                output.Statistics.Error is null
                && output is not IVideoOutputStopNotification { IsStopped: true }));
            audioOutput = next;
        }
        catch
        {
            await Task.Run(next.Dispose);
            throw;
        }
    }
    /// <summary>
    /// With keying off, alpha is forced to Opaque except for "zenvarex:" device ids, which keep
    /// their configured Alpha; the external flag is set only for KeyingMode.External.
    /// </summary>
    private static OutputSettings ProcessingSettings(DestinationSettings settings, VideoMode mode)
        => new(mode, settings.EffectiveKeying is KeyingMode.External,
            settings.EffectiveKeying == KeyingMode.Off && !settings.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal) ? AlphaMode.Opaque : settings.Alpha,
            settings.EffectiveKeying, settings.AlphaLumaThreshold,
            settings.Filter);

    public OutputDevice Device { get; private set; }
    /// <summary>
    /// False when Device is null, lacks the configured mode, or cannot do the configured keying in
    /// that mode.
    /// </summary>
    public bool Available => Device is { } device
        && device.Modes.Any(m => m.Id == Configuration.ModeId)
        && device.SupportsKeying(Configuration.EffectiveKeying, Configuration.ModeId);

    /// <summary>
    /// Ignored while Busy. On losing availability the output is stopped and Error explains why; on
    /// regaining it the old error is cleared, while an error on a device that stayed available is
    /// kept.
    /// </summary>
    public async Task UpdateDeviceAsync(OutputDevice available,
        IVideoOutputProvider outputProvider)
    {
        if (Busy) return;
        bool wasAvailable = Available;
        Device = available;
        currentProvider = outputProvider;
        if (!Available)
        {
            await StopAsync();
            Error = Device is null
                ? "Device disconnected. Reconnect it to enable Start."
                : "Configured format or keying is unavailable. Open Output setup.";
        }
        else if (!wasAvailable) Error = null;
    }

    public OutputRoute Route { get; }
    public IVideoOutput Output { get; private set; }
    public string Error { get; private set; }
    public bool Busy { get; private set; }
    /// <summary>
    /// Errors reported from outside are shown only while no output is running.
    /// </summary>
    internal void ReportStartFailure(string message)
    {
        if (Output is null) Error = message;
    }

    /// <summary>
    /// Order: check availability and mode, check the license, create the output (named for NDI and
    /// zenvarex), hook the stop event, resolve audio, start video, check the license again, publish
    /// Output, then start Windows audio. Any failure before Output is set disposes the output and
    /// ends in Error.
    /// </summary>
    public async Task StartAsync()
    {
        if (Busy || Output is not null) return;
        Busy = true;
        Error = null;
        audioError = audioName = null;
        try
        {
            if (!Available || currentProvider is null)
                throw new InvalidOperationException(
                    "Configured device is unavailable. Reconnect it and open Output setup.");
            var mode = Device.Modes.FirstOrDefault(m => m.Id == Configuration.ModeId)
                ?? throw new InvalidOperationException(
                    "Configured format is unavailable. Open Output setup.");
            await OutputLicensePolicy.EnsureAsync(currentProvider.Id);
            var output = currentProvider is NdiOutputProvider ndi
                ? ndi.CreateNamed(Device, Configuration.Name)
                : currentProvider is ZenvarexOutputProvider zenvarex
                    ? zenvarex.CreateNamed(Device, Configuration.Name)
                    : currentProvider.Create(Device);
            ObserveStop(output);
            try
            {
                string audioId = "off";
                // A resolution failure does not block video: its message goes to audioError and
                // audio stays off.
                try { audioId = AudioDevices.Resolve(Configuration, currentProvider.Id); }
                catch (Exception ex) { audioError = ex.Message; }
                if (audioId == "embedded")
                {
                    if (output is not IEmbeddedAudioOutput embedded)
                        throw new InvalidOperationException(
                            "This output does not support embedded audio.");
                    embedded.AudioReader = new AudioRouteReader(Route);
                    audioName = currentProvider.Id == "zenvarex"
                        ? "ZENVAREX Transport · stereo 48 kHz"
                        : currentProvider.Id == "ndi"
                            ? "Embedded NDI · stereo 48 kHz"
                            : "Embedded SDI / HDMI · stereo 48 kHz";
                }
                // Stored first so the callback in startSettings returns whatever ReconfigureAsync
                // writes later.
                Volatile.Write(ref processingSettings, ProcessingSettings(Configuration, mode));
                var startSettings = processingSettings with
                {
                    CurrentProcessingSettings = () => Volatile.Read(ref processingSettings),
                };
                await Task.Run(() => output.Start(startSettings,
                    Route.AcquireFrame, () => Route.Scale));
                // If this second check throws, the already started output is disposed by the catch
                // below.
                await OutputLicensePolicy.EnsureAsync(currentProvider.Id);
                Output = output;
                if (audioId != "off" && audioId != "embedded")
                {
                    // A Windows audio failure leaves video running, with the fault shown through
                    // AudioStatus.
                    try { await StartWindowsAudioAsync(audioId, output); }
                    catch (Exception ex)
                    {
                        audioError = ex.Message;
                        audioOutput = null;
                    }
                }
            }
            catch
            {
                UnobserveStop(output);
                await Task.Run(output.Dispose);
                throw;
            }
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { Busy = false; }
        // Handles a stop that arrived during start, which the handler skipped because Busy was
        // set.
        if (Output is IVideoOutputStopNotification { IsStopped: true }) await StopAsync();
    }

    /// <summary>
    /// Output is cleared before disposal so the stop handler and AudioStatus see the destination as
    /// stopped. Audio goes first, as its keep-alive check reads the video output, and an audio
    /// cleanup error does not prevent video disposal.
    /// </summary>
    public async Task StopAsync()
    {
        if (Busy) return;
        Busy = true;
        var output = Output;
        Output = null;
        try
        {
            var audio = audioOutput;
            audioOutput = null;
            try { if (audio is not null) await Task.Run(audio.Dispose); }
            catch (Exception ex) { audioError = "Audio cleanup: " + ex.Message; }
            if (output is not null)
            {
                UnobserveStop(output);
                await Task.Run(output.Dispose);
            }
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { Busy = false; }
    }

    private void ObserveStop(IVideoOutput output)
    {
        if (output is not IVideoOutputStopNotification notification) return;
        // The stop runs on the WPF application dispatcher and acts only if this output is still
        // current and nothing else is in progress.
        outputStoppedHandler = (_, _) => System.Windows.Application.Current.Dispatcher
            .InvokeAsync(async () =>
            {
                if (ReferenceEquals(Output, output) && !Busy) await StopAsync();
            });
        notification.Stopped += outputStoppedHandler;
    }

    private void UnobserveStop(IVideoOutput output)
    {
        // Only one handler is held at a time, matching the single current output.
        if (output is IVideoOutputStopNotification notification
            && outputStoppedHandler is not null)
        {
            notification.Stopped -= outputStoppedHandler;
            outputStoppedHandler = null;
        }
    }
}
