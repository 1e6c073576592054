/*
 * Lists desktop displays that have at least one mode as devices of the "gpu" provider, and creates
 * a GpuDisplayOutput for a chosen one.
 */
using BroadcastBrowser.Core;
namespace BroadcastBrowser.App;
public sealed class GpuDisplayOutputProvider:IVideoOutputProvider{
	public string Id=>"gpu";
	/// <summary>
	/// Ordering by a bool puts the current mode first, because false sorts before true.
	/// </summary>
	public IReadOnlyList<OutputDevice> EnumerateDevices()
		=>[.. DesktopDisplays.Enumerate().Select(display=>new OutputDevice(
			display.Id,display.Name,Id,[.. DesktopDisplays.Modes(display.DeviceName).OrderBy(mode=>DesktopDisplays.ModeId(mode)!=DesktopDisplays.ModeId(display.Current)).Select(DesktopDisplays.Describe)]))
			.Where(display=>display.Modes.Count>0)];
	public IVideoOutput Create(OutputDevice device) => new GpuDisplayOutput(device.Id,device.Name);
}
