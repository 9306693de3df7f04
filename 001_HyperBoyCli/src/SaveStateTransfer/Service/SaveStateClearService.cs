/*
 * Clears the HyperBoy save file over a serial link. ClearSaveState stores the port and flags,
 * resets the SerialConnectionService, and opens the port at 115200 baud without port events. It
 * then sends one command whose reply must contain "<!SRC!>" within 2000 ms per attempt. Progress
 * and errors go to the registered ILogOutputCallback list, and the connection service's error and
 * data callbacks are routed back into that same log, data only in verbose mode. Callbacks must be
 * registered before ClearSaveState, since messages reach only the callbacks present at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.SaveStateTransfer.Service
{
    internal class SaveStateClearService : ISerialConnectionErrorCallback, ISerialDataReceivedCallback
    {
        private const int BaudRateSlow = 115200;

        private readonly SerialConnectionService _serialConnectionService;
        private readonly List<ILogOutputCallback> _logOutputCallbacks;

        private string _comPort;
        private bool _exitWhenDone;
        private bool _isVerbose;
        private Stopwatch _stopwatch;

        /// <summary>
        /// Registers itself with the connection service during construction, so errors and reply
        /// text from every later call on that service reach this instance's log.
        /// </summary>
        public SaveStateClearService(SerialConnectionService serialConnectionService)
        {
            _logOutputCallbacks = new List<ILogOutputCallback>();

            _serialConnectionService = serialConnectionService;

            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
            _serialConnectionService.RegisterDataReceivedCallback(this);
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        /// <summary>
        /// The fields are set first because Connect and ExitIfNeeded read them, and Clear resets
        /// the connection service's retry counter and last command before anything is sent.
        /// </summary>
        public void ClearSaveState(string comPort, bool isVerbose, bool exitWhenDone)
        {
            _comPort = comPort;
            _exitWhenDone = exitWhenDone;
            _isVerbose = isVerbose;

            PrintCurrentVersion();
            Clear();
            StartClear();
        }

        private void PrintCurrentVersion()
        {
            // Goes straight to the console rather than through the log callbacks, so it prints
            // even when none are registered.
            Console.WriteLine($"--- HyperBoyCli Version: {this.GetType().Assembly.GetName().Version} ---");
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
        }

        private void StartClear()
        {
            StartStopwatch();

            Connect();
            StartClearIfConnected();

            // Runs on every path. When the connect failed without exitWhenDone, Disconnect finds
            // no open port and nothing exits; with exitWhenDone this ends the process with code 0.
            ExitIfNeeded(0);
        }

        private void Connect()
        {
            Log("> Connecting... ");

            // On failure the connection service reports through OnSerialConnectionError and, with
            // exitWhenDone, exits with code 1; otherwise the port stays closed and the IsConnected
            // checks skip the clear.
            _serialConnectionService.ConnectWithoutEvents(_comPort, BaudRateSlow, _exitWhenDone);

            if (_serialConnectionService.IsConnected())
            {
                // The first command is written only one second after the port has opened.
                Thread.Sleep(1000);
                LogLine("done!");
            }
        }

        private void StartClearIfConnected()
        {
            if (_serialConnectionService.IsConnected())
            {
                TryExecuteClear();
            }
        }

        private void TryExecuteClear()
        {
            try
            {
                ClearSaveState();

                PrintBenchmark();
            }
            catch (TooManyRetriesException)
            {
                LogLine("\n> Error: HyperBoy did not respond");
                ExitIfNeeded();
            }
            catch (FileNotFoundException)
            {
                LogLine("\n> Error: File not found");
                ExitIfNeeded();
            }
        }

        private void PrintBenchmark()
        {
            StopStopwatch();
            LogLine($"> All done! (took {(int)_stopwatch.Elapsed.TotalSeconds} sec)");
        }

        private void ClearSaveState()
        {
            Log($"> Clearing savefile... ");

            // The verbose and normal commands differ, yet both wait for the same reply marker.
            var command = _isVerbose ? "<SRV>" : "<SRC>";

            LogLineVerbose($"\n> Sending command: {command}");
            // Up to three attempts of 2000 ms each; if no reply contains the marker,
            // TooManyRetriesException is caught in TryExecuteClear.
            ExecuteCommand(command, "<!SRC!>", 2000);

            // The twenty '#' marks fill the same width as the 20-mark bar that the receive service
            // draws page by page.
            LogLine("#################### done!");
        }

        private void ExecuteCommand(string command, string expectedResponse, int timeout)
        {
            _serialConnectionService.SendTextAwaitCommand(command, expectedResponse, timeout);
        }

        /// <summary>
        /// With exitWhenDone a failed clear has already exited with code 1 before StartClear's call
        /// with 0.
        /// </summary>
        private void ExitIfNeeded(int exitCode = 1)
        {
            // On success PrintBenchmark has already stopped the stopwatch; stopping a stopped
            // Stopwatch has no effect.
            StopStopwatch();
            _serialConnectionService.Disconnect();

            if (_exitWhenDone)
            {
                Environment.Exit(exitCode);
            }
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

        public void OnSerialConnectionError(string error)
        {
            LogLine(error);
        }

        /// <summary>
        /// Fed by SendTextAwaitCommand, which passes each attempt's reply text here, so raw replies
        /// appear only in verbose mode.
        /// </summary>
        public void OnSerialDataReceived(string data)
        {
            LogVerbose(data);
        }
    }
}
