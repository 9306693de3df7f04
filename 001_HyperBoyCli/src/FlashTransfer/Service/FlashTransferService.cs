/*
 * Drives a ROM flash over a serial link as a state machine that advances on replies. SendFile
 * resets the run and loads the file, then connects at the slow rate, optionally switches both ends
 * to the fast rate and queries the firmware version synchronously; only a returned version starts
 * the protocol. Each state sends one command through Proceed and arms a one-shot timeout.
 * OnSerialDataReceived moves to the next state when the matching reply token appears: clear, size,
 * then an index and the page bytes for each page, then done. A timeout resends the last command
 * until the connection throws TooManyRetriesException. The reply handler and the timeout handler
 * both lock on the instance, so they never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using FlashCardDetector.Util;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.FlashTransfer.Service
{
    public class FlashTransferService : ISerialDataReceivedCallback, ISerialConnectionErrorCallback
    {
        /// <summary>
        /// The connection opens at BaudRateSlow. BaudRateFast is used only between the &lt;FAST&gt;
        /// and &lt;SLOW&gt; switches, and only when fast mode is on.
        /// </summary>
        private const int BaudRateSlow = 115200;
        private const int BaudRateFast = 500000;

        private readonly SerialConnectionService
            _serialConnectionService;
        private bool _isVerbose;
        /// <summary>
        /// Collects reply text across chunks, so a token split over two reads still matches. It is
        /// emptied on each state change and on an idle notice.
        /// </summary>
        private string _receivedData;
        private FlashTransferFile _currentTransferFile;
        /// <summary>
        /// One-shot reply timeout; when it elapses, the last command is resent.
        /// </summary>
        private System.Timers.Timer _checkResponseTimer;
        /// <summary>
        /// Gate checked by StartResponseTimer. It is opened when a transfer starts and closed by
        /// FinalizeFlash, so commands sent after completion arm no timeout.
        /// </summary>
        private bool _responseTimerEnabled;
        private Stopwatch _stopwatch;
        /// <summary>
        /// Counts &lt;!FLX!&gt; replies, each of which makes the same page be sent again; printed
        /// in the verbose summary.
        /// </summary>
        private int _brokenPages;
        /// <summary>
        /// Counts timeout elapses that led to a retry attempt.
        /// </summary>
        private int _missingResponses;
        /// <summary>
        /// Number of '#' progress marks already printed in non-verbose mode.
        /// </summary>
        private int _lastProgress;
        
        private readonly List<ILogOutputCallback> _logOutputCallbacks;
        private readonly List<IFlashTransferCallback> _flashTransferCallbacks;
        
        /// <summary>
        /// When true, finishing or failing ends the process through Environment.Exit.
        /// </summary>
        private bool _exitWhenDone;
        private string _comPort;
        private bool _useFastMode;
        /// <summary>
        /// Stays null until identification succeeds; StartTransferIfConnected treats a non-null
        /// value as the signal to start.
        /// </summary>
        private string _firmwareVersion;
        
        /// <summary>
        /// Clear runs before registration. The service then registers itself with the shared
        /// connection for both received data and connection errors.
        /// </summary>
        public FlashTransferService(SerialConnectionService serialConnectionService)
        {
            _logOutputCallbacks = new List<ILogOutputCallback>();
            _flashTransferCallbacks = new List<IFlashTransferCallback>();
            _serialConnectionService = serialConnectionService;
            Clear();
            SetupResponseTimer();
            _serialConnectionService.RegisterDataReceivedCallback(this);
            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
        }
        
        /// <summary>
        /// Resets the counters, the reply buffer, the firmware version and the connection's own
        /// state. SendFile calls it again before each transfer, so a reused service starts without
        /// stale progress or reply text.
        /// </summary>
        private void Clear()
        {
            _lastProgress = 0;
            _brokenPages = 0;
            _missingResponses = 0;
            _receivedData = "";
            _currentTransferFile = null;
            _firmwareVersion = null;
            _serialConnectionService.Clear();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback)
        {
            _flashTransferCallbacks.Add(flashTransferCallback);
        }
        
        private void SetupResponseTimer()
        {
            // 10500 ms is only the initial interval, since StartResponseTimer overwrites it with
            // each command's timeout. With AutoReset false, every Start arms a single elapse.
            _checkResponseTimer = new System.Timers.Timer(10500);
            _checkResponseTimer.AutoReset = false;
            _checkResponseTimer.Elapsed += _checkResponseTimer_Elapsed;
        }

        /// <summary>
        /// Only opens the gate; the timer itself starts when a command is sent.
        /// </summary>
        private void EnableResponseTimer()
        {
            _responseTimerEnabled = true;
        }
        
        /// <summary>
        /// Stops any pending elapse before closing the gate, so no retry fires afterwards.
        /// </summary>
        private void DisableResponseTimer()
        {
            StopResponseTimer();
            _responseTimerEnabled = false;
        }

        /// <summary>
        /// Does nothing while the gate is closed.
        /// </summary>
        private void StartResponseTimer(double timeout)
        {
            if (_responseTimerEnabled)
            {
                _checkResponseTimer.Interval = timeout;
                _checkResponseTimer.Start();
            }
        }

        private void StopResponseTimer()
        {
            _checkResponseTimer.Stop();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void _checkResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, one at a time with OnSerialDataReceived; a reply handled
            // meanwhile has armed the timer again for the next command, so this elapse is stale.
            if (_checkResponseTimer.Enabled)
            {
                return;
            }
            // The elapse is counted before the retry, including the final attempt that throws.
            StopResponseTimer();
            _missingResponses++;
            RetryLastCommand();
        }

        /// <summary>
        /// The retry reuses the interval of the command that timed out. For example, a lost reply
        /// to a page index sent with 500 ms waits another 500 ms.
        /// </summary>
        private void RetryLastCommand()
        {
            try
            {
                LogLineVerbose("Retrying last command: " + _serialConnectionService.LastCommand);
                _serialConnectionService.Retry();
                StartResponseTimer(_checkResponseTimer.Interval);
            }
            catch (TooManyRetriesException)
            {
                // Once the connection refuses further retries, the run is reported as a connection
                // error and aborted.
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                ExitWithError("No Response for command " + _serialConnectionService.LastCommand);
            }
        }

        /// <summary>
        /// Sends the slow-speed switch (fast mode only) before disconnecting. ExitIfNeeded then
        /// exits with code 1 when exitWhenDone is set.
        /// </summary>
        private void ExitWithError(string text)
        {
            StopStopwatch();
            LogLine("Transfer failed: " + text);
            if (!_isVerbose)
            {
                LogLine("Run with -l for verbose output");
            }

            SwitchToSlowMode();
            _serialConnectionService.Disconnect();
            ExitIfNeeded();
        }

        private void StartStopwatch()
        {
            _stopwatch = Stopwatch.StartNew();
        }
        
        private void StopStopwatch()
        {
            _stopwatch.Stop();
        }
        
        /// <summary>
        /// Stores the run settings before Clear and the file load. A missing file leaves
        /// _currentTransferFile null, and StartTransfer then does nothing.
        /// </summary>
        public void SendFile(string filePath, string comPort, bool isVerbose, bool useFastMode, bool exitWhenDone)
        {
            _useFastMode = useFastMode;
            _comPort = comPort;
            _exitWhenDone = exitWhenDone;
            _isVerbose = isVerbose;
            Clear();
            _currentTransferFile = GetTransferFile(filePath);
            StartTransfer();
        }

        /// <summary>
        /// Reads the whole file up front. The name without extension is later embedded in the clear
        /// command.
        /// </summary>
        private FlashTransferFile GetTransferFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                var bytes = File.ReadAllBytes(filePath);
                return new FlashTransferFile(filePath, bytes) {NameWithoutExtension = Path.GetFileNameWithoutExtension(filePath)};
            }

            return null;
        }

        /// <summary>
        /// The timer gate opens before any command is sent, and the stopwatch also covers
        /// connection time. The protocol starts only if Connect both connected and identified the
        /// firmware.
        /// </summary>
        private void StartTransfer()
        {
            if (_currentTransferFile != null)
            {
                EnableResponseTimer();
                PrintCurrentVersion();
                StartStopwatch();
                Connect();
                StartTransferIfConnected();
            }
        }
        
        private void PrintCurrentVersion()
        {
            LogLine("--- HyperBoyCli Version: " + this.GetType().Assembly.GetName().Version + " ---");
        }

        /// <summary>
        /// Entering WaitingForClear runs Proceed at once, which sends the clear command. The rest
        /// of the run advances from OnSerialDataReceived and the timeout handler.
        /// </summary>
        private void StartTransferIfConnected()
        {
            if (_serialConnectionService.IsConnected() && _firmwareVersion != null)
            {
                LogConnection();
                SetNewState(FlashTransferState.WaitingForClear);
            }
        }

        private void LogConnection()
        {
            LogLine("> Connected! Port: " + _comPort + " FW: " + _firmwareVersion + " Speed: " + (_useFastMode ? "fast" : "slow"));
        }

        /// <summary>
        /// Opens the port at the slow rate and waits one second. The fast switch and identification
        /// follow, so the version query runs at the final rate.
        /// </summary>
        private void Connect()
        {
            HandleProgressCallback(FlashTransferProgress.Connecting);
            _serialConnectionService.Connect(_comPort, BaudRateSlow, _exitWhenDone);
            Thread.Sleep(1000);
            SwitchToFastMode();
            IdentifyHyperBoy();
        }

        /// <summary>
        /// A blocking query with a 2000 ms limit. A null version aborts through ExitIfNeeded, and
        /// if the process keeps running, the null version stops StartTransferIfConnected from
        /// starting.
        /// </summary>
        private void IdentifyHyperBoy()
        {
            var response = SendSerialCommandSync("<IHB>", 2000);
            _firmwareVersion = FirmwareVersionUtil.GetFirmwareVersionFromResponse(response, "<!IHB", "!>");
            if (_firmwareVersion == null)
            {
                SwitchToSlowMode();
                LogLine("> Error: HyperBoy identification failed");
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                ExitIfNeeded();
                return;
            }
            
            _currentTransferFile.SetFirmwareVersion(_firmwareVersion);
        }

        private void SwitchToFastMode()
        {
            SwitchConnectionSpeed("<FAST>", FlashTransferService.BaudRateFast);
        }

        private void SwitchToSlowMode()
        {
            SwitchConnectionSpeed("<SLOW>", FlashTransferService.BaudRateSlow);
        }

        /// <summary>
        /// With fast mode off this does nothing for both switches, so the whole run stays at
        /// BaudRateSlow. Otherwise the command goes out at the current rate and the port is then
        /// reopened at the new rate.
        /// </summary>
        private void SwitchConnectionSpeed(string command, int baudRate)
        {
            if (_useFastMode)
            {
                SendSerialCommandSync(command, 2000);
                _serialConnectionService.Disconnect();
                _serialConnectionService.Connect(_comPort, baudRate, _exitWhenDone);
            }
        }
        
        private string SendSerialCommandSync(string command, int timeout)
        {
            LogLineVerbose("Sending: " + command);
            var response = _serialConnectionService.SendTextSync(command, timeout);
            LogLineVerbose("Response for " + command + ": " + response);
            return response;
        }
        
        /// <summary>
        /// Stops the pending timeout, then sends the command for the current state; the send
        /// methods re-arm the timer. If the connection has dropped, nothing is sent and no timeout
        /// is armed.
        /// </summary>
        private void Proceed()
        {
            StopResponseTimer();
            if (_serialConnectionService.IsConnected())
            {
                switch (_currentTransferFile.State)
                {
                    case FlashTransferState.WaitingForClear:
                        SendClear();
                        break;
                    case FlashTransferState.WaitingForSize:
                        SendSize();
                        break;
                    case FlashTransferState.WaitingForPageIndex:
                        SendPageIndex();
                        break;
                    case FlashTransferState.WaitingForPage:
                        SendPage();
                        break;
                    case FlashTransferState.WaitingCompletion:
                        SendDone();
                        break;
                    case FlashTransferState.FlashComplete:
                        FinalizeFlash();
                        break;
                }
            }         
        }

        /// <summary>
        /// Closes the timer gate first so a stale elapse cannot retry after completion. This is the
        /// only place that exits with code 0.
        /// </summary>
        private void FinalizeFlash()
        {
            DisableResponseTimer();
            SwitchToSlowMode();
            StopStopwatch();
            PrintBenchmark();
            _currentTransferFile = null;
            ExitIfNeeded(0);
        }

        /// <summary>
        /// Disconnects even when the process is not exiting; the default exit code 1 marks failure.
        /// </summary>
        private void ExitIfNeeded(int exitCode = 1)
        {
            _serialConnectionService.Disconnect();
            if (_exitWhenDone)
            {
                Environment.Exit(exitCode);
            }
        }

        private void PrintBenchmark()
        {
            LogLineVerbose("-------------------------------------------------");
            LogLineVerbose("Broken Pages: " + _brokenPages);
            LogLineVerbose("Missing Responses: " + _missingResponses + "\n");
            // Truncates to whole seconds, e.g. 12.9 s prints 12.
            LogLine("> All done! (took " + ((int)_stopwatch.Elapsed.TotalSeconds) + " sec)\n");
        }

        private void SendDone()
        {
            SendSerialCommand("<FLD>", 500);
        }

        /// <summary>
        /// Verbose mode picks the FLV variant; otherwise "game.vb" becomes "&lt;FLC_game&gt;". The
        /// reply that advances the state is &lt;!FLC!&gt;.
        /// </summary>
        private void SendClear()
        {
            var fileName = _currentTransferFile.NameWithoutExtension;
            Log("> Clearing... ");
            if (_isVerbose)
            {
                SendSerialCommand("<FLV_" + fileName + ">", 2000);
            }
            else
            {
                SendSerialCommand("<FLC_" + fileName + ">", 2000);    
            }
        }

        private void SendPageIndex()
        {
            // Five-digit zero-padded index, e.g. page 42 sends "<FLPD_00042>".
            SendSerialCommand("<FLPD_" + _currentTransferFile.CurrentPage.ToString("D5") + ">", 500);
        }

        private void SendSize()
        {
            Log("> Setting file size to " + _currentTransferFile.Size + "... ");
            // Size divided by 1024, padded to at least four digits, e.g. a Size of 2048 sends
            // "<FLS_0002>".
            SendSerialCommand("<FLS_" + ((_currentTransferFile.Size/1024).ToString("D4")) + ">", 500);
        }

        private void SendPage()
        {
            var bytes = _currentTransferFile.GetCurrentPageBytes();
            _serialConnectionService.SendBytes(bytes);
            // A lost page reply times out and the retry resends the page index, so the page
            // follows again.
            StartResponseTimer(2000);
        }

        /// <summary>
        /// Sends without waiting. The reply arrives through OnSerialDataReceived, and the timer
        /// covers a lost reply.
        /// </summary>
        private void SendSerialCommand(string command, int timeout)
        {
            LogLineVerbose("Sending: " + command);
            _serialConnectionService.SendText(command);
            StartResponseTimer(timeout);
        }

        /// <summary>
        /// Logs the raw chunk, echoes any device progress marks, appends the chunk to the buffer,
        /// then checks reply tokens in this order and acts on the first one found. A matching
        /// branch calls SetNewState, which empties the buffer and sends the next command inside
        /// this same locked call.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnSerialDataReceived(string data)
        {
            LogVerbose(data);
            LogFlashProgress(data);
            _receivedData += data;

            if (IsDataReceived("<!FLC!>"))
            {
                LogLine("done!");
                SetNewState(FlashTransferState.WaitingForSize);
            }            
            else if (IsDataReceived("<!FLS!>"))
            {
                LogLine("done!");
                Log("> Flashing... ");
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else if (IsDataReceived("<!FLPD!>"))
            {
                SetNewState(FlashTransferState.WaitingForPage);
            }
            else if (IsDataReceived("<!FLB!>"))
            {
                // <!FLB!> acknowledges the current page. <!FLX!> below rejects it, and the same
                // index is sent again.
                SendNextPageIndex();
            }
            else if (IsDataReceived("<!FLX!>"))
            {
                _brokenPages++;
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else if (IsDataReceived("<!FLD!>"))
            {
                LogLine(" done!");
                SetNewState(FlashTransferState.FlashComplete);
            }
            else if (IsDataReceived("<!IDLE!>"))
            {
                HandleIdleCommand();
            }
        }

        /// <summary>
        /// An idle notice discards buffered text and restarts the countdown from its full interval.
        /// This extends the wait for the pending reply without resending anything.
        /// </summary>
        private void HandleIdleCommand()
        {
            _receivedData = "";
            _checkResponseTimer.Stop();
            _checkResponseTimer.Start();
        }
        
        /// <summary>
        /// The comparison is inclusive, so a page equal to MaxPage is still sent. Only after
        /// CurrentPage passes MaxPage does the done command follow.
        /// </summary>
        private void SendNextPageIndex()
        {
            _currentTransferFile.IncreaseCurrentPage();
            LogProgress();
            
            if (_currentTransferFile.CurrentPage <= _currentTransferFile.MaxPage)
            {
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else
            {
                SetNewState(FlashTransferState.WaitingCompletion);
            }
        }

        private void LogProgress()
        {
            if (!_isVerbose)
            {
                // Scales to 20 '#' marks. This runs after IncreaseCurrentPage, so CurrentPage counts
                // the pages done, e.g. 10 of MaxPage 19 gives (10*20)/20 = 10. Only newly earned
                // marks are printed.
                int progressBars = (_currentTransferFile.CurrentPage * 20) / (_currentTransferFile.MaxPage + 1);

                while (progressBars > _lastProgress)
                {
                    Log("#");
                    _lastProgress++;
                }
            }
        }

        /// <summary>
        /// The buffer is emptied first so a token from the previous step cannot match again.
        /// Listeners are then told, and Proceed sends the command for the new state.
        /// </summary>
        private void SetNewState(FlashTransferState newState)
        {
            LogLineVerbose("New state: " + newState);
            _receivedData ="";
            _currentTransferFile.State = newState;
            UpdateProgress();
            HandlePercentageChanged();
            Proceed();
        }

        private void UpdateProgress()
        {
            // Size negotiation and the page loop both report Flashing; only WaitingForClear
            // reports Erasing.
            switch (_currentTransferFile.State)
            {
                case FlashTransferState.WaitingForClear:
                    HandleProgressCallback(FlashTransferProgress.Erasing);
                    break;
                case FlashTransferState.WaitingForPageIndex:
                case FlashTransferState.WaitingForPage:
                case FlashTransferState.WaitingCompletion:
                case FlashTransferState.WaitingForSize:
                    HandleProgressCallback(FlashTransferProgress.Flashing);
                    break;
                case FlashTransferState.FlashComplete:
                    HandleProgressCallback(FlashTransferProgress.Done);
                    break;
            }
        }
        
        private void HandleProgressCallback(FlashTransferProgress flashTransferProgress)
        {
            foreach (var callback in _flashTransferCallbacks)
            {
                callback.FlashTransferProgressChanged(flashTransferProgress);
            }
        }
        
        private void HandlePercentageChanged()
        {
            // Reported on each entry into WaitingForPageIndex, including re-entries after a
            // rejected page. For example, page 5 with MaxPage 20 gives 500 / 20 = 25.
            if (_currentTransferFile.State == FlashTransferState.WaitingForPageIndex)
            {
                // Integer division; a single-page file (MaxPage 0) divides by 1 instead of zero.
                var percentage = 100 * _currentTransferFile.CurrentPage / Math.Max(1, _currentTransferFile.MaxPage);
                foreach (var callback in _flashTransferCallbacks)
                {
                    callback.FlashTransferPercentageChanged(percentage);
                }
            }
        }
        
        /// <summary>
        /// A substring test on the whole buffer, so text around the token does not stop a match.
        /// </summary>
        private bool IsDataReceived(string data)
        {
            bool isDataReceived = _receivedData.Contains(data);
            if (isDataReceived)
            {
                LogLineVerbose("Received: " + data);
            }
            
            return isDataReceived;
        }

        private void Log(string text)
        {
            _logOutputCallbacks.ForEach(x => x.LogText(text, LogType.None));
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
        
        private void LogLineVerbose(string text)
        {
            if (_isVerbose)
            {
                LogLine(text);
            }
        }

        /// <summary>
        /// Echoes the span from the first to the last '#' in one chunk. For "ab##c#d", pos1 is 2,
        /// pos2 is 5 and length is 4, so "##c#" is logged.
        /// </summary>
        private void LogFlashProgress(string data)
        {
            if (data.Contains("#"))
            {
                var pos1 = data.IndexOf("#", StringComparison.Ordinal);
                var pos2 = data.LastIndexOf("#", StringComparison.Ordinal);
                var length = pos2 - pos1 + 1;
                var currentProgress = data.Substring(pos1, length);
                Log(currentProgress);
            }
        }

        /// <summary>
        /// Only reports and logs; the timer and the transfer state are left unchanged.
        /// </summary>
        public void OnSerialConnectionError(string error)
        {
            HandleProgressCallback(FlashTransferProgress.ConnectionError);
            LogLine(error);
        }        
    }
}
