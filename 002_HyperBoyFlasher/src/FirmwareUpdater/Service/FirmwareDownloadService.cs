using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using HyperBoyFlasher.FirmwareFlasher.Model;
using HyperBoyFlasher.FirmwareUpdater.Callback;

namespace HyperBoyFlasher.FirmwareUpdater.Service
{
    /// <summary>
    /// Downloads the firmware info file and, on request, the firmware file, reporting each through
    /// the download callbacks from a worker thread.
    /// </summary>
    internal class FirmwareDownloadService
    {
        /// <summary>
        /// Lies beside the application's feed and has its shape: the newest firmware's version and
        /// url.
        /// </summary>
        private const string FirmwareInfoUrl = "https://updates.example/hyperboy/firmware/hb-firmware-info.xml";

        /// <summary>
        /// One static client shared by every instance, so connections are reused across downloads.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly List<IFirmwareDownloadCallback> _firmwareDownloadCallbacks;

        public FirmwareDownloadService()
        {
            _firmwareDownloadCallbacks = new List<IFirmwareDownloadCallback>();
        }

        public void RegisterFirmwareDownloadCallback(IFirmwareDownloadCallback firmwareDownloadCallback)
        {
            _firmwareDownloadCallbacks.Add(firmwareDownloadCallback);
        }

        public void DownloadFirmwareInfoFile()
        {
            // Callbacks fire on this worker thread, not on the caller's.
            Task.Run(() =>
            {
                FirmwareInfo firmwareInfo;
                try
                {
                    // .Result blocks the worker and wraps failures in AggregateException. A
                    // missing element makes Element return null, and .Value then throws; all of
                    // these are caught below.
                    var info = XDocument.Parse(HttpClient.GetStringAsync(FirmwareInfoUrl).Result).Root;
                    firmwareInfo = new FirmwareInfo
                    {
                        Version = info.Element("version").Value.Trim(),
                        DownloadUrl = info.Element("url").Value.Trim()
                    };
                }
                catch (Exception)
                {
                    // Network, parse and missing-element failures all report the same callback.
                    _firmwareDownloadCallbacks.ForEach(x => x.OnDownloadFirmwareInfoFileFailed());
                    return;
                }

                // Outside the try, so an exception thrown by a completed callback is not reported
                // as a failed download.
                _firmwareDownloadCallbacks.ForEach(x => x.OnDownloadFirmwareInfoFileCompleted(firmwareInfo));
            });
        }

        /// <summary>
        /// Saves the firmware file into a temporary file.
        /// </summary>
        public void DownloadFirmwareFile(FirmwareInfo firmwareInfo)
        {
            Task.Run(() =>
            {
                // GetTempFileName creates an empty file with a unique name, which the download
                // then overwrites.
                var filePath = Path.GetTempFileName();
                try
                {
                    // The whole firmware is held in memory before it is written.
                    File.WriteAllBytes(filePath, HttpClient.GetByteArrayAsync(firmwareInfo.DownloadUrl).Result);
                }
                catch (Exception)
                {
                    _firmwareDownloadCallbacks.ForEach(x => x.OnDownloadFirmwareFileFailed());
                    return;
                }

                _firmwareDownloadCallbacks.ForEach(x => x.OnDownloadFirmwareFileCompleted(filePath));
            });
        }
    }
}
