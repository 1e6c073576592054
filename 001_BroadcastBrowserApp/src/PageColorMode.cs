/*
 * Three page color choices: Default, Light and Dark.
 */
namespace BroadcastBrowser.App;

public enum PageColorMode { Default, Light, Dark }
