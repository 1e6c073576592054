/*
 * Casts DeckLink COM objects to the interfaces this output path needs, turning a missing interface
 * into a NotSupportedException that names the capability.
 */
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

public static class DeckLinkCompatibility
{
    public static T Require<T>(object? value, string capability) where T : class =>
        value as T ?? throw new NotSupportedException(
            $"The installed Desktop Video driver does not provide the required {capability} interface. Use a compatible Desktop Video 14.3 or later release that supports your Blackmagic device.");
    public static IDeckLinkOutput_v15_3_1? GetOutputOrNull(IDeckLink device)
    {
        if (device is IDeckLinkOutput_v15_3_1 output) return output;
        Require<IDeckLinkProfileAttributes_v15_3_1>(device, "device attributes")
            .GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport, out long attributes);
        // A device that isn't already the output interface is still checked: when bit value 2 of
        // its video I/O support attribute is set, the output interface is required. Otherwise null
        // tells the caller to skip the device.
        return (attributes & 2)!=0 ? Require<IDeckLinkOutput_v15_3_1>(device, "video output") : null;
    }
}
