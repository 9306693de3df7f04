// Stands in for Autoupdater.NET.Official's AutoUpdater: reads an XML feed (version and url), compares it with
// the running program's version, and downloads and starts the installer. It shows no dialog of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public string DownloadURL { get; set; }
        public Exception Error { get; set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static bool Synchronous = true;
        public static bool Mandatory;
        public static bool ShowRemindLaterButton = true;
        public static bool ShowSkipButton = true;

        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Raises CheckForUpdateEvent on the calling thread's dispatcher; a feed that can't be read
        /// gives no update and the Error.
        /// </summary>
        public static void Start(string appCast)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            if (Synchronous)
            {
                CheckForUpdate(appCast, dispatcher);
            }
            else
            {
                Task.Run(() => CheckForUpdate(appCast, dispatcher));
            }
        }

        private static void CheckForUpdate(string appCast, Dispatcher dispatcher)
        {
            var args = new UpdateInfoEventArgs {InstalledVersion = Assembly.GetEntryAssembly()?.GetName().Version};
            try
            {
                var feed = XDocument.Parse(HttpClient.GetStringAsync(appCast).Result).Root;
                args.CurrentVersion = feed.Element("version").Value.Trim();
                args.DownloadURL = feed.Element("url").Value.Trim();
                args.IsUpdateAvailable = new Version(args.CurrentVersion) > args.InstalledVersion;
            }
            catch (Exception exception)
            {
                args.IsUpdateAvailable = false;
                args.Error = exception;
            }

            dispatcher.BeginInvoke(new Action(() => CheckForUpdateEvent?.Invoke(args)));
        }

        /// <summary>
        /// Downloads the installer into the temporary folder and starts it.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            var installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            File.WriteAllBytes(installerPath, HttpClient.GetByteArrayAsync(args.DownloadURL).Result);
            Process.Start(new ProcessStartInfo(installerPath) {UseShellExecute = true});
            return true;
        }
    }
}
