/*
 * Smoke-tests how autosave and output setup behave in the main window, reporting each passed check
 * as a PASS line in the caller's log and stopping at the first failed check by throwing
 * InvalidOperationException. It toggles the autosave preference and checks that the workspace file
 * on disk stays unchanged. It round-trips DestinationSettings through JSON to check legacy
 * defaults and keying migration. It then drives live OutputSetupWindow instances with test device
 * descriptors, checking licensing, output-card controls, device exclusion, resampling limits and
 * keying/alpha enablement across device refreshes, and saves screenshots along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;
using Zenvarex.Transport;
using AlphaMode = BroadcastBrowser.Core.AlphaMode;

namespace BroadcastBrowser.App
{
    public partial class  MainWindow : Window
    {
        /// <summary>
        /// Checks run in order and share the windows and selections made by earlier steps, so
        /// moving a block can change what later checks see. The first failing check throws, and the
        /// log keeps only the PASS lines written before it.
        /// </summary>
        private async Task CheckOutputPreferencesAsync(List<string> log)
        {
            // The workspace text is read before the preference is toggled so it can be compared
            // byte for byte after two preference saves.
            bool original = preferences.AutoSaveWorkspaceOnExit;
            string workspace = File.ReadAllText(ShowSettings.FilePath);
            // The checkbox must already reflect the stored preference. Otherwise the
            // flip-and-restore below would not return the preference to its stored value.
            if (AutoSaveWorkspaceOnExit.IsChecked != original) throw new InvalidOperationException("Autosave checkbox did not restore its preference.");
            // The preference is flipped and saved, then set back and saved again, so the user's
            // real preference ends where it started.
            AutoSaveWorkspaceOnExit.IsChecked = !original;
            await SaveAutoSavePreferenceAsync();
            AutoSaveWorkspaceOnExit.IsChecked = original;
            await SaveAutoSavePreferenceAsync();
            if (File.ReadAllText(ShowSettings.FilePath) != workspace) throw new InvalidOperationException("Changing autosave must not save or change the workspace file.");
            log.Add("PASS Autosave checkbox persists immediately without saving the workspace.");

            SelectOutputsTab();
            // Screenshots go to the smoke-test directory and are taken of this window or of the
            // dialogs passed to SaveScreenshot.
            var shots = new ScreenshotCapture { directory = BrowserApplication.SmokeTestDirectory, window = this };
            shots.SaveScreenshot(this, "autosave-outputs.png");

            // One mode is shared by all three test devices, so only the device's key capabilities
            // differ between them.
            var mode = new VideoMode("test", "1080p30", 1920, 1080, 1, 30);
            var gpu = new OutputDevice("test:gpu", "GPU display (test descriptor)", "gpu", new[] { mode });
            // Only this device lists mode.Id among its keying mode ids, which makes it the one
            // device that can offer Internal keying for that mode.
            var keyed = new OutputDevice("test:key", "Fill/key capable (test descriptor)", "test", new[] { mode }, true, true, new[] { mode.Id });
            var monitor = new OutputDevice("test:monitor", "Monitor without key output (test descriptor)", "decklink", new[] { mode });
            // The JSON sets only the legacy ExternalKey flag and omits Keying, AlphaLumaThreshold
            // and Filter, so the checks below see the defaults a legacy workspace restores to.
            var legacy = JsonSerializer.Deserialize<DestinationSettings>("{\"Name\":\"Legacy\",\"DeviceId\":\"test:key\",\"ModeId\":\"test\",\"ExternalKey\":true,\"Alpha\":0,\"Scale\":0}")!;
            // The ExternalKey flag is cleared in the copy so that only the explicit Keying value
            // can make the round-tripped settings report Internal.
            var migrated = JsonSerializer.Deserialize<DestinationSettings>(JsonSerializer.Serialize(legacy with { ExternalKey = false, Keying = KeyingMode.Internal }))!;
            if (legacy.EffectiveKeying != KeyingMode.External || migrated.EffectiveKeying != KeyingMode.Internal) throw new InvalidOperationException("Legacy or internal keying settings failed to restore.");
            // Clearing SupportsExternalKey must leave Internal keying available, while emptying
            // KeyingModeIds must remove it, because Internal depends only on the format list.
            if (!(keyed with { SupportsExternalKey = false }).SupportsKeying(KeyingMode.Internal, mode.Id) || (keyed with { KeyingModeIds = Array.Empty<string>() }).SupportsKeying(KeyingMode.Internal, mode.Id))
                throw new InvalidOperationException("Internal keying must be independent of external keying and require a supported format.");
            log.Add("PASS Legacy external key and saved internal key modes restore correctly; format capabilities are independent.");
            var alphaLuma = legacy with { ExternalKey = false, Keying = KeyingMode.AlphaLuma, AlphaLumaThreshold = 24 };
            var migratedAlphaLuma = JsonSerializer.Deserialize<DestinationSettings>(JsonSerializer.Serialize(alphaLuma))!;
            // Record equality compares the whole round-tripped settings object, so any field lost
            // during serialization fails this check, not just the threshold.
            if (legacy.AlphaLumaThreshold != 16 || migratedAlphaLuma != alphaLuma)
                throw new InvalidOperationException("AlphaLuma threshold default or persistence failed.");
            log.Add("PASS AlphaLuma threshold defaults to 16 for legacy workspaces and custom values persist.");
            var lanczos = legacy with { Filter = ResampleFilter.HighQualityCubic };
            // A legacy workspace with no Filter field must fall back to CpuNearestNeighbor, and a
            // non-default filter must survive serialization unchanged.
            if (legacy.Filter != ResampleFilter.CpuNearestNeighbor || JsonSerializer.Deserialize<DestinationSettings>(JsonSerializer.Serialize(lanczos))! != lanczos)
                throw new InvalidOperationException("Legacy or saved resampling filter did not restore.");
            log.Add("PASS Legacy workspaces retain CPU scaling and GPU resampling settings round-trip.");

            // Only HighQualityCubic is reported unsupported with a reason; 4096 is the raster limit
            // checked later against the 7680x4320 mode.
            var capabilities = new ResamplingCapabilities(4096, new Dictionary<ResampleFilter, string>
            {
                [ResampleFilter.HighQualityCubic] = "Unavailable on test GPU"
            });
            // This window starts on the GPU device with keying off and Native scaling; it is kept
            // open for the dimming checks further down. It and the check windows below are owned
            // by this window, so closing the run after a failed check closes them too.
            var setup = new OutputSetupWindow(new[] { gpu, keyed, monitor },
                new DestinationSettings("Display", gpu.Id, mode.Id, false, AlphaMode.Opaque, ScaleMode.Native), null, capabilities, null) { Owner = this };
            setup.Show();
            // Save is the dialog's single default button, and its enabled state must match the
            // license policy for the "gpu" kind, so this check holds on licensed and unlicensed
            // machines alike.
            if (Descendants<Button>(setup).Single(b => b.IsDefault).IsEnabled != OutputLicensePolicy.Allows("gpu"))
                throw new InvalidOperationException("Output setup must disable Save for an unlicensed GPU output.");
            var preview = new OutputDevice("preview:license-check", "Software monitor", "preview", new[] { mode });
            // With no settings passed, the dialog starts on the first device, the "preview"
            // software monitor, which must stay configurable without a license.
            var previewWindow = new OutputSetupWindow(new[] { preview, gpu }, null, null, capabilities, null) { Owner = this };
            previewWindow.Show();
            var previewSave = Descendants<Button>(previewWindow).Single(b => b.IsDefault);
            if (!previewSave.IsEnabled) throw new InvalidOperationException("Software monitors must be configurable without a license.");
            // The device selector is found by its selected item's type, so this relies on exactly
            // one combo box currently showing an OutputDevice.
            var previewSelector = Descendants<ComboBox>(previewWindow).Single(c => c.SelectedItem is OutputDevice);
            previewSelector.SelectedItem = gpu;
            if (previewSave.IsEnabled != OutputLicensePolicy.Allows("gpu"))
                throw new InvalidOperationException("Changing devices must update licensing eligibility immediately.");
            // The preview device is selected again so the mode and keying checks below run on a
            // device that is otherwise valid.
            previewSelector.SelectedItem = preview;
            var modeSelector = Descendants<ComboBox>(previewWindow).Single(c => c.SelectedItem is VideoMode);
            // Index -1 clears the video format selection, which must disable Save until a format
            // is chosen again.
            modeSelector.SelectedIndex = -1;
            if (previewSave.IsEnabled) throw new InvalidOperationException("Missing video formats must disable Save.");
            modeSelector.SelectedIndex = 0;
            var keyingSelector = Descendants<ComboBox>(previewWindow).Single(c => c.SelectedItem is ComboBoxItem item && item.Tag is KeyingMode);
            // The preview device has no key support, so choosing External produces an invalid
            // configuration that must disable Save.
            keyingSelector.SelectedItem = keyingSelector.Items.Cast<ComboBoxItem>().Single(i => (KeyingMode)i.Tag == KeyingMode.External);
            if (previewSave.IsEnabled) throw new InvalidOperationException("An incompatible saved key type must disable Save.");
            keyingSelector.SelectedItem = keyingSelector.Items.Cast<ComboBoxItem>().Single(i => (KeyingMode)i.Tag == KeyingMode.Off);
            if (!previewSave.IsEnabled) throw new InvalidOperationException("Correcting the configuration must re-enable Save.");
            previewWindow.Close();
            log.Add("PASS Output setup enforces licensing while allowing software monitors.");

            // Each destination's card must expose exactly one Configure and one Remove button,
            // matched by the automation-name prefix.
            if (Descendants<Button>(OutputCards).Count(b => AutomationProperties.GetName(b).StartsWith("Configure output ")) != destinations.Count
                || Descendants<Button>(OutputCards).Count(b => AutomationProperties.GetName(b).StartsWith("Remove output ")) != destinations.Count)
                throw new InvalidOperationException("Every output card needs configuration and removal controls.");
            // The edit dialog must show a single name box and no Remove or Add buttons, meaning it
            // edits one output rather than the whole list.
            if (Descendants<TextBox>(setup).Count(c => AutomationProperties.GetName(c) == "Destination name") != 1
                || Descendants<Button>(setup).Any(b => Equals(b.Content, "Remove") || Equals(b.Content, "+ Add output")))
                throw new InvalidOperationException("Configuration must edit only one output.");

            // This dialog is opened in add mode, with gpu already assigned as "Output 1". The
            // device list must therefore omit gpu, and the suggested name must move on to "Output
            // 2".
            var availableSetup = new OutputSetupWindow(new[] { gpu, keyed, monitor }, null, null, capabilities,
                new[] { new DestinationSettings("Output 1", gpu.Id, mode.Id, false, AlphaMode.Opaque, ScaleMode.Native) }) { Owner = this };
            availableSetup.Show();
            var newDeviceSelector = Descendants<ComboBox>(availableSetup).Single(c => c.SelectedItem is OutputDevice);
            if (newDeviceSelector.Items.Cast<OutputDevice>().Any(d => d.Id == gpu.Id) || Descendants<TextBox>(availableSetup).Single(c => AutomationProperties.GetName(c) == "Destination name").Text != "Output 2")
                throw new InvalidOperationException("Adding must exclude assigned devices and suggest a unique name.");
            // A rediscovery that still reports gpu must not bring it back into the add dialog's
            // device list.
            availableSetup.UpdateDevices(new[] { gpu, keyed with { Name = "Refreshed key device" }, monitor }, "");
            if (newDeviceSelector.Items.Cast<OutputDevice>().Any(d => d.Id == gpu.Id))
                throw new InvalidOperationException("Discovery must keep assigned devices excluded.");
            availableSetup.Close();
            log.Add("PASS Output cards manage individual outputs; add excludes assigned devices and uses a unique name.");

            // The dialog was shown when it was created, so screenshots and layout-dependent state
            // are real; finally closes it even when a check throws.
            try
            {
                shots.SaveScreenshot(setup, "disabled-output-options.png");
                // In this block the variable named device holds the keying combo box, found by its
                // items carrying KeyingMode tags.
                var device = Descendants<ComboBox>(setup).Single(c => c.SelectedItem is ComboBoxItem selection && selection.Tag is KeyingMode);
                var filter = Descendants<ComboBox>(setup).Single(c => AutomationProperties.GetName(c) == "Resampling filter");
                // Filter items are looked up by their ResampleFilter tag each time they are used,
                // so lookups stay valid after the list changes.
                ComboBoxItem filterItem(ResampleFilter value) => filter.Items.Cast<ComboBoxItem>().Single(i => (ResampleFilter)i.Tag == value);
                // Unsupported filters stay listed but disabled and dimmed to at most 0.4 opacity;
                // CpuNearestNeighbor must stay usable as the fallback.
                if (filterItem(ResampleFilter.HighQualityCubic).IsEnabled || filterItem(ResampleFilter.HighQualityCubic).Opacity > 0.4 || !filterItem(ResampleFilter.Cubic).IsEnabled || !filterItem(ResampleFilter.CpuNearestNeighbor).IsEnabled)
                    throw new InvalidOperationException("Unsupported GPU resampling options must remain visible but disabled.");
                // Cubic is chosen before the refresh so the checks below can confirm that the
                // selection survives rediscovery and the format change.
                filter.SelectedItem = filterItem(ResampleFilter.Cubic);
                var oversized = new VideoMode("large", "8K test format", 7680, 4320, 1, 30);
                var largeGpu = gpu with { Modes = new[] { mode, oversized } };
                // Adding the 8K mode through a refresh, not a new window, checks that the Cubic
                // choice survives rediscovery.
                setup.UpdateDevices(new[] { largeGpu, keyed, monitor }, "");
                // The mode selector is looked up again after the refresh because the device's mode
                // list has changed.
                var refreshModeSelector = Descendants<ComboBox>(setup).Single(c => c.SelectedItem is VideoMode);
                // 7680x4320 exceeds the 4096 bitmap limit, so GPU filters such as Cubic must
                // disable while CpuNearestNeighbor stays available.
                refreshModeSelector.SelectedItem = oversized;
                if (filterItem(ResampleFilter.Cubic).IsEnabled || !filterItem(ResampleFilter.CpuNearestNeighbor).IsEnabled)
                    throw new InvalidOperationException("GPU bitmap limits must disable filters for oversized output formats.");
                // Selecting 1080p again brings the output size back under the 4096 limit.
                refreshModeSelector.SelectedItem = mode;
                // Going back to 1080p must re-enable Cubic and keep it selected rather than
                // falling back to another filter.
                if (!filterItem(ResampleFilter.Cubic).IsEnabled || ((ComboBoxItem)filter.SelectedItem).Tag is not ResampleFilter selectedFilter || selectedFilter != ResampleFilter.Cubic)
                    throw new InvalidOperationException("Resampling selection must survive device refresh and re-enable for supported formats.");
                log.Add("PASS Resampling options respect hardware support and raster limits, and retain selection during discovery.");
                // The alpha selector is the combo box whose selected item is an AlphaMode value,
                // not a ComboBoxItem.
                var alphaSelector = Descendants<ComboBox>(setup).Single(c => c.SelectedItem is AlphaMode);
                ComboBoxItem item(KeyingMode mode) => device.Items.Cast<ComboBoxItem>().Single(i => (KeyingMode)i.Tag == mode);
                // The dialog is still on the GPU device, which has no key support, so both key
                // types and the alpha selector must be disabled, and the alpha selector dimmed to
                // at most 0.4 opacity.
                if (item(KeyingMode.Internal).IsEnabled || item(KeyingMode.External).IsEnabled || alphaSelector.IsEnabled || alphaSelector.Opacity > 0.4)
                    throw new InvalidOperationException("GPU key/alpha options must be disabled and visibly dimmed.");
                var thresholdInput = Descendants<TextBox>(setup).Single(c => AutomationProperties.GetName(c) == "AlphaLuma threshold");
                // The threshold shows the default 16 but stays disabled until AlphaLuma is
                // selected, even though AlphaLuma itself is offered on GPU.
                if (thresholdInput.IsEnabled || thresholdInput.Text != "16" || !item(KeyingMode.AlphaLuma).IsEnabled)
                    throw new InvalidOperationException("AlphaLuma must be available on GPU with its threshold initially disabled.");
                device.SelectedItem = item(KeyingMode.AlphaLuma);
                if (!thresholdInput.IsEnabled || alphaSelector.IsEnabled)
                    throw new InvalidOperationException("AlphaLuma must enable only its threshold.");
                // The value 24 differs from the default 16, so the refresh check below can tell a
                // kept edit from a reset one.
                thresholdInput.Text = "24";
                shots.SaveScreenshot(setup, "alphaluma-options.png");
                // Renaming gpu in the refreshed list makes the refresh deliver a different device
                // object with the same Id, yet the AlphaLuma selection and typed text must be
                // kept.
                setup.UpdateDevices(new[] { gpu with { Name = "Refreshed GPU" }, keyed, monitor }, "");
                if (thresholdInput.Text != "24" || !thresholdInput.IsEnabled || ((ComboBoxItem)device.SelectedItem).Tag is not KeyingMode selectedMode || selectedMode != KeyingMode.AlphaLuma)
                    throw new InvalidOperationException("Device refresh lost AlphaLuma settings.");
                device.SelectedItem = item(KeyingMode.Off);
                if (thresholdInput.IsEnabled)
                    throw new InvalidOperationException("AlphaLuma threshold must disable when another alpha type is selected.");
                log.Add("PASS AlphaLuma is available on GPU; threshold editing follows selection and survives device refresh.");
                var deviceSelector = Descendants<ComboBox>(setup).Single(c => c.SelectedItem is OutputDevice);
                // Moving to the fill/key device must enable both key types while Off is still
                // selected, which keeps alpha disabled.
                deviceSelector.SelectedItem = keyed;
                if (!item(KeyingMode.Internal).IsEnabled || !item(KeyingMode.External).IsEnabled || alphaSelector.IsEnabled)
                    throw new InvalidOperationException("Supported keying options should enable, but Off must keep alpha disabled.");
                device.SelectedItem = item(KeyingMode.Internal);
                // Selecting Internal must enable alpha and leave it on a value other than Opaque.
                if (!alphaSelector.IsEnabled || (AlphaMode)alphaSelector.SelectedItem == AlphaMode.Opaque)
                    throw new InvalidOperationException("Internal keying must enable usable alpha.");
                // Premultiplied is picked here so the next steps can show Off forcing Opaque
                // while the chosen mode is remembered for re-enabling.
                alphaSelector.SelectedItem = AlphaMode.Premultiplied;
                device.SelectedItem = item(KeyingMode.Off);
                if (alphaSelector.IsEnabled || (AlphaMode)alphaSelector.SelectedItem != AlphaMode.Opaque)
                    throw new InvalidOperationException("Off must show disabled opaque alpha.");
                device.SelectedItem = item(KeyingMode.External);
                if (!alphaSelector.IsEnabled || (AlphaMode)alphaSelector.SelectedItem != AlphaMode.Premultiplied)
                    throw new InvalidOperationException("Re-enabling keying must restore alpha preference.");
                // The refresh renames keyed but keeps its capabilities, so the External selection
                // and the remembered Premultiplied alpha must survive.
                setup.UpdateDevices(new[] { gpu, keyed with { Name = "Refreshed fill/key device" }, monitor }, "");
                if (!alphaSelector.IsEnabled || (AlphaMode)alphaSelector.SelectedItem != AlphaMode.Premultiplied)
                    throw new InvalidOperationException("Device refresh lost keying/alpha selection.");
                device.SelectedItem = item(KeyingMode.Off);
                // The monitor descriptor has no key capabilities, so switching to it must disable
                // both key types and alpha.
                deviceSelector.SelectedItem = monitor;
                if (item(KeyingMode.Internal).IsEnabled || item(KeyingMode.External).IsEnabled || alphaSelector.IsEnabled)
                    throw new InvalidOperationException("Monitor keying options must be unavailable.");
                shots.SaveScreenshot(setup, "disabled-monitor-alpha.png");
                // The item is selected by Id because the earlier refresh replaced keyed with a
                // renamed copy, and that copy is not equal to the original record.
                deviceSelector.SelectedItem = deviceSelector.Items.Cast<OutputDevice>().Single(d => d.Id == keyed.Id);
                device.SelectedItem = item(KeyingMode.Internal);
                shots.SaveScreenshot(setup, "internal-keying-options.png");
                // The same device returns with no key support for any format, so the Internal
                // selection made above must become unavailable along with External and alpha.
                setup.UpdateDevices(new[] { gpu, keyed with { SupportsExternalKey = false, KeyingModeIds = Array.Empty<string>() }, monitor }, "Format no longer supports keying");
                if (item(KeyingMode.Internal).IsEnabled || item(KeyingMode.External).IsEnabled || alphaSelector.IsEnabled)
                    throw new InvalidOperationException("Keying must respect format capability changes.");
                // An empty device list must disable every combo box except the audio output
                // selector, including the keying selector.
                setup.UpdateDevices(Array.Empty<OutputDevice>(), "Device disconnected");
                if (Descendants<ComboBox>(setup).Any(c => c.IsEnabled && AutomationProperties.GetName(c) != "Audio output device") || device.IsEnabled)
                    throw new InvalidOperationException("Unavailable output controls remain enabled.");
                log.Add("PASS Unavailable output options dim consistently and re-enable for supported devices.");
            }
            finally { setup.Close(); }
        }
    }
}
