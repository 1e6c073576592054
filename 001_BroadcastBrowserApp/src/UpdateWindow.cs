/*
 * Dialog for checking, downloading and preparing application updates through AppUpdates. Each
 * button runs its work through RunAsync, which allows one operation at a time, disables all three
 * buttons meanwhile and afterwards enables only the steps the updater's state permits: download
 * once a version is available and not yet ready, install once it is ready. Closing the window
 * cancels a shared token, which ends waiting on the work and stops later writes to the controls.
 * Install stores the restart action from PrepareInstall in RestartUpdate and closes with a true
 * dialog result for the caller to act on.
 */
using System.Windows;
using System.Windows.Controls;
namespace BroadcastBrowser.App;

internal sealed class UpdateWindow: Window
{
   private readonly AppUpdates updates;
   private readonly CancellationTokenSource closing = new( );
   private readonly TextBlock status;
   private readonly ProgressBar progress;
   private readonly Button check , download , install;
   private bool busy;

   internal Action? RestartUpdate { get; private set; }

   internal UpdateWindow(AppUpdates updates)
   {
      this.updates = updates;
      Title = "Software updates";
      Width = 580;
      SizeToContent = SizeToContent.Height ;
      ResizeMode = ResizeMode.NoResize ;
      WindowStartupLocation = WindowStartupLocation.CenterOwner ;
      ShowInTaskbar = false;
      // Picks up the application's implicit Window style, which a derived Window type would not
      // match on its own.
      SetResourceReference(StyleProperty , typeof( Window ) );

      status = new TextBlock
      {
         TextWrapping = TextWrapping.Wrap , Margin = new Thickness(0 , 16 , 0 , 12)
      };
      progress = new ProgressBar
      {
         Minimum = 0,
         Maximum = 100,
         Height = 8,
         Margin = new Thickness(0 , 0 , 0 , 16)
      };
      check = new Button
      {
         Content = "Check for updates"
      };
      download = new Button
      {
         Content = "Download update" , IsEnabled = false
      };
      install = new Button
      {
         Content = "Install and restart" , IsEnabled = false
      };

      var panel = new StackPanel
      {
         Margin = new Thickness(24)
      };

      panel.Children.Add(
         new TextBlock
         {
            Text = "Broadcast Browser updates" , FontSize = 24
         } );

      panel.Children.Add(
         new TextBlock
         {
            Text = "Installed version: " + updates.CurrentVersion ,
            Margin = new Thickness(0 , 8 , 0 , 0)
         } );

      panel.Children.Add( status );
      panel.Children.Add( progress );
      
      var buttons = new WrapPanel();
      buttons.Children.Add( check );
      buttons.Children.Add( download );
      buttons.Children.Add( install );
      panel.Children.Add( buttons );
      
      panel.Children.Add(
         new TextBlock
         {
            Text =
               "Checking and downloading leave your outputs running. "
               + "Installing stops outputs and restarts the application. "
               + "Your workspace autosave setting is honored." ,
            TextWrapping = TextWrapping.Wrap ,
            Margin = new Thickness(0 , 12 , 0 , 12)
         } );

      var close = new Button
      {
         Content = "Close" ,
         IsCancel = true ,
         HorizontalAlignment = HorizontalAlignment.Right
      };

      close.Click += (_, _) => Close( );
      panel.Children.Add( close );
      Content = panel;

      status.Text = updates.IsInstalled
         ? "Check for the latest available release."
         : "Install Broadcast Browser using Setup to enable software updates.";

      // Without an installation from Setup, checking stays disabled and the status explains why.
      check.IsEnabled = updates.IsInstalled;

      check.Click += (_, _) => RunAsync(async () =>
      {
         status.Text = "Checking for updates…";
         progress.IsIndeterminate = true;
         // WaitAsync only stops waiting when the window closes; the check itself is not given the
         // token.
         await updates.CheckAsync( ).WaitAsync( closing.Token );

         status.Text = updates.AvailableVersion is null
            ? "You are up to date."
            : "Version " + updates.AvailableVersion + " is available.";
      });

      download.Click += (_, _) => RunAsync(async () =>
      {
         status.Text = "Downloading and verifying update…";
         progress.Value = 0;

         // Progress reports are marshalled to the UI thread and ignored once the window has
         // closed.
         await updates.DownloadAsync(value =>
         {
            Dispatcher.BeginInvoke(() =>
            {
               if (!closing.IsCancellationRequested )
                  progress.Value = value;
            });
         }, closing.Token );

         status.Text = "Version " + updates.AvailableVersion + " is ready to install.";
      });

      install.Click += (_, _) =>
      {
         RestartUpdate = updates.PrepareInstall( );
         DialogResult = true;
      };

      Closed += (_, _) => closing.Cancel( );
   }

   private async Task RunAsync(Func<Task> action)
   {
      if (busy)
         return;

      busy = true;
      check.IsEnabled = download.IsEnabled = install.IsEnabled = false;

      // A cancellation caused by closing is silent; any other failure, including a cancellation
      // not caused by closing, shows its message and leaves the buttons ready to retry.
      try
      {
         await action( );
      }
      catch (OperationCanceledException) when (closing.IsCancellationRequested)
      {
         // The update window was closed.
      }
      catch (Exception error)
      {
         status.Text =
            "Could not complete the update operation: "
            + error.Message + " You can retry.";
      }
      finally
      {
         busy = false;
         progress.IsIndeterminate = false;

         // Button states are recomputed from the updater rather than restored, so a finished check
         // or download enables the next step; after closing, nothing is touched.
         if (!closing.IsCancellationRequested)
         {
            check.IsEnabled = updates.IsInstalled;

            download.IsEnabled = updates.AvailableVersion != null
               && !updates.ReadyToInstall;

            install.IsEnabled = updates.ReadyToInstall;
         }
      }
   }
}
