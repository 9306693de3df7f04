using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlashCardDetector;
using FlashCardDetector.Identification.Model;
using FlashCardDetector.Util;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.FirmwareFlasher.Model;
using HyperBoyFlasher.FirmwareUpdater.Callback;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyFlasher.FirmwareFlasher.Service
{
    /// <summary>
    /// Finds the HyperBoy, reads its firmware version and flashes a firmware file to it page by
    /// page, verifying every page afterwards. Each step is reported through the state callbacks.
    /// </summary>
    internal class FirmwareFlasherService : ISerialConnectionErrorCallback
    {
        private const int BaudRateSlow = 115200;
        /// <summary>
        /// Size of each write and each read-back. Page numbers are sent as five digits, so 99999 is
        /// the last with that width.
        /// </summary>
        private const int PageSize = 4096;

        /// <summary>
        /// One connection, reused for reading the version and for flashing; detection opens its
        /// own.
        /// </summary>
        private readonly SerialConnectionService _serialConnectionService;
        private readonly CardDetector _flashCardDetector;
        private readonly List<ILogOutputCallback> _logOutputCallbacks;
        private readonly List<IFlashStateChangedCallback> _flashStateChangedCallbacks;

        public FirmwareFlasherService()
        {
            _logOutputCallbacks = new List<ILogOutputCallback>();
            _flashStateChangedCallbacks = new List<IFlashStateChangedCallback>();
            _flashCardDetector = new CardDetector();
            _serialConnectionService = new SerialConnectionService();
            // Connection errors are forwarded to the log callbacks as lines.
            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        public void RegisterFlashStateChangedCallback(IFlashStateChangedCallback flashStateChangedCallback)
        {
            _flashStateChangedCallbacks.Add(flashStateChangedCallback);
        }

        /// <summary>
        /// Only the first Gbfc card is used; null when none answers.
        /// </summary>
        public FlashCard SearchHyperBoy()
        {
            HandleStateChanged(FirmwareUpdateState.SearchingForHyperBoy);
            // Ports that answer but aren't Gbfc are skipped; the first match wins.
            var flashCard = _flashCardDetector.DetectFlashCards(false).FirstOrDefault(x => x.CardType == FlashCardType.Gbfc);
            HandleStateChanged(flashCard != null ? FirmwareUpdateState.FoundHyperBoy : FirmwareUpdateState.NoHyperBoyFound);
            return flashCard;
        }

        public string ReadFirmwareVersion(string comPort)
        {
            Log("> Reading firmware version... ");
            _serialConnectionService.ConnectWithoutEvents(comPort, BaudRateSlow, false);
            var response = _serialConnectionService.SendTextSync("<IHB>", 1000);
            _serialConnectionService.Disconnect();
            var firmwareVersion = FirmwareVersionUtil.GetFirmwareVersionFromResponse(response, "<!IHB", "!>");
            // A null version logs as " done!", because null concatenates as empty.
            LogLine(firmwareVersion + " done!");
            return firmwareVersion;
        }

        /// <summary>
        /// Ends in FlashSuccessful, or in FlashFailed when the port can't be opened, the HyperBoy
        /// does not respond, refuses a page or reads one back differently.
        /// </summary>
        public void FlashFirmware(string filePath, string comPort)
        {
            // The file is read before the port opens, so a missing file throws here before any
            // state is reported.
            var pages = GetPages(File.ReadAllBytes(filePath));
            _serialConnectionService.Clear();
            _serialConnectionService.ConnectWithoutEvents(comPort, BaudRateSlow, false);
            var isFlashed = false;
            try
            {
                // Short-circuits: nothing is sent if the port did not open, and verification runs
                // only after every page was accepted.
                isFlashed = _serialConnectionService.IsConnected() && SendPages(pages) && VerifyPages(pages);
            }
            catch (TooManyRetriesException)
            {
                // Only this exception becomes a failed result; isFlashed then stays false.
                LogLine("\n> Error: HyperBoy did not respond");
            }

            // Runs on success and on the handled failures before the final state is reported.
            _serialConnectionService.Disconnect();
            LogLine(isFlashed ? "> All done!" : "> Firmware update failed");
            HandleStateChanged(isFlashed ? FirmwareUpdateState.FlashSuccessful : FirmwareUpdateState.FlashFailed);
        }

        /// <summary>
        /// Splits the file into 4096-byte pages; the last one is padded with 0xFF, as erased flash
        /// reads.
        /// </summary>
        private static List<byte[]> GetPages(byte[] fileBytes)
        {
            // E.g. a 10000-byte file gives 3 pages; the third holds bytes 8192–9999 (1808 bytes)
            // followed by 2288 bytes of 0xFF.
            var pages = new List<byte[]>();
            for (var offset = 0; offset < fileBytes.Length; offset += PageSize)
            {
                // A fresh filled array for every page, so padding never carries bytes from an
                // earlier page.
                var page = Enumerable.Repeat((byte) 0xFF, PageSize).ToArray();
                var length = Math.Min(PageSize, fileBytes.Length - offset);
                Array.Copy(fileBytes, offset, page, 0, length);
                pages.Add(page);
            }

            return pages;
        }

        private bool SendPages(List<byte[]> pages)
        {
            HandleStateChanged(FirmwareUpdateState.InitializingFlash);
            Log("> Clearing firmware... ");
            // Clearing gets 2000 ms, longer than the 500 ms allowed for each page header.
            _serialConnectionService.SendTextAwaitCommand("<FWC>", "<!FWC!>", 2000);
            LogLine("done!");

            HandleStateChanged(FirmwareUpdateState.Flashing);
            Log("> Flashing firmware... ");
            for (var page = 0; page < pages.Count; page++)
            {
                // E.g. page 7 is announced as "<FWPD_00007>"; the header is acknowledged before
                // the page data follows.
                _serialConnectionService.SendTextAwaitCommand("<FWPD_" + page.ToString("D5") + ">", "<!FWPD!>", 500);
                // A false result is logged as a refused page and stops the transfer at that page.
                if (!_serialConnectionService.SendBytesAwaitCommand(pages[page], "<!FWB!>", "<!FWX!>", 20000))
                {
                    LogLine("\n> Error: HyperBoy refused page " + page);
                    return false;
                }
            }

            LogLine("done!");
            return true;
        }

        private bool VerifyPages(List<byte[]> pages)
        {
            HandleStateChanged(FirmwareUpdateState.VerifyingFlash);
            Log("> Verifying firmware... ");
            for (var page = 0; page < pages.Count; page++)
            {
                // Reads back exactly one page, so the padding must also read back as 0xFF to
                // match.
                var readPage = _serialConnectionService.SendTextAwaitBinary("<FWSP_" + page.ToString("D5") + ">", PageSize, 1000);
                // The first differing page ends verification; later pages are not read.
                if (!readPage.SequenceEqual(pages[page]))
                {
                    LogLine("\n> Error: page " + page + " differs from the file");
                    return false;
                }
            }

            LogLine("done!");
            return true;
        }

        private void HandleStateChanged(FirmwareUpdateState firmwareUpdateState)
        {
            // Callbacks run on the caller's thread, in registration order.
            _flashStateChangedCallbacks.ForEach(x => x.OnFlashSateChanged(firmwareUpdateState));
        }

        private void Log(string text)
        {
            _logOutputCallbacks.ForEach(x => x.LogText(text, LogType.None));
        }

        private void LogLine(string text)
        {
            _logOutputCallbacks.ForEach(x => x.LogLine(text, LogType.None));
        }

        public void OnSerialConnectionError(string error)
        {
            LogLine(error);
        }
    }
}
