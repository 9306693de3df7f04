/*
 * Reads the HyperBoy save file over serial and writes it to disk. ReceiveFile stores its
 * arguments, resets progress and the connection service, and opens the port at 115200 baud. It
 * checks that the firmware reply is neither empty nor "1.0", then requests eight pages of 4096
 * bytes and joins them in page order. A target path ending in ".sav" gets a zero after each byte
 * before writing. Text goes to the ILogOutputCallback list, while IFlashTransferCallback listeners
 * get stage changes and a percentage after each page; with exitWhenDone the process exits with 0
 * on success and 1 on a caught failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.SaveStateTransfer.Exception;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;
using FirmwareVersionUtil = FlashCardDetector.Util.FirmwareVersionUtil;

namespace HyperBoyCli.SaveStateTransfer.Service
{
    public class SaveStateReceiveService : ISerialConnectionErrorCallback, ISerialDataReceivedCallback
    {
        private const int BaudRateSlow = 115200;

        private readonly SerialConnectionService _serialConnectionService;
        private readonly List<ILogOutputCallback> _logOutputCallbacks;
        private readonly List<IFlashTransferCallback> _flashTransferCallbacks;

        private string _comPort;
        private bool _exitWhenDone;
        private bool _isVerbose;
        private string _filePath;
        private Stopwatch _stopwatch;
        /// <summary>
        /// Number of '#' marks already printed in the 20-mark bar; Clear resets it so each
        /// ReceiveFile starts a fresh bar.
        /// </summary>
        private int _lastProgress;

        public SaveStateReceiveService(SerialConnectionService serialConnectionService)
        {
            _logOutputCallbacks = new List<ILogOutputCallback>();
            _flashTransferCallbacks = new List<IFlashTransferCallback>();

            _serialConnectionService = serialConnectionService;
            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback)
        {
            _flashTransferCallbacks.Add(flashTransferCallback);
        }

        /// <summary>
        /// Callbacks must be registered before this call, and the fields set here are read by every
        /// later step.
        /// </summary>
        public void ReceiveFile(string filePath, string comPort, bool isVerbose, bool exitWhenDone)
        {
            _filePath = filePath;
            _comPort = comPort;
            _exitWhenDone = exitWhenDone;
            _isVerbose = isVerbose;

            PrintCurrentVersion();
            Clear();
            StartReceive();
        }

        private void PrintCurrentVersion()
        {
            LogLine($"--- HyperBoyCli Version: {this.GetType().Assembly.GetName().Version} ---");
        }

        private void StartStopwatch()
        {
            _stopwatch = Stopwatch.StartNew();
        }

        private void StopStopwatch()
        {
            _stopwatch.Stop();
        }

        private void Clear()
        {
            _serialConnectionService.Clear();

            _lastProgress = 0;
        }

        private void StartReceive()
        {
            StartStopwatch();

            Connect();
            // If the connect failed without exitWhenDone, this returns with no exit and no further
            // progress callback.
            StartReceiveIfConnected();
        }

        private void Connect()
        {
            Log("> Connecting... ");

            _serialConnectionService.ConnectWithoutEvents(_comPort, BaudRateSlow, _exitWhenDone);

            if (_serialConnectionService.IsConnected())
            {
                Thread.Sleep(1000);
                LogLine("done!");
            }
        }

        private void StartReceiveIfConnected()
        {
            if (_serialConnectionService.IsConnected())
            {
                TryExecuteReceive();
            }
        }

        private void TryExecuteReceive()
        {
            try
            {
                // The firmware is checked before any page request, so an outdated device leaves
                // the target file untouched.
                VerifyFirmware();

                var saveStateArray = ReceiveSaveState();
                // The file is written only after all eight pages have arrived; a
                // TooManyRetriesException on any page skips the write.
                WriteSaveState(saveStateArray);

                PrintBenchmark();

                ExitIfNeeded(0);
            }
            catch (TooManyRetriesException)
            {
                // Listeners see ConnectionError both for an unanswered request and for a missing
                // file.
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                LogLine("\n> Error: HyperBoy did not respond");
                ExitIfNeeded();
            }
            catch (FileNotFoundException)
            {
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                LogLine("\n> Error: File not found");
                ExitIfNeeded();
            }
            catch (LegacyFirmwareException)
            {
                HandleProgressCallback(FlashTransferProgress.LegacyFirmware);
                LogLine("\n> Error: HyperBoy Firmware is outdated. Please update firmware");
                ExitIfNeeded();
            }
        }

        private void VerifyFirmware()
        {
            // SendTextSync returns null if the exchange throws, and may return a partial reply
            // after its two writes. FirmwareVersionUtil gets the raw reply and the two marker
            // strings. A null or empty result counts as legacy firmware, as does exactly "1.0".
            var result = FirmwareVersionUtil.GetFirmwareVersionFromResponse(
                _serialConnectionService.SendTextSync("<IHB>", 1000), "<!IHB", "!>");

            if (string.IsNullOrEmpty(result) || result == "1.0")
            {
                throw new LegacyFirmwareException();
            }
        }

        private void PrintBenchmark()
        {
            StopStopwatch();
            HandleProgressCallback(FlashTransferProgress.Done);
            LogLine($"> All done! (took {(int)_stopwatch.Elapsed.TotalSeconds} sec)");
        }

        private void WriteSaveState(byte[] saveStateArray)
        {
            Log("> Writing File... ");

            // Path.GetExtension keeps the dot and == compares case-sensitively, so only a
            // lower-case ".sav" triggers the conversion.
            if (Path.GetExtension(_filePath) == ".sav")
            {
                saveStateArray = ConvertToSavFormat(saveStateArray);
            }

            File.WriteAllBytes(_filePath, saveStateArray);
            LogLine($"done!");
        }

        /// <summary>
        /// Doubles the length by inserting a zero after every byte: {0x12, 0x34} becomes {0x12,
        /// 0x00, 0x34, 0x00}, and the full 32768-byte dump becomes 65536 bytes.
        /// </summary>
        private static byte[] ConvertToSavFormat(byte[] saveStateArray)
        {
            var savData = new List<byte>();
            foreach (var currentByte in saveStateArray)
            {
                savData.Add(currentByte);
                savData.Add(0);
            }

            return savData.ToArray();
        }

        private byte[] ReceiveSaveState()
        {
            // The Flashing stage is reused here for data flowing from the device.
            HandleProgressCallback(FlashTransferProgress.Flashing);

            Log("> Receiving savefile... ");

            var saveStateList = TryReceiveSaveState();

            LogLine(" done!");

            return saveStateList.ToArray();
        }

        private List<byte> TryReceiveSaveState()
        {
            var saveStateList = new List<byte>();

            // The page count 8 also appears in LogProgress and HandlePercentageChanged, so
            // changing it means changing all three.
            for (var currentPage = 0; currentPage < 8; currentPage++)
            {
                // Each page must be exactly 4096 bytes or SendTextAwaitBinary throws, which ends
                // the loop and drops the pages already collected.
                var result = RequestPage(currentPage);

                saveStateList.AddRange(result);

                PrintPage(result);

                LogProgress(currentPage);

                HandlePercentageChanged(currentPage);
            }

            return saveStateList;
        }

        private void LogProgress(int currentPage)
        {
            if (!_isVerbose)
            {
                // Maps pages onto a 20-mark bar with integer division: page 0 gives 20/8 = 2, page
                // 1 gives 40/8 = 5, page 7 gives 160/8 = 20. The while loop prints only the marks
                // not yet shown, and verbose mode skips the bar in favour of hex dumps.
                var newProgress = ((currentPage + 1) * 20) / 8;
                while (newProgress > _lastProgress)
                {
                    Log("#");
                    _lastProgress++;
                }
            }
        }

        private void ExitIfNeeded(int exitCode = 1)
        {
            StopStopwatch();
            // Closes the port on every exit path.
            _serialConnectionService.Disconnect();

            if (_exitWhenDone)
            {
                Environment.Exit(exitCode);
            }
        }

        private List<byte> RequestPage(int pageIndex)
        {
            // D5 pads the index to five digits, so page 3 becomes "<SRSP_00003>".
            var command = $"<SRSP_{pageIndex:D5}>";
            LogCommand(pageIndex, command);

            // Up to three writes with 1000 ms each. A reply of the wrong length is retried, and a
            // final mismatch throws TooManyRetriesException.
            var result = _serialConnectionService.SendTextAwaitBinary(command, 4096, 1000);

            LogLineVerbose($"> Received Bytes for page {pageIndex}: {result.Length}");

            return result.ToList();
        }

        private void LogCommand(int pageIndex, string command)
        {
            // In verbose mode an empty line comes before the first command only, not before each
            // page.
            if (pageIndex == 0)
            {
                LogLineVerbose("");
            }

            LogLineVerbose($"> Sending command: {command}");
        }

        private void LogLineVerbose(string text)
        {
            if (_isVerbose)
            {
                LogLine(text);
            }
        }

        private void LogLine(string text)
        {
            _logOutputCallbacks.ForEach(x => x.LogLine(text, LogType.None));
        }

        private void LogVerbose(string text)
        {
            if (_isVerbose)
            {
                Log(text);
            }
        }

        private void Log(string text)
        {
            _logOutputCallbacks.ForEach(x => x.LogText(text, LogType.None));
        }

        private void PrintPage(List<byte> result)
        {
            // Each byte is passed to the log as its own two-digit hex call, and a line break
            // follows each page.
            if (_isVerbose)
            {
                foreach (var currentByte in result)
                {
                    LogVerbose($"{currentByte:X2} ");
                }

                LogLineVerbose("");
            }
        }

        public void OnSerialConnectionError(string error)
        {
            // A connection error counts as a ConnectionError stage for listeners as well as
            // producing a log line.
            HandleProgressCallback(FlashTransferProgress.ConnectionError);
            LogLine(error);
        }

        public void OnSerialDataReceived(string data)
        {
            LogVerbose(data);
        }

        private void HandleProgressCallback(FlashTransferProgress flashTransferProgress)
        {
            foreach (var callback in _flashTransferCallbacks)
            {
                callback.FlashTransferProgressChanged(flashTransferProgress);
            }
        }

        private void HandlePercentageChanged(int current)
        {
            // Divides by 7, the last page index, so page 0 reports 0, page 3 reports 300/7 = 42
            // and page 7 reports exactly 100.
            var overallPercent = (100 * current) / (8 - 1);

            foreach (var callback in _flashTransferCallbacks)
            {
                callback.FlashTransferPercentageChanged(overallPercent);
            }
        }
    }
}
