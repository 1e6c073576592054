/*
 * Receives a browser tab's audio from CefSharp, converts each packet from separate left and right
 * float planes into interleaved stereo and publishes it to an AudioStore. Only 48 kHz stereo is
 * accepted; otherwise, and on stream errors or capture exceptions, the store is reset with a
 * message.
 */
using System.Runtime.InteropServices;
using BroadcastBrowser.Core;
using CefSharp;
using CefSharp.Enums;
using CefSharp.Handler;
using CefSharp.Structs;
namespace BroadcastBrowser.App;

internal sealed class TabAudioHandler: AudioHandler
{
   private readonly AudioStore store;
   private bool supported;
   private float[] left, right, interleaved;

   public TabAudioHandler(AudioStore store)
   {
      this.store = store;
      left = right = interleaved = Array.Empty<float>();
   }

   protected override bool GetAudioParameters(
      IWebBrowser chromiumWebBrowser ,
      IBrowser browser ,
      ref AudioParameters parameters )
   {
      // Requests 48 kHz stereo in 480-frame (10 ms) buffers, the format OnAudioStreamStarted
      // checks for.
      parameters.SampleRate = 48000;
      parameters.ChannelLayout = ChannelLayout.LayoutStereo;
      parameters.FramesPerBuffer = 480;
      return true;
   }

   protected override void OnAudioStreamStarted(
      IWebBrowser chromiumWebBrowser ,
      IBrowser browser ,
      AudioParameters parameters ,
      int channels )
   {
      supported = parameters.SampleRate == 48000 && channels == 2;

      store.Reset(supported
         ? null
         : "Chromium did not provide 48 kHz stereo audio.");
   }

   protected override void OnAudioStreamPacket(
      IWebBrowser chromiumWebBrowser ,
      IBrowser browser ,
      IntPtr data ,
      int noOfFrames ,
      long pts )
   {
      try
      {
         // Packets over one second of audio are dropped. The buffers only grow, so they are reused
         // across packets and sized for the largest seen.
         if (!supported || noOfFrames <= 0 || noOfFrames > 48000 )
            return;

         if (left.Length < noOfFrames )
         {
            left = new float[ noOfFrames ];
            right = new float[ noOfFrames ];
            interleaved = new float[ noOfFrames * 2 ];
         }

         // data points to an array of per-channel sample pointers: the first entry is the left
         // plane, the next, one pointer size further on, the right.
         Marshal.Copy(Marshal.ReadIntPtr( data ) , left , 0 , noOfFrames );

         Marshal.Copy(Marshal.ReadIntPtr(
            data ,
            IntPtr.Size) ,
            right ,
            0 ,
            noOfFrames );

         for (var frame = 0; frame < noOfFrames; frame++)
         {
            interleaved[ frame * 2 ] = left[ frame ];
            interleaved[ frame * 2 + 1 ] = right[ frame ];
         }

         store.Publish(interleaved.AsSpan( 0 , noOfFrames * 2 ) );
      }
      catch (Exception error)
      {
         store.Reset( "Audio capture: " + error.Message ) ;
      }
   }

   protected override void OnAudioStreamStopped(
      IWebBrowser chromiumWebBrowser ,
      IBrowser browser )
   {
      // Resets with the current error, so a stopped stream keeps any message already reported.
      store.Reset( store.Error );
   }

   protected override void OnAudioStreamError(
      IWebBrowser chromiumWebBrowser ,
      IBrowser browser ,
      string errorMessage )
   {
      store.Reset( errorMessage );
   }
}
