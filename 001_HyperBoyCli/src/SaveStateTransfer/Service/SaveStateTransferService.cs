/*
 * Sends a save file to a device over a serial port and reports progress to registered log and
 * progress callbacks. TransferFile stores its arguments, resets the serial connection and the
 * progress counter, then connects at 115200 baud. Once connected it checks the firmware version,
 * validates the file, erases the stored save, sends the file page by page and prints the elapsed
 * time. TryExecuteTransfer maps each expected failure to a progress code and an error line. Every
 * path ends in ExitIfNeeded, which disconnects and, when exitWhenDone is set, ends the process
 * with code 0 on success and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FlashCardDetector.Util;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.SaveStateTransfer.Exception;
using HyperBoyCli.SaveStateTransfer.Model;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.SaveStateTransfer.Service {
    public class SaveStateTransferService : ISerialConnectionErrorCallback, ISerialDataReceivedCallback {
        private const int BaudRateSlow = 115200;
        
        private readonly SerialConnectionService _serialConnectionService;
        private readonly List<ILogOutputCallback> _logOutputCallbacks;
        private readonly List<IFlashTransferCallback> _flashTransferCallbacks;
        
        private string _comPort;
        /// <summary>
        /// When true, ExitIfNeeded ends the whole process instead of returning to the caller.
        /// </summary>
        private bool _exitWhenDone;
        private bool _isVerbose;
        private string _filePath;
        
        private Stopwatch _stopwatch;
        /// <summary>
        /// Number of '#' marks already printed for the 20-step progress bar; Clear resets it to 0
        /// before each transfer.
        /// </summary>
        private int _lastProgress;
        
        /// <summary>
        /// Registers this instance for connection errors and received data on the shared serial
        /// service, so those events reach OnSerialConnectionError and OnSerialDataReceived.
        /// </summary>
        public SaveStateTransferService(SerialConnectionService serialConnectionService) {
            _logOutputCallbacks = new List<ILogOutputCallback>();
            _flashTransferCallbacks = new List<IFlashTransferCallback>();
            _serialConnectionService = serialConnectionService;
            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
            _serialConnectionService.RegisterDataReceivedCallback(this);
        }
        
        public void RegisterLogCallback(ILogOutputCallback logOutputCallback) {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback) {
            _flashTransferCallbacks.Add(flashTransferCallback);
        }

        /// <summary>
        /// Runs the whole transfer on the calling thread; the four failures caught in
        /// TryExecuteTransfer are reported through callbacks and log lines rather than thrown.
        /// </summary>
        public void TransferFile(string filePath, string comPort, bool isVerbose, bool exitWhenDone) {
            _filePath = filePath;
            _comPort = comPort;
            _exitWhenDone = exitWhenDone;
            _isVerbose = isVerbose;
            PrintCurrentVersion();
            Clear();
            StartTransfer();
        }

        private void PrintCurrentVersion() {
            LogLine("--- HyperBoyCli Version: " + GetType().Assembly.GetName().Version + " ---");
        }

        private void StartStopwatch() {
            _stopwatch = Stopwatch.StartNew();
        }
        
        private void StopStopwatch() {
            _stopwatch.Stop();
        }
        
        private void Clear() {
            _serialConnectionService.Clear();
            _lastProgress = 0;
        }

        private void StartTransfer() {
            // The stopwatch starts before connecting, so the benchmark includes connection time,
            // and ExitIfNeeded can stop it even when the connection fails.
            StartStopwatch();
            Connect();
            StartTransferIfConnected();
        }

        private void Connect() {
            Log("> Connecting... ");
            _serialConnectionService.ConnectWithoutEvents(_comPort, BaudRateSlow, _exitWhenDone);
            if (_serialConnectionService.IsConnected()) {
                // Waits one second after a successful connection before anything is sent.
                Thread.Sleep(1000);
                LogLine("done!");
            }
        }

        private void StartTransferIfConnected() {
            if (_serialConnectionService.IsConnected()) {
                TryExecuteTransfer();
            } else {
                ExitIfNeeded();
            }
        }

        private void TryExecuteTransfer() {
            try {
                // Order matters: the file is checked before ClearSaveState, so a missing or
                // invalid file throws before the save on the device is erased.
                VerifyFirmware();
                VerifyFile();
                ClearSaveState();
                TransferFile();
                PrintBenchmark();
                ExitIfNeeded(0);
            } catch (TooManyRetriesException) {
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                LogLine("\n> Error: HyperBoy did not respond");
                ExitIfNeeded();
            } catch (FileNotFoundException) {
                HandleProgressCallback(FlashTransferProgress.FileNotFound);
                LogLine("\n> Error: File not found");
                ExitIfNeeded();
            } catch (LegacyFirmwareException) {
                HandleProgressCallback(FlashTransferProgress.LegacyFirmware);
                LogLine("\n> Error: HyperBoy Firmware is outdated. Please update firmware");
                ExitIfNeeded();
            } catch (InvalidSaveFileException) {
                HandleProgressCallback(FlashTransferProgress.InvalidSaveFile);
                LogLine("\n> Error: Invalid savefile. Must be 32kb .sr file (HyperBoy/HyperFlash) or 64kb .sav file (Mednafen)");
                ExitIfNeeded();
            }
        }
        
        private void VerifyFile() {
            GetTransferFile();
        }

        /// <summary>
        /// Asks for the version with &lt;IHB&gt; and extracts the text between the &lt;!IHB and
        /// !&gt; markers; an empty result or version 1.0 aborts the transfer with
        /// LegacyFirmwareException.
        /// </summary>
        private void VerifyFirmware() {
            var firmwareVersionResponse = _serialConnectionService.SendTextSync("<IHB>", 1000);
            var firmwareVersion = FirmwareVersionUtil.GetFirmwareVersionFromResponse(firmwareVersionResponse, "<!IHB", "!>");
            if (
                string.IsNullOrEmpty(firmwareVersion) || 
                firmwareVersion == "1.0") {
                throw new LegacyFirmwareException();
            }
        }

        private void TransferFile() {
            HandleProgressCallback(FlashTransferProgress.Flashing);
            Log("> Sending savefile... ");
            // Reads and validates the file again, since VerifyFile keeps no copy of it.
            var transferFile = GetTransferFile();
            SendPages(transferFile);
            LogLine(" done!");
        }

        private void SendPages(SaveStateTransmitFile transferFile) {
            // Pages go out in order from CurrentPage 0 through MaxPage; each page is retried
            // inside SendPage, and a page that fails all tries ends the transfer.
            while (transferFile.CurrentPage <= transferFile.MaxPage) {
                SendPage(transferFile);
                LogProgress(transferFile);
                transferFile.CurrentPage++;
                HandlePercentageChanged(transferFile);
            }
        }
        
        private void SendPage(SaveStateTransmitFile transferFile) {
            var pageSuccess = false;
            // At most three tries per page (retry 0, 1 and 2); each try repeats both the page
            // command and the page bytes.
            for (var retry = 0; !pageSuccess && retry <= 2; retry++) {
                // The page number is zero-padded to five digits, so page 3 becomes <SRPD_00003>.
                var command = "<SRPD_" + transferFile.CurrentPage.ToString("D5") + ">";
                LogPageCommand(transferFile, command, retry);
                // Waits up to 500 ms for <!SRPD!> before the page bytes follow.
                ExecuteCommand(command, "<!SRPD!>", 500);
                pageSuccess = SendPageBinaries(transferFile);
            }
            if (!pageSuccess) {
                throw new TooManyRetriesException();
            }
        }

        private void LogPageCommand(SaveStateTransmitFile transferFile, string command, int retry) {
            // Puts a blank line before the first page's verbose output, because the "Sending
            // savefile" text before it ends without a newline.
            if (transferFile.CurrentPage == 0) {
                LogLineVerbose("");    
            }
            LogLineVerbose("> Sending command (try " + (retry + 1) + "): " + command);
        }

        private bool SendPageBinaries(SaveStateTransmitFile transferFile) {
            var currentPageBytes = transferFile.GetCurrentPageBytes();
            // Waits up to 20 seconds for a response; the returned flag decides whether SendPage
            // tries again.
            return _serialConnectionService.SendBytesAwaitCommand(currentPageBytes, "<!SRB!>", "<!SRX!>", 20000);
        }
        
        private SaveStateTransmitFile GetTransferFile() {
            if (!File.Exists(_filePath)) {
                throw new FileNotFoundException();
            }
            var fileBytes = File.ReadAllBytes(_filePath);
            // Accepts only a 32768-byte .sr file or a 65536-byte .sav file; the extension is
            // compared exactly, so ".SR" does not match.
            if (!IsValidHyperBoySave(fileBytes.Length) && !IsValidMednafenSave(fileBytes.Length)) {
                throw new InvalidSaveFileException();
            }
            if (IsValidMednafenSave(fileBytes.Length)) {
                // Keeps only the even-indexed bytes, which halves a 65536-byte .sav to 32768
                // bytes, the same size as a .sr file.
                fileBytes = fileBytes.Where((x, i) => i % 2 == 0).ToArray();
            }
            return new SaveStateTransmitFile(_filePath, fileBytes);
        }

        private bool IsValidHyperBoySave(int fileBytesLength) {
            return 
                Path.GetExtension(_filePath) == ".sr" && fileBytesLength == 32768;
        }
        
        private bool IsValidMednafenSave(int fileBytesLength) {
            return 
                Path.GetExtension(_filePath) == ".sav" && fileBytesLength == 65536;
        }
        
        private void PrintBenchmark() {
            StopStopwatch();
            HandleProgressCallback(FlashTransferProgress.Done);
            // The elapsed time is truncated to whole seconds.
            LogLine("> All done! (took " + (int) _stopwatch.Elapsed.TotalSeconds + " sec)");
        }

        private void ClearSaveState() {
            HandleProgressCallback(FlashTransferProgress.Erasing);
            Log("> Clearing previous savefile... ");
            // Verbose mode sends <SRV> instead of <SRC>, but both wait up to 2000 ms for <!SRC!>.
            var clearCommand = _isVerbose ? "<SRV>" : "<SRC>";
            LogLineVerbose("\n> Sending command: " + clearCommand);
            ExecuteCommand(clearCommand, "<!SRC!>", 2000);
            LogLine("done!");
        }
        
        private void ExecuteCommand(string command, string expectedResponse, int timeout) {
            _serialConnectionService.SendTextAwaitCommand(command, expectedResponse, timeout);
        }
        
        private void LogProgress(SaveStateTransmitFile transferFile) {
            if (!_isVerbose) {
                // Scales the pages sent to a 20-mark bar: with MaxPage 7, after page 0 the result
                // is 1 * 20 / 8 = 2, and after page 7 it is 20.
                var currentProgress = ((transferFile.CurrentPage + 1) * 20) / (transferFile.MaxPage + 1);
                // Prints only the marks not yet printed, so no mark repeats within one transfer.
                while (currentProgress > _lastProgress) {
                    Log("#");
                    _lastProgress++;
                }
            }
        }
        
        /// <summary>
        /// The default code 1 marks failure, and only the success path passes 0. The serial
        /// connection is closed whether or not the process exits.
        /// </summary>
        private void ExitIfNeeded(int exitCode = 1) {
            StopStopwatch();
            _serialConnectionService.Disconnect();
            if (_exitWhenDone) {
                Environment.Exit(exitCode);
            }
        }
        
        private void LogLineVerbose(string text) {
            if (_isVerbose) {
                LogLine(text);
            }
        }
        
        private void LogLine(string text) {
            _logOutputCallbacks.ForEach(x => x.LogLine(text));
        }
        
        private void LogVerbose(string text) {
            if (_isVerbose) {
                Log(text);
            }
        }

        private void Log(string text) {
            _logOutputCallbacks.ForEach(x => x.LogText(text));
        }

        /// <summary>
        /// Connection errors from the serial service are reported as ConnectionError and logged as
        /// given.
        /// </summary>
        public void OnSerialConnectionError(string error) {
            HandleProgressCallback(FlashTransferProgress.ConnectionError);
            LogLine(error);
        }

        public void OnSerialDataReceived(string data) {
            // Echoes incoming device data only in verbose mode.
            LogVerbose(data);
        }
        
        private void HandleProgressCallback(FlashTransferProgress flashTransferProgress) {
            foreach (var flashTransferCallback in _flashTransferCallbacks) {
                flashTransferCallback.FlashTransferProgressChanged(flashTransferProgress);
            }
        }

        private void HandlePercentageChanged(SaveStateTransmitFile transferFile) {
            // This runs after CurrentPage is incremented, so it counts the pages sent. With MaxPage
            // 7, the last call gives 800/8 = 100.
            var percentage = (100 * transferFile.CurrentPage) / (transferFile.MaxPage + 1);
            foreach (var flashTransferCallback in _flashTransferCallbacks) {
                flashTransferCallback.FlashTransferPercentageChanged(percentage);
            }
        }
    }
}
