/*
 * Entry point that lets Velopack run its install, update and uninstall hooks, registering or
 * removing the app protocol, before starting the WPF application.
 */
using System.Windows;
using Velopack;

namespace BroadcastBrowser.App;

/// <summary>Runs the Velopack hooks first, then starts the application.</summary>
internal static class Program
{
	[STAThread]
	private static void Main()
	{
		// Updates are not applied automatically at startup.
		VelopackApp.Build().SetAutoApplyOnStartup(false)
			.OnAfterInstallFastCallback(_ => AppProtocol.Register())
			.OnAfterUpdateFastCallback(_ => AppProtocol.Register())
			.OnBeforeUninstallFastCallback(_ => AppProtocol.Unregister())
			.Run();
		var application = new BrowserApplication();
		application.InitializeComponent();
		application.Run();
	}
}
