/*
 * Builds a hover popup on a mute button that shows and edits the gain and mute state held in an
 * AudioStore, calling changed after each slider or reset edit. All state lives in closures inside
 * Attach: SyncControls copies the store into the slider and level text, and the slider and reset
 * handlers write back into the store. A shared updating flag stops SyncControls' own slider writes
 * from flowing back into the store. A 300 ms timer closes the popup once the pointer has left the
 * button and the panel, and the owner window's Deactivated event also closes it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastBrowser.Core;
namespace BroadcastBrowser.App;

internal static class SourceVolumePopup
{
   public static void Attach(
      ButtonBase button,
      AudioStore audio,
      Action changed)
   {
      if (string.IsNullOrEmpty(AutomationProperties.GetName( button ) ))
         AutomationProperties.SetName( button , "Mute source audio");

      var level = new TextBlock
      {
         HorizontalAlignment = HorizontalAlignment.Center , FontSize = 16
      };
      // The range reaches one step below -60 dB so that the leftmost position, -61, stands for
      // muted rather than for a real gain.
      var slider = new Slider
      {
         Minimum = -61 ,
         Maximum = 6 ,
         Width = 300,
         SmallChange = 1,
         LargeChange = 6,
         TickPlacement = TickPlacement.BottomRight ,
         Ticks = new DoubleCollection(new[] { -60.0, -48.0, -36.0, -24.0, -12.0, 0.0, 6.0 }) ,
         IsMoveToPointEnabled = true ,
         Margin = new Thickness(0 , 8 , 0 , 4)
      };
      AutomationProperties.SetName( slider , "Source volume in decibels");
      slider.ToolTip = "−∞ (muted) to +6 dB. Snaps to 0 dB near unity. Arrow keys adjust by 1 dB.";
      var reset = new Button
      {
         Content = "0 dB" ,
         Padding = new Thickness(8 , 2 , 8 , 2) ,
         ToolTip = "Reset to unity gain and unmute"
      };
      var range = new DockPanel();
      var low = new TextBlock
      {
         Text = "−∞" ,
         VerticalAlignment = VerticalAlignment.Center
      };
      var high = new TextBlock
      {
         Text = "+6 dB" ,
         VerticalAlignment = VerticalAlignment.Center
      };

      DockPanel.SetDock(low , Dock.Left );
      DockPanel.SetDock(high , Dock.Right );
      range.Children.Add( low );
      range.Children.Add( high );
      reset.HorizontalAlignment = HorizontalAlignment.Center;
      range.Children.Add( reset );
      var content = new StackPanel();

      content.Children.Add(
         new TextBlock
         {
            Text = "SOURCE VOLUME · ALL OUTPUTS" ,
            FontSize = 10 ,
            Margin = new Thickness(0 , 0 , 0 , 6)
         } );
      content.Children.Add( level );
      content.Children.Add( slider );
      content.Children.Add( range );

      var panel = new Border
      {
         Child = content ,
         Padding = new Thickness(14) ,
         CornerRadius = new CornerRadius(6) ,
         BorderThickness = new Thickness(1)
      };
      panel.SetResourceReference(Border.BackgroundProperty , "PanelBrush" );
      panel.SetResourceReference(Border.BorderBrushProperty , "MutedTextBrush" );
      content.SetResourceReference(TextElement.ForegroundProperty , "TextBrush" );

      var popup = new Popup
      {
         PlacementTarget = button ,
         Placement = PlacementMode.Bottom ,
         Child = panel ,
         StaysOpen = true ,
         AllowsTransparency = true
      };
      var close = new System.Windows.Threading.DispatcherTimer
      {
         Interval = TimeSpan.FromMilliseconds(300)
      };

      // True while SyncControls writes the slider, so ValueChanged ignores those programmatic
      // changes instead of writing them back to the store.
      var updating = false;

      // moveThumb is false during user edits, so only the level text follows the store and the
      // thumb is not pulled from under the pointer; a muted store puts the thumb at -61.
      void SyncControls(bool moveThumb = true)
      {
         updating = true;

         if (moveThumb )
            slider.Value = audio.Muted ? -61 : audio.GainDb ;

         level.Text = audio.Muted
            ? "−∞ dB · Muted"
            : audio.GainDb.ToString("+0.0;-0.0;0.0") + " dB";

         updating = false;
      }

      void ShowPopup()
      {
         close.Stop();
         SyncControls();
         popup.IsOpen = true;
      }

      slider.ValueChanged += (_, _) =>
      {
         if (updating)
            return;

         var value = slider.Value;
         // Any position at or below -60.5 mutes and leaves GainDb unchanged.
         audio.Muted = value <= -60.5;

         // Otherwise the gain snaps to 0 within 0.75 dB of unity, else rounds to the nearest half
         // decibel and clamps to -60..+6: 2.26 becomes 2.5, -0.6 becomes 0, and -60.4 rounds to
         // -60.5 and clamps to -60.
         if (!audio.Muted )
            audio.GainDb = Math.Abs(value) < 0.75
               ? 0
               : Math.Clamp(Math.Round(value * 2) / 2 ,
                  -60.0 ,
                  6.0 );

         SyncControls( false );
         changed();
      };

      // After a drag ends, the thumb jumps to the snapped or muted value the store now holds.
      slider.AddHandler(Thumb.DragCompletedEvent ,
         new DragCompletedEventHandler((_, _) => SyncControls()) );

      reset.Click += (_, _) =>
      {
         audio.GainDb = 0;
         audio.Muted = false;
         SyncControls();
         changed();
      };

      button.ToolTip = "Click to mute / unmute. Hover for source volume (−∞ to +6 dB).";
      // Leaving the button or panel only starts the close timer, and entering the panel stops it,
      // so the pointer can cross the gap between them.
      button.MouseEnter += (_, _) => ShowPopup();
      button.MouseLeave += (_, _) => close.Start();
      panel.MouseEnter += (_, _) => close.Stop();
      panel.MouseLeave += (_, _) => close.Start();
      button.Click += (_, _) => SyncControls();
      button.PreviewKeyDown += (_, e) =>
      {
         if (e.Key != Key.Down)
            return;

         ShowPopup();
         slider.Focus();
         e.Handled = true;
      };
      panel.PreviewKeyDown += (_, e) =>
      {
         if (e.Key != Key.Escape)
            return;

         popup.IsOpen = false;
         button.Focus();
         e.Handled = true;
      };

      close.Tick += (_, _) =>
      {
         // The popup stays open while the pointer is over either element or the slider holds mouse
         // capture, as during a drag outside the panel; the timer keeps ticking until this check
         // passes.
         if (button.IsMouseOver || panel.IsMouseOver || slider.IsMouseCaptureWithin )
            return;

         popup.IsOpen = false;
         close.Stop();
      };

      Window? owner = null;

      void OnWindowDeactivated(object? sender , EventArgs args)
      {
         close.Stop();
         popup.IsOpen = false;
      }

      // The owner window is only known once the button is loaded, so Deactivated is hooked here;
      // Unloaded closes the popup and unhooks the handler.
      button.Loaded += (_, _) =>
      {
         owner = Window.GetWindow( button );

         if (owner != null)
            owner.Deactivated += OnWindowDeactivated;
      };

      button.Unloaded += (_, _) =>
      {
         OnWindowDeactivated(null , EventArgs.Empty );

         if (owner != null)
            owner.Deactivated -= OnWindowDeactivated;

         owner = null;
      };

      SyncControls();
   }
}
