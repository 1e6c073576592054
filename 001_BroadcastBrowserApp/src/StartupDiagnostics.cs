/*
 * Writes a startup failure report, with time, version, OS, runtime, application folder and the
 * exception, to a uniquely named log file and returns its path.
 */
using System.IO;
using System.Runtime.InteropServices;
namespace BroadcastBrowser.App;

internal static class StartupDiagnostics
{
   internal static string Write(Exception error)
   {
      var text =
         $"UTC: {DateTimeOffset.UtcNow:O}{Environment.NewLine}"
         + $"Version: {typeof(StartupDiagnostics).Assembly.GetName().Version}{Environment.NewLine}"
         + $"OS: {RuntimeInformation.OSDescription}{Environment.NewLine}"
         + $"Runtime: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture}){Environment.NewLine}"
         + $"Application: {AppContext.BaseDirectory}{Environment.NewLine}{error}";

      var directories = new[]
      {
         BrowserApplication.DataDirectory,
         Path.GetTempPath()
      };

      // Tries the application data folder first, then the temp folder; any failure to create the
      // folder or write the file moves on, and null is returned if both fail.
      foreach( var directory in directories )
      {
         try
         {
            Directory.CreateDirectory( directory );
            var path = Path.Combine(
               directory ,
               $"BroadcastBrowser-startup-{Guid.NewGuid():N}.log");

            File.WriteAllText( path , text );

            return path;
         }
         catch( Exception )
         {
            // Try the next location.
         }
      }

      return null!;
   }
}
