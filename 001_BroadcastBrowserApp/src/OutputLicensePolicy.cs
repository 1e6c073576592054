namespace BroadcastBrowser.App;

internal static class OutputLicensePolicy
{
    /// <summary>
    /// Preview is always allowed; every other provider depends on the license state.
    /// </summary>
    internal static bool Allows(string providerId) => providerId == "preview" || AppLicensing.CanUseAllOutputs;
    internal static async Task EnsureAsync(string providerId)
    {
        if (providerId == "preview") return;
        // A configuration may be opened immediately on launch, so wait for the initial license check first.
        await AppLicensing.InitialCheck;
        // A null Client after the initial check means the app is not registered.
        if (AppLicensing.Client is null)
            throw new TortaBex.SoftwareAuthException("not_authorized",
                "Register Broadcast Browser to use GPU, DeckLink, and other video outputs. Software output windows are available without a license.");
        await AppLicensing.Client.EnsureAuthorizedAsync();
    }
}
