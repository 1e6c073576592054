/*
 * Runs preroll in a fixed order: begin audio preroll, queue video frames, end audio preroll, start
 * playback. If queuing fails, audio preroll is ended best effort and the original exception is
 * rethrown.
 */
namespace BroadcastBrowser.DeckLink;

internal static class DeckLinkPreroll
{
    public static void Start(bool audioEnabled, Action beginAudio, Action queueFrames,
        Action endAudio, Action startPlayback)
    {
        if (audioEnabled) beginAudio();
        try { queueFrames(); }
        catch
        {
            if (audioEnabled) try { endAudio(); } catch (Exception) { }
            throw;
        }
        if (audioEnabled) endAudio();
        startPlayback();
    }
}
