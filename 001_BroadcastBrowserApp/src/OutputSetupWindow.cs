/*
 * Shows a modal form for adding or editing one output destination and returns the chosen settings
 * in Result when the dialog succeeds. The window owns the surrounding layout, the license gate,
 * the duplicate checks against the other outputs and a hardware check that runs off the UI thread.
 * The nested Editor owns the form controls and their interlocked state: device, then format,
 * keying, alpha and filter. Editor raises SelectionChanged after each option recalculation, and
 * the window uses it to enable Save. Later discovery results arrive through UpdateDevices, which
 * hands the editor only devices that no other output uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;
using BroadcastBrowser.Graphics;

namespace BroadcastBrowser.App;

public sealed class OutputSetupWindow : Window
{
    /// <summary>
    /// Last device list given to the window, including devices that other outputs use;
    /// UpdateDevices compares against it before rebuilding the editor's list.
    /// </summary>
    IReadOnlyList<OutputDevice> devices;
    readonly Editor editor;
    readonly ResamplingCapabilities resampling;
    readonly TextBlock discoveryStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    readonly Expander discoveryDetails = new() { Header = "Device discovery details" };
    readonly StackPanel rows = new();
    readonly Button save = new() { IsDefault = true };
    readonly TextBlock configurationStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// saving is true while a save is validating, and it blocks re-entry and device refreshes.
    /// closed is set once the window has closed, so work that finishes afterwards touches no UI.
    /// </summary>
    bool saving, closed;
    /// <summary>
    /// Settings of every other configured output, used to exclude their devices and to check for
    /// unique names and device Ids.
    /// </summary>
    readonly List<DestinationSettings> otherOutputs;
    /// <summary>
    /// Null until a save succeeds; it is set just before DialogResult becomes true.
    /// </summary>
    public DestinationSettings Result { get; private set; }

    public OutputSetupWindow(IReadOnlyList<OutputDevice> available, DestinationSettings current, string discoveryMessage,
        ResamplingCapabilities resamplingCapabilities = null, IEnumerable<DestinationSettings> otherOutputs = null)
    {
        devices = available;
        // Resampling.Probe runs only when the caller passes no capabilities.
        resampling = resamplingCapabilities ?? Resampling.Probe();
        // Copied into a list because it is enumerated on every device refresh and every save.
        this.otherOutputs = (otherOutputs ?? Array.Empty<DestinationSettings>()).ToList();
        Title = current == null ? "Add output — Broadcast Browser" : "Configure " + current.Name + " — Broadcast Browser";
        Width = 860; Height = 840; MinWidth = 760; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, typeof(Window));

        var content = new DockPanel { Margin = new Thickness(24) };
        Content = content;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = current == null ? "Add output" : "Configure " + current.Name,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Choose the video and audio settings for this output. Audio follows its routed tab.",
            Margin = new Thickness(0, 8, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });
        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);
        var footerActions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(footerActions, Dock.Right);
        footer.Children.Add(footerActions);
        footer.Children.Add(new TextBlock
        {
            Text = current == null ? "New outputs start stopped." : "Changes apply live where possible. Format, embedded audio routing, hardware keying, and transport name changes restart a running output.",
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        });
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        // Setting DialogResult closes a window shown with ShowDialog; IsCancel also maps Esc to
        // this button.
        cancel.Click += (_, _) => DialogResult = false;
        footerActions.Children.Add(cancel);
        save.Content = current == null ? "Add output" : "Save changes";
        // Save stays disabled while there is a problem, and the tooltip shows the reason even in
        // that disabled state.
        ToolTipService.SetShowOnDisabled(save, true);
        // The async lambda lets validation await off the UI thread; SaveAsync catches its own
        // exceptions, so none escape the handler.
        save.Click += async (_, _) => await SaveAsync();
        footerActions.Children.Add(save);

        var scroll = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        content.Children.Add(scroll);
        // Picks the lowest "Output n" not already taken, ignoring case. For example, with others
        // named "Output 1" and "output 2", number becomes 3 and a new output is proposed as
        // "Output 3".
        var number = 1;
        while (this.otherOutputs.Any(o => string.Equals(o.Name, "Output " + number, StringComparison.OrdinalIgnoreCase))) number++;
        editor = new Editor(EligibleDevices(available), current, number, resampling);
        // Subscribed after the Editor constructor has run, so selection changes made during
        // construction do not reach the window; the explicit call at the end of this constructor
        // covers them.
        editor.SelectionChanged += UpdateSaveAvailability;
        rows.Children.Add(editor.Panel);
        rows.Children.Add(configurationStatus);
        discoveryStatus.FontSize = 12;
        discoveryStatus.Foreground = (Brush)FindResource("MutedTextBrush");
        discoveryDetails.Content = discoveryStatus;
        discoveryDetails.Foreground = (Brush)FindResource("MutedTextBrush");
        UpdateDiscoveryDetails(discoveryMessage);
        rows.Children.Add(discoveryDetails);
        Closed += (_, _) => closed = true;
        UpdateSaveAvailability();
    }

    void UpdateSaveAvailability()
    {
        // The license check wins over any form issue. A device whose provider is not licensed
        // shows the license message even when the form is otherwise complete.
        var selectionIssue = OutputLicensePolicy.Allows(editor.ProviderId) ? editor.SelectionIssue : "A license is required for this output. Select a software monitor to use the free version.";
        save.IsEnabled = !saving && selectionIssue == null;
        save.ToolTip = selectionIssue;
        // While saving, the status line shows progress instead of the issue text.
        configurationStatus.Text = saving ? "Checking output compatibility…" : selectionIssue ?? "";
    }

    /// <summary>
    /// A device is eligible only if no other output's DeviceId equals its Id. Each Id can therefore
    /// be picked by at most one output.
    /// </summary>
    IReadOnlyList<OutputDevice> EligibleDevices(IReadOnlyList<OutputDevice> available) =>
        available.Where(d => otherOutputs.All(o => o.DeviceId != d.Id)).ToList();

    public void UpdateDevices(IReadOnlyList<OutputDevice> available, string message)
    {
        // Refreshes are dropped while a save is validating, so the form stays as it was when its
        // values were read.
        if (saving) return;
        UpdateSaveAvailability();
        UpdateDiscoveryDetails(message);
        // Audio devices are re-enumerated on every refresh, even when the video device list has
        // not changed.
        editor.RefreshAudioDevices();
        // When MainWindow.SameDevices reports the lists as equal, the editor keeps its items and
        // current selection.
        if (MainWindow.SameDevices(devices, available)) return;
        devices = available;
        editor.UpdateDevices(EligibleDevices(available));
    }

    void UpdateDiscoveryDetails(string message)
    {
        discoveryStatus.Text = message;
        discoveryDetails.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Validation goes in three stages: synchronous checks in the form, duplicate checks across all
    /// outputs, then a provider hardware check on a worker thread. Every failure arrives as an
    /// exception and is shown in one message box.
    /// </summary>
    async Task SaveAsync()
    {
        if (saving) return;
        List<DestinationSettings> candidates;
        try
        {
            // Checked before reading the form, so an unlicensed provider fails with the license
            // message rather than a form error.
            if (!OutputLicensePolicy.Allows(editor.ProviderId))
                throw new InvalidOperationException("Select a software monitor or register Broadcast Browser to use this output.");
            var edited = editor.Read();
            // The edited output is appended to the others, so each uniqueness check covers the
            // whole configuration.
            candidates = [..otherOutputs, edited];
            // Duplicate device Ids are found by comparing the distinct count with the total count.
            // For example, three outputs with two distinct Ids fail.
            if (candidates.Select(r => r.DeviceId).Distinct().Count() != candidates.Count)
                throw new InvalidOperationException("Each hardware subdevice, GPU display, NDI output, or software monitor can be assigned only once.");
            // Name uniqueness ignores case: "Output 1" and "OUTPUT 1" count as the same name.
            if (candidates.Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != candidates.Count)
                throw new InvalidOperationException("Give every output a unique name.");
            // The flag is set only after every synchronous check has passed, so those failures
            // never lock the form.
            saving = true;
            rows.IsEnabled = false;
            UpdateSaveAvailability();
            // Captured before the await, so the post-await license check uses the provider that
            // was validated, not the current selection.
            var provider = editor.ProviderId;
            // The DeckLinkProvider and DesktopDisplays checks run on a thread-pool thread. Any
            // exception they throw comes back through the await into the catch below. Other
            // providers have no hardware check.
            await Task.Run(() =>
            {
                if (provider == "decklink")
                    DeckLinkProvider.ValidateConfiguration(edited.DeviceId, edited.ModeId, edited.EffectiveKeying);
                else if (provider == "gpu")
                    DesktopDisplays.ValidateConfiguration(edited.DeviceId, edited.ModeId);
            });
            // The window may have closed during validation. In that case Result and DialogResult
            // are left untouched, and the finally block still clears the saving state.
            if (closed) return;
            if (!OutputLicensePolicy.Allows(provider)) throw new InvalidOperationException("A license is required for this output. Select a software monitor to use the free version.");
            Result = edited;
            // Ends ShowDialog with success; Result is already set for the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The exception message is the text users see, and each validation throw is worded for
            // that purpose.
            if (!closed) MessageBox.Show(this, ex.Message, "Check output configuration");
        }
        finally
        {
            // Runs after success, failure and early return alike, so the form is never left
            // disabled.
            saving = false;
            rows.IsEnabled = true;
            UpdateSaveAvailability();
        }
    }

    // Encapsulates the static output form and its context-specific validation.
    sealed class Editor
    {
        /// <summary>
        /// The fixed widths set on these controls are overridden by AddField, which makes each
        /// control fill its grid cell.
        /// </summary>
        readonly TextBox name = new() { Width = 160 };
        readonly ComboBox device = new() { Width = 350 };
        readonly ComboBox mode = new() { Width = 190 };
        readonly ComboBox key = new() { Width = 235 };
        readonly TextBox threshold = new()
        {
            Width = 90, Text = "16",
            ToolTip = "AlphaLuma black lift in 8-bit RGB levels (0–255). Set the switcher luma key cutoff below this value."
        };
        readonly ComboBox alpha = new() { Width = 150, ItemsSource = Enum.GetValues<AlphaMode>() };
        readonly ComboBox scale = new() { Width = 120, ItemsSource = Enum.GetValues<ScaleMode>() };
        readonly string colorHex;
        readonly ResamplingCapabilities resampling;
        readonly ComboBox filter = new() { Width = 230 };
        readonly ComboBox audio = new() { Width = 440 };
        readonly DestinationSettings original;
        /// <summary>
        /// One Id is generated for each Editor. Read swaps it in for the "zenvarex:new" placeholder
        /// device.
        /// </summary>
        readonly string newZenvarexId = "zenvarex:" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The desired fields hold the device, format, keying and alpha the user wants. They
        /// survive a refresh in which the device disappears, so the selection comes back when the
        /// device reappears.
        /// </summary>
        string desiredDeviceId;
        string desiredModeId;
        KeyingMode desiredKey;
        AlphaMode desiredAlpha;
        readonly TextBlock unavailable = new() { TextWrapping = TextWrapping.Wrap };
        readonly TextBlock displayHelp = new()
        {
            Text = "GPU output is opaque. Rates are Windows-reported whole Hz; rendering is best effort. Esc on the output stops it. Selecting the primary display covers the operator screen. Mirrored monitors show the same output; use Windows Extend mode for independent outputs.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
        };
        public event Action SelectionChanged;

        /// <summary>
        /// With no device selected, the provider is the prefix of the saved device Id before the
        /// first ':' (for example "zenvarex" from "zenvarex:abc"), so the license check still applies to an
        /// unavailable saved device.
        /// </summary>
        public string ProviderId => (device.SelectedItem as OutputDevice)?.ProviderId ?? desiredDeviceId?.Split(':')[0];

        /// <summary>
        /// Checks device, then format, then keying support, and returns the first problem or null.
        /// Null means the form can be saved as far as selection goes.
        /// </summary>
        public string SelectionIssue
        {
            get
            {
                var selectedDevice = device.SelectedItem as OutputDevice;
                if (selectedDevice == null) return "Choose an available output device.";
                if (mode.SelectedItem is not VideoMode selectedMode) return "Choose an available video format.";
                return selectedDevice.SupportsKeying(SelectedKeying, selectedMode.Id) ? null : "The selected alpha type is unavailable for this device and video format.";
            }
        }
        public Border Panel { get; }
        /// <summary>
        /// Falls back to "native" when nothing is selected.
        /// </summary>
        string SelectedAudio => (audio.SelectedItem as AudioDeviceChoice)?.Id ?? "native";

        /// <summary>
        /// With no filter item selected, the filter falls back to CpuNearestNeighbor.
        /// </summary>
        ResampleFilter SelectedFilter => filter.SelectedItem is ComboBoxItem i ? (ResampleFilter)i.Tag : ResampleFilter.CpuNearestNeighbor;

        /// <summary>
        /// Order matters here: the item lists are filled before the device is selected, and
        /// selecting the device runs the handler that resets the format. The saved format, keying,
        /// alpha and filter are therefore applied only after the device selection.
        /// </summary>
        public Editor(IReadOnlyList<OutputDevice> devices, DestinationSettings configuration, int number,
            ResamplingCapabilities resampling)
        {
            this.resampling = resampling;
            original = configuration;

            // The same ZENVAREX handling as in UpdateDevices, applied when the dialog opens.
            if (configuration?.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal) == true &&
                !devices.Any(device => device.Id == configuration.DeviceId))
            {
                devices = [.. devices, ZenvarexOutputProvider.Describe(configuration.DeviceId, configuration.Name)];
            }

            colorHex = configuration?.ColorHex;
            // Seeded from the saved configuration so that a saved device missing from discovery
            // can still be named in the unavailable message and restored later.
            desiredDeviceId = configuration?.DeviceId;
            desiredModeId = configuration?.ModeId;
            desiredKey = configuration?.EffectiveKeying ?? KeyingMode.Off;
            // New outputs start with keying Off and Premultiplied as the remembered alpha choice.
            desiredAlpha = configuration?.Alpha ?? AlphaMode.Premultiplied;
            var panel = new StackPanel();
            AutomationProperties.SetName(name, "Destination name");
            Panel = new Border { Child = panel };

            var outputGrid = AddSection(panel, "Output", columns: 2);
            AddField(outputGrid, "OUTPUT NAME", name);
            AddField(outputGrid, "DEVICE / SUBDEVICE", device);
            // The style collapses the unavailable message whenever its text is empty, so clearing
            // the text hides it.
            var unavailableStyle = new Style(typeof(TextBlock));
            unavailableStyle.Triggers.Add(new Trigger
            {
                Property = TextBlock.TextProperty,
                Value = "",
                Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) }
            });
            unavailable.Style = unavailableStyle;
            panel.Children.Add(unavailable);

            var videoGrid = AddSection(panel, "Video", columns: 3);
            AddField(videoGrid, "VIDEO FORMAT", mode);
            AddField(videoGrid, "SCALING", scale);
            AddField(videoGrid, "RESAMPLING FILTER", filter);

            var alphaGrid = AddSection(panel, "Alpha & keying", columns: 3);
            AddField(alphaGrid, "ALPHA TYPE", key);
            AddField(alphaGrid, "FILL ALPHA", alpha);
            AddField(alphaGrid, "THRESHOLD (0–255)", threshold);
            panel.Children.Add(displayHelp);

            var audioGrid = AddSection(panel, "Audio", columns: 1,
                description: "Follows the routed tab. Automatic uses embedded ZENVAREX Transport/NDI/Blackmagic audio or System Default.");
            AddField(audioGrid, "AUDIO OUTPUT", audio);
            AutomationProperties.SetName(audio, "Audio output device");
            // Based on the application's ComboBoxItem style so the items keep their theme. Binding
            // IsEnabled to Available greys out audio choices that cannot be picked.
            audio.ItemContainerStyle = new Style(typeof(ComboBoxItem), (Style)Application.Current.FindResource(typeof(ComboBoxItem)));
            audio.ItemContainerStyle.Setters.Add(new Setter(IsEnabledProperty, new System.Windows.Data.Binding("Available")));
            // At this point no device is selected, so the list carries the generic labels. The
            // device SelectionChanged handler rebuilds it once a device is chosen.
            RefreshAudioDevices(configuration?.AudioDeviceId ?? "native", configuration?.AudioDeviceName);
            AutomationProperties.SetName(filter, "Resampling filter");
            foreach (var value in Enum.GetValues<ResampleFilter>())
            {
                var item = new ComboBoxItem { Tag = value, Content = Resampling.Label(value) };
                ToolTipService.SetShowOnDisabled(item, true);
                filter.Items.Add(item);
            }
            // One item per KeyingMode value, with the enum value in Tag. SelectKeying and
            // SelectedKeying rely on that one-to-one mapping.
            foreach (var id in Enum.GetValues<KeyingMode>())
            {
                var item = new ComboBoxItem
                {
                    Tag = id,
                    Content = id switch { KeyingMode.Internal => "Internal — overlay on input", KeyingMode.External => "External — fill and key", KeyingMode.AlphaLuma => "AlphaLuma", _ => "Off" }
                };
                ToolTipService.SetShowOnDisabled(item, true);
                key.Items.Add(item);
            }
            threshold.Text = (configuration?.AlphaLumaThreshold ?? 16).ToString();
            AutomationProperties.SetName(threshold, "AlphaLuma threshold");
            // Gives SelectedKeying a defined item before any device handler runs
            // UpdateOptionAvailability.
            key.SelectedIndex = 0;

            this.device.ItemsSource = devices;
            // Every device change resets the format to the device's first mode and rebuilds the
            // option states and audio list. Callers that need a specific format must set it after
            // changing the device.
            this.device.SelectionChanged += (_, _) =>
            {
                if (this.device.SelectedItem is OutputDevice) unavailable.Text = "";
                mode.ItemsSource = (this.device.SelectedItem as OutputDevice)?.Modes;
                // With a null Modes list this leaves no selection, which SelectionIssue reports as
                // a missing format.
                mode.SelectedIndex = 0;
                displayHelp.Visibility = (this.device.SelectedItem as OutputDevice)?.ProviderId == "gpu" ? Visibility.Visible : Visibility.Collapsed;
                UpdateOptionAvailability();
                RefreshAudioDevices();
            };
            mode.SelectionChanged += (_, _) => UpdateOptionAvailability();
            key.SelectionChanged += (_, _) => UpdateOptionAvailability();
            name.Text = configuration?.Name ?? $"Output {number}";
            // Raises the handler above when a matching device exists; a saved device that is
            // missing leaves the selection null.
            this.device.SelectedItem = devices.FirstOrDefault(d => d.Id == configuration?.DeviceId);
            // Only a new output defaults to the first device. An edited output whose device is
            // missing stays unselected, so the user sees the unavailable message.
            if (this.device.SelectedItem == null && configuration == null) this.device.SelectedIndex = 0;
            if (this.device.SelectedItem is OutputDevice selected && configuration != null)
            {
                // Overrides the first-mode default set by the device handler. If the saved format
                // is gone, no format is selected.
                mode.SelectedItem = selected.Modes.FirstOrDefault(m => m.Id == configuration.ModeId);
            }

            SelectKeying(desiredKey);
            // A "gpu" device always starts Opaque, whatever the saved alpha.
            alpha.SelectedItem = (this.device.SelectedItem as OutputDevice)?.ProviderId == "gpu" ? AlphaMode.Opaque : configuration?.Alpha ?? AlphaMode.Premultiplied;
            scale.SelectedItem = configuration?.Scale ?? ScaleMode.Fit;

            var selectedMode = mode.SelectedItem as VideoMode;
            // New outputs default to HighQualityCubic when it is available for the first format, and
            // otherwise to CpuNearestNeighbor.
            var initialFilter = configuration?.Filter ?? (resampling.UnavailableReason(ResampleFilter.HighQualityCubic, selectedMode?.Width ?? 0, selectedMode?.Height ?? 0) == null
                ? ResampleFilter.HighQualityCubic : ResampleFilter.CpuNearestNeighbor);
            filter.SelectedItem = filter.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (ResampleFilter)i.Tag == initialFilter);
            if (configuration != null && this.device.SelectedItem == null)
                unavailable.Text = "Unavailable device: " + configuration.DeviceId +
                    ". Reconnect it, choose a replacement or remove this output.";

            UpdateOptionAvailability();
        }

        KeyingMode SelectedKeying => key.SelectedItem is ComboBoxItem item ? (KeyingMode)item.Tag : KeyingMode.Off;

        /// <summary>
        /// Rebuilds the audio choices for the current device provider while keeping the current
        /// choice. The built-in Ids are "native", "off", "default" and "embedded"; "embedded" is
        /// available only for the "decklink", "ndi" and "zenvarex" providers. Enumerated system
        /// devices follow them.
        /// </summary>
        public void RefreshAudioDevices(string selectedId = null, string selectedName = null)
        {
            // With no arguments, the current selection is what gets preserved.
            selectedId ??= SelectedAudio;
            selectedName ??= (audio.SelectedItem as AudioDeviceChoice)?.Name;
            bool decklink = (device.SelectedItem as OutputDevice)?.ProviderId == "decklink";
            bool ndi = (device.SelectedItem as OutputDevice)?.ProviderId == "ndi";
            bool zenvarex = (device.SelectedItem as OutputDevice)?.ProviderId == "zenvarex";
            var choices = new List<AudioDeviceChoice>(4)
            {
                new("native", zenvarex ? "Automatic — ZENVAREX Transport audio" : ndi ? "Automatic — embedded NDI" : decklink ? "Automatic — embedded SDI / HDMI" : "Automatic — System Default"),
                new("off", "Off"),
                new("default", "System Default"),
                new("embedded", zenvarex ? "ZENVAREX Transport · stereo 48 kHz" : ndi ? "Embedded NDI · stereo 48 kHz" : "Embedded SDI / HDMI (Blackmagic)", decklink || ndi || zenvarex)
            };
            // If audio discovery fails, only the built-in choices are offered and the error is
            // shown in the tooltip until a later discovery succeeds.
            try { choices.AddRange(AudioDevices.Enumerate()); audio.ToolTip = "48 kHz stereo. Each tab's mute silences it on every destination. Outputs sharing a Windows device are mixed by Windows."; }
            catch (Exception ex) { audio.ToolTip = "Audio device discovery failed: " + ex.Message; }
            // A selected Id that is no longer offered is kept as an unavailable entry, so a saved
            // device is not silently swapped for another one.
            if (choices.All(choice => choice.Id != selectedId))
                choices.Add(new AudioDeviceChoice(selectedId, selectedName ?? "Unavailable saved audio device", false));
            // When the new list equals the shown one element by element, ItemsSource is left
            // alone, which avoids a needless selection reset on each refresh.
            if (choices.SequenceEqual(audio.Items.Cast<AudioDeviceChoice>())) return;
            audio.ItemsSource = choices;
            audio.SelectedItem = choices.Single(choice => choice.Id == selectedId);
        }

        /// <summary>
        /// Single requires exactly one item per keying value, which the constructor's loop
        /// provides.
        /// </summary>
        void SelectKeying(KeyingMode value) => key.SelectedItem = key.Items.Cast<ComboBoxItem>().Single(i => (KeyingMode)i.Tag == value);

        /// <summary>
        /// Recomputes which options can be picked from the current device, format and keying. It
        /// then fixes up the alpha choice and finally notifies listeners. It runs after every
        /// device, format or keying change, and after device refreshes.
        /// </summary>
        void UpdateOptionAvailability()
        {
            var selectedDevice = device.SelectedItem as OutputDevice;
            string modeId = (mode.SelectedItem as VideoMode)?.Id;
            device.IsEnabled = device.Items.Count > 0;
            device.ToolTip = device.IsEnabled ? "Select an output device." : "No output devices are currently available.";
            mode.IsEnabled = selectedDevice?.Modes.Count > 0;
            mode.ToolTip = mode.IsEnabled ? "Select the output video format." : "No video formats are available. Select or reconnect a device.";
            scale.IsEnabled = selectedDevice != null;
            scale.ToolTip = scale.IsEnabled ? "Choose how the source fits the output raster." : "Select or reconnect a device to change scaling.";
            var selectedMode = mode.SelectedItem as VideoMode;
            filter.IsEnabled = selectedDevice != null;
            filter.ToolTip = "Choose the resampling filter. Matching resolutions and Native mode bypass filtering. Unavailable hardware choices are dimmed.";
            foreach (ComboBoxItem i in filter.Items)
            {
                // A filter's availability depends on the format's size. Without a format, the
                // check gets 0 by 0.
                var reason = resampling.UnavailableReason((ResampleFilter)i.Tag, selectedMode?.Width ?? 0, selectedMode?.Height ?? 0);
                i.IsEnabled = reason == null; i.Opacity = i.IsEnabled ? 1 : .4;
                i.ToolTip = reason ?? Resampling.Description((ResampleFilter)i.Tag);
            }
            foreach (ComboBoxItem item in key.Items)
            {
                var id = (KeyingMode)item.Tag;
                // Off and AlphaLuma can always be picked; Internal and External need a format that
                // the device reports as supporting that keying.
                item.IsEnabled = id is KeyingMode.Off or KeyingMode.AlphaLuma ||
                    (modeId != null && (selectedDevice?.SupportsKeying(id, modeId) ?? false));
                item.Opacity = item.IsEnabled ? 1 : 0.4;
                item.ToolTip = item.IsEnabled ? (string)item.Content
                    : "Unavailable for this device, profile, or video format.";
            }
            key.IsEnabled = selectedDevice != null;
            key.ToolTip = SelectedKeying == KeyingMode.Internal ? "Overlay graphics on the hardware input. Configure the input connection in Desktop Video Setup and match its video format." : "Choose Off, AlphaLuma for a single-video luma key, internal overlay, or external fill/key. Unavailable choices are dimmed.";
            threshold.IsEnabled = SelectedKeying == KeyingMode.AlphaLuma;
            if (selectedDevice?.ProviderId == "zenvarex")
            {
                displayHelp.Text = "Create a named local video source for other ZENVAREX applications. Automatic audio carries stereo audio from the routed tab; Off disables audio. Choose Opaque, Premultiplied or Straight alpha. Start publishes the source; Clear sends a blank picture; Stop removes it.";
                displayHelp.Visibility = Visibility.Visible;
            }
            else if (selectedDevice?.ProviderId == "ndi")
            {
                displayHelp.Text = "NDI sends opaque video over the network. The output name becomes the stream name, prefixed by the application name. Requires the x64 NDI 6 Runtime (ndi.link/NDIRedistV6). Automatic or Embedded NDI sends stereo audio with video. Off disables audio; Windows device choices play locally. Clear sends black; Stop removes the stream.";
                displayHelp.Visibility = Visibility.Visible;
            }
            else if (selectedDevice?.ProviderId != "gpu")
            {
                displayHelp.Text = "Internal keying overlays graphics on the hardware input. Select the input connection in Desktop Video Setup and match its video format. The thumbnail shows graphics only. Clear removes graphics while output continues; Stop releases the output.";
                // For other non-"gpu" providers, the help is shown only when Internal keying is
                // selected.
                displayHelp.Visibility = SelectedKeying == KeyingMode.Internal ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                displayHelp.Text = "GPU output is opaque. Rates are Windows-reported whole Hz; rendering is best effort. Esc on the output stops it. Selecting the primary display covers the operator screen. Mirrored monitors show the same output; use Windows Extend mode for independent outputs.";
                displayHelp.Visibility = Visibility.Visible;
            }
            // ZENVAREX outputs with keying Off still carry alpha, so the alpha choice stays enabled and
            // the block below that forces Opaque for Off is skipped for them.
            bool zenvarexOpaqueUnavailable = selectedDevice?.ProviderId == "zenvarex" && SelectedKeying == KeyingMode.Off;
            // Alpha applies when the "zenvarex" provider has keying Off, or when Internal or
            // External keying is supported for the current format.
            bool alphaVisible = zenvarexOpaqueUnavailable ||
                ((SelectedKeying is KeyingMode.Internal or KeyingMode.External) && modeId != null &&
                 (selectedDevice?.SupportsKeying(SelectedKeying, modeId) ?? false));
            // Remembers a non-Opaque alpha only while the control is enabled. A forced Opaque
            // therefore never replaces the user's choice.
            if (alpha.IsEnabled && alpha.SelectedItem is AlphaMode storedAlpha && storedAlpha != AlphaMode.Opaque)
                desiredAlpha = storedAlpha;
            // When alpha becomes relevant again, the remembered choice comes back, and Opaque is
            // swapped for Premultiplied. For example: choose Straight with External keying, switch
            // to Off (alpha is forced Opaque), then back to External, and Straight is selected
            // again.
            if (!zenvarexOpaqueUnavailable && alphaVisible && (!alpha.IsEnabled || alpha.SelectedItem == null || (AlphaMode)alpha.SelectedItem == AlphaMode.Opaque))
                alpha.SelectedItem = desiredAlpha == AlphaMode.Opaque ? AlphaMode.Premultiplied : desiredAlpha;
            alpha.IsEnabled = alphaVisible;
            // The pattern reads as "is Off or AlphaLuma": those keying modes carry no alpha, so
            // Opaque is forced.
            if (!zenvarexOpaqueUnavailable && SelectedKeying is KeyingMode.Off or KeyingMode.AlphaLuma)
                alpha.SelectedItem = AlphaMode.Opaque;
            alpha.ToolTip = zenvarexOpaqueUnavailable
                ? "Choose the alpha representation of the transported pixels."
                : alphaVisible
                ? "Choose the alpha representation used for keying."
                : "Alpha does not apply unless a supported internal or external keying mode is selected.";
            // The window recomputes Save availability from SelectionIssue here.
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Replaces the device list after discovery and restores the device, format, keying and
        /// alpha the user had chosen. If the chosen device is gone, the selection is cleared and an
        /// unavailable message is shown instead.
        /// </summary>
        public void UpdateDevices(IReadOnlyList<OutputDevice> available)
        {
            // A saved ZENVAREX transport output is not found by discovery, so it is added back to the
            // list; otherwise editing would report it as unavailable.
            if (original?.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal) == true &&
                !available.Any(device => device.Id == original.DeviceId))
                available = [.. available, ZenvarexOutputProvider.Describe(original.DeviceId, original.Name)];
            // The current choices must be captured first: swapping ItemsSource clears the
            // selection, and the device handler resets the format to the first mode.
            if (device.SelectedItem is OutputDevice d)
            {
                desiredDeviceId = d.Id;
                desiredKey = SelectedKeying;
                // Read only while enabled, so a forced Opaque is not stored as the user's alpha.
                if (alpha.IsEnabled) desiredAlpha = (AlphaMode)alpha.SelectedItem;
            }
            if (mode.SelectedItem is VideoMode vm) desiredModeId = vm.Id;
            // Swapping ItemsSource runs the device SelectionChanged handler.
            device.ItemsSource = available;
            device.SelectedItem = available.FirstOrDefault(d => d.Id == desiredDeviceId);
            if (device.SelectedItem is OutputDevice current)
            {
                // Null when the format is no longer offered; SelectionIssue then asks for a
                // format.
                mode.SelectedItem = current.Modes.FirstOrDefault(m => m.Id == desiredModeId);
                SelectKeying(desiredKey);
                // A "gpu" device is always Opaque; other devices get the remembered alpha back.
                alpha.SelectedItem = current.ProviderId == "gpu" ? AlphaMode.Opaque : desiredAlpha;
            }
            unavailable.Text = device.SelectedItem == null && desiredDeviceId != null
                ? "Unavailable device: " + desiredDeviceId + ". Reconnect it, choose a replacement or remove this output."
                : "";
            UpdateOptionAvailability();
        }

        /// <summary>
        /// Adds a titled, padded section to parent and returns its grid, so fields can be added in
        /// columns.
        /// </summary>
        static UniformGrid AddSection(StackPanel parent, string title, string description = null, int columns = 1)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            if (!string.IsNullOrEmpty(description))
            {
                content.Children.Add(new TextBlock
                {
                    Text = description,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.FindResource("MutedTextBrush"),
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
            var grid = new UniformGrid { Columns = columns };
            content.Children.Add(grid);
            parent.Children.Add(new Border
            {
                Child = content,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.FindResource("PanelBrush"),
                Margin = new Thickness(0, 0, 0, 12)
            });
            return grid;
        }

        static void AddField(Panel panel, string title, FrameworkElement control)
        {
            // NaN width with Stretch alignment makes the control fill its UniformGrid cell.
            control.Width = double.NaN;
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            var p = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            // The caption dims to 0.4 opacity whenever the control is disabled.
            var caption = new TextBlock { Text = title, FontSize = 10, Margin = new Thickness(4, 0, 0, 4), Opacity = control.IsEnabled ? 1 : 0.4 };
            control.IsEnabledChanged += (_, _) => caption.Opacity = control.IsEnabled ? 1 : 0.4;
            // The caption's tooltip follows the control's tooltip, so the reason for a disabled
            // state also shows on the caption.
            caption.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("ToolTip") { Source = control });
            ToolTipService.SetShowOnDisabled(control, true);
            p.Children.Add(caption);
            p.Children.Add(control);
            panel.Children.Add(p);
        }

        /// <summary>
        /// Validates the form and builds the settings, throwing InvalidOperationException with a
        /// user-facing message at the first failure. SaveAsync calls it before its cross-output and
        /// hardware checks.
        /// </summary>
        public DestinationSettings Read()
        {
            if (SelectionIssue is { } selectionIssue) throw new InvalidOperationException(selectionIssue);
            var selectedAudio = SelectedAudio; var selectedAudioName = (audio.SelectedItem as AudioDeviceChoice)?.Name;
            if (selectedAudio == "embedded" && device.SelectedItem is OutputDevice embeddedDevice &&
                embeddedDevice.ProviderId is not "decklink" and not "ndi" and not "zenvarex")
                throw new InvalidOperationException("Embedded audio requires ZENVAREX Transport, NDI, or Blackmagic output.");
            // ZENVAREX names are limited to 128 characters after trimming, and may not contain a NUL
            // character; other providers only need a name that is not blank.
            if (string.IsNullOrWhiteSpace(name.Text) || (ProviderId == "zenvarex" && (name.Text.Trim().Length > 128 || name.Text.Contains('\0'))))
                throw new InvalidOperationException("Enter an output name. ZENVAREX Transport names support up to 128 characters.");
            if (device.SelectedItem is not OutputDevice d || mode.SelectedItem is not VideoMode m)
                throw new InvalidOperationException("Choose an available device and format for each output.");
            if (!d.SupportsKeying(SelectedKeying, m.Id))
                throw new InvalidOperationException("The selected keying mode is unavailable for this device and video format.");
            var filterProblem = resampling.UnavailableReason(SelectedFilter, m.Width, m.Height);
            // An unavailable filter is accepted only when editing an output whose filter, format
            // and device all match the saved settings. For example, opening a saved output on a
            // machine that lacks that filter still allows saving its name, but changing the format
            // rejects the save.
            if (filterProblem != null && (original == null || SelectedFilter != original.Filter ||
                m.Id != original.ModeId || d.Id != original.DeviceId))
                throw new InvalidOperationException(filterProblem);
            // The pattern binds as "is Internal or External", so this rule covers only hardware
            // keying with Opaque alpha.
            if (SelectedKeying is KeyingMode.Internal or KeyingMode.External && (AlphaMode)alpha.SelectedItem == AlphaMode.Opaque)
                throw new InvalidOperationException("Keying requires Premultiplied or Straight alpha.");
            // A blank or out-of-range threshold falls back to the saved value, or to 16, and is
            // rejected only when AlphaLuma keying is selected. For example, "300" with keying Off
            // saves 16 for a new output.
            var thresholdValue = original?.AlphaLumaThreshold ?? 16;
            if (int.TryParse(threshold.Text.Trim(), out int typedThreshold) && typedThreshold is >= 0 and <= 255)
                thresholdValue = typedThreshold;
            else if (SelectedKeying == KeyingMode.AlphaLuma)
                throw new InvalidOperationException("AlphaLuma threshold must be a whole number from 0 to 255.");
            // The "zenvarex:new" placeholder becomes a device Id created once for each dialog, so
            // saving twice in the same dialog gives the same Id.
            string deviceId = d.Id == "zenvarex:new" ? newZenvarexId : d.Id;
            // The fourth argument is true only for External keying; the name is stored trimmed.
            return new DestinationSettings(name.Text.Trim(), deviceId, m.Id, SelectedKeying == KeyingMode.External,
                (AlphaMode)alpha.SelectedItem, (ScaleMode)scale.SelectedItem, colorHex, SelectedKeying, thresholdValue,
                SelectedFilter, selectedAudio, selectedAudioName);
        }
    }
}
