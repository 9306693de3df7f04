/*
 * Wraps one System.IO.Ports.SerialPort, set to 8 data bits, no parity and one stop bit, and passes
 * received text and connection errors to registered callbacks. Connect also hooks the port's data,
 * pin and error events; ConnectWithoutEvents does not. The exchange methods write a command and
 * poll the port until a marker, a byte count or a timeout is reached, retrying within
 * MaxRetryCount. SendText, Retry and SendBytes share LastCommand and _retryCounter, which Clear
 * resets, and Disconnect unhooks the events and closes the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;

namespace HyperBoyCli.Serial.Service
{
    public class SerialConnectionService
    {
        /// <summary>
        /// Used in three ways: SendTextSync writes at most 2 times, the Await methods loop with
        /// &lt;= and so try up to 3 times, and Retry allows 2 resends.
        /// </summary>
        private const int MaxRetryCount = 2;

        private SerialPort _serialPort;

        private readonly IList<ISerialDataReceivedCallback> _dataReceivedCallbacks;
        private readonly IList<ISerialConnectionErrorCallback> _errorCallbacks;

        /// <summary>
        /// Counts resends made by Retry; Clear resets it, and so does each SendBytes on an open
        /// port.
        /// </summary>
        private int _retryCounter;

        /// <summary>
        /// Holds the last non-blank text passed to SendText, which Retry writes again.
        /// </summary>
        public string LastCommand { get; private set; }

        public SerialConnectionService()
        {
            _dataReceivedCallbacks = new List<ISerialDataReceivedCallback>();
            _errorCallbacks = new List<ISerialConnectionErrorCallback>();
        }

        public void Clear()
        {
            _retryCounter = 0;
            LastCommand = null;
        }

        public void RegisterDataReceivedCallback(ISerialDataReceivedCallback serialDataReceivedCallback)
        {
            _dataReceivedCallbacks.Add(serialDataReceivedCallback);
        }

        public void RegisterSerialConnectionErrorCallback(ISerialConnectionErrorCallback serialConnectionErrorCallback)
        {
            _errorCallbacks.Add(serialConnectionErrorCallback);
        }

        /// <summary>
        /// Does nothing if a port is already open, so a second call with another port name keeps
        /// the first port.
        /// </summary>
        public void Connect(string comPort, int baudRate, bool exitWhenDone)
        {
            if (!IsConnected())
            {
                try
                {
                    _serialPort = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One);
                    _serialPort.DataReceived += Port_DataReceived;
                    _serialPort.PinChanged += Port_PinChanged;
                    _serialPort.ErrorReceived += Port_ErrorReceived;
                    _serialPort.Open();
                }
                catch (System.Exception)
                {
                    // Any failure while creating or opening the port is reported to error
                    // callbacks and, with exitWhenDone, ends the process with code 1; otherwise
                    // IsConnected stays false.
                    ExitWithConnectionIssue(comPort, exitWhenDone);
                }
            }
        }

        public void ConnectWithoutEvents(string comPort, int baudRate, bool exitWhenDone)
        {
            if (!IsConnected())
            {
                try
                {
                    _serialPort = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One);
                    // No event handlers are attached here, so only the exchange methods' own
                    // HandleDataReceived calls reach the data callbacks. Disconnect's removals are
                    // then no-ops.
                    _serialPort.Open();
                }
                catch (System.Exception)
                {
                    ExitWithConnectionIssue(comPort, exitWhenDone);
                }
            }
        }
        /// <summary>
        /// Appends the type, message, source and stack trace, then recurses into InnerException
        /// until it is null, so nested exceptions appear outermost first.
        /// </summary>
        private string GetExceptionMessage(System.Exception exception, string message = "")
        {
            var exceptionMessage = message;

            if (exception != null)
            {
                exceptionMessage += $"\n--- {exception.GetType()} --- \n Message: {exception.Message}\n Source: {exception.Source}\n Stacktrace: {exception.StackTrace}";
                exceptionMessage += GetExceptionMessage(exception.InnerException);
            }

            return exceptionMessage;
        }

        public void ExitWithConnectionIssue(string comPort, bool exitWhenDone)
        {
            var errorMessage = $"\n> Error: Could not connect to HyperBoy on port {comPort} ";

            // Adds the distinct port names the system currently reports, to help the user pick the
            // right one.
            var comPortNames = GetComPortNames();
            if (!string.IsNullOrWhiteSpace(comPortNames))
            {
                errorMessage += $" (Known ports are: {comPortNames})";
            }

            HandleErrorOccured(errorMessage);
            ExitIfNeeded(exitWhenDone);
        }

        private static void ExitIfNeeded(bool exitWhenDone)
        {
            if (exitWhenDone)
            {
                Environment.Exit(1);
            }
        }

        public void Disconnect()
        {
            if (IsConnected())
            {
                _serialPort.DataReceived -= Port_DataReceived;
                _serialPort.PinChanged -= Port_PinChanged;
                _serialPort.ErrorReceived -= Port_ErrorReceived;

                _serialPort.Close();
            }
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            var data = $"Error Received: {e.EventType}";
            HandleDataReceived(data);
        }

        private void Port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            var data = $"Pin Changed: {e.EventType}";
            HandleDataReceived(data);
        }

        /// <summary>
        /// SerialPort raises this event on its own thread, so callbacks run off the caller's
        /// thread. A failed read is swallowed and that chunk is not reported.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var data = _serialPort.ReadExisting();
                HandleDataReceived(data);
            }
            catch (System.Exception)
            {
                //Ignored
            }
        }

        private void HandleDataReceived(string data)
        {
            foreach (var callback in _dataReceivedCallbacks)
            {
                callback.OnSerialDataReceived(data);
            }
        }

        private void HandleErrorOccured(string error)
        {
            foreach (var callback in _errorCallbacks)
            {
                callback.OnSerialConnectionError(error);
            }
        }

        public bool IsConnected()
        {
            // False before the first successful port creation; afterwards it reflects whether that
            // port is open.
            return _serialPort != null && _serialPort.IsOpen;
        }

        internal void SendText(string command)
        {
            if (IsConnected())
            {
                // Blank commands are neither sent nor stored, so LastCommand keeps its previous
                // value.
                if (!string.IsNullOrWhiteSpace(command))
                {
                    LastCommand = command;
                    _serialPort.Write(command);
                }
            }
        }

        /// <summary>
        /// Returns null when anything throws, including a call made before any port exists.
        /// </summary>
        internal string SendTextSync(string message, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = "";
            var trial = 0;
            try
            {
                // Re-sends only when nothing at all came back; a partial reply ends the retries.
                // At most MaxRetryCount (2) writes, each given the whole timeout.
                while (result == "" && trial < MaxRetryCount)
                {
                    stopwatch.Restart();
                    // WriteLine appends the port's NewLine, unlike the other send methods, which
                    // use Write.
                    _serialPort.WriteLine(message);
                    // For example, a silent device with a timeout of 1000 returns "" after about
                    // 2000 ms.
                    while (ContainNoResponse(result) && stopwatch.ElapsedMilliseconds < timeout)
                    {
                        var resultChunk = _serialPort.ReadExisting();
                        result += resultChunk;
                    }

                    trial++;
                }

                return result;
            }
            catch (System.Exception)
            {
                return null;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        internal string SendTextAwaitCommand(string message, string expectedCommand, int timeout)
        {
            var resultText = "";

            // Each attempt starts from an empty string, so text from a failed attempt is not
            // carried into the next. With a timeout of 2000 the worst case is about 6000 ms before
            // the throw.
            for (var i = 0; !resultText.Contains(expectedCommand) && i <= MaxRetryCount; i++)
            {
                resultText = TrySendTextAwaitCommand(message, expectedCommand, timeout);

                //Send callback for informational purpose (resultText was already returned)
                HandleDataReceived(resultText);
            }

            if (!resultText.Contains(expectedCommand))
            {
                throw new TooManyRetriesException();
            }

            return resultText;
        }

        private string TrySendTextAwaitCommand(string text, string expectedCommand, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();

            var resultText = "";

            try
            {
                // Exceptions from Write or the reads are not caught here; they reach
                // SendTextAwaitCommand's caller after the stopwatch stops.
                _serialPort.Write(text);

                // Stops as soon as the gathered text contains the marker; any text after it in the
                // same chunk stays in the result.
                while (!resultText.Contains(expectedCommand) && stopwatch.ElapsedMilliseconds < timeout)
                {
                    while (_serialPort.BytesToRead > 0)
                    {
                        resultText += _serialPort.ReadExisting();
                    }
                }
            }
            finally
            {
                stopwatch.Stop();
            }

            return resultText;
        }

        internal bool SendBytesAwaitCommand(byte[] bytes, string expectedCommand, string abortCommand, int timeout)
        {
            var resultText = TrySendBytesAwaitCommand(bytes, expectedCommand, abortCommand, timeout);

            //Send callback for informational purpose (resultText was already returned)
            HandleDataReceived(resultText);
            
            // A single attempt with no retry. The abort marker only ends the wait early, and the
            // result is false unless the expected marker also arrived.
            return resultText.Contains(expectedCommand);
        }

        private string TrySendBytesAwaitCommand(byte[] bytes, string expectedCommand, string abortCommand, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();

            var resultText = "";

            try
            {
                _serialPort.Write(bytes, 0, bytes.Length);

                while (!resultText.Contains(expectedCommand) && !resultText.Contains(abortCommand) && stopwatch.ElapsedMilliseconds < timeout)
                {
                    while (_serialPort.BytesToRead > 0)
                    {
                        resultText += _serialPort.ReadExisting();
                    }
                }
            }
            finally
            {
                stopwatch.Stop();
            }

            return resultText;
        }

        internal byte[] SendTextAwaitBinary(string text, int expectedSize, int timeout)
        {
            byte[] resultList = new byte[0];

            // Each attempt discards the previous bytes, and the loop ends only on an exact length
            // match.
            for (var i = 0; resultList.Length != expectedSize && i <= MaxRetryCount; i++)
            {
                resultList = TrySendTextAwaitBinary(text, expectedSize, timeout);
            }

            if (resultList.Length != expectedSize)
            {
                throw new TooManyRetriesException();
            }

            return resultList;
        }

        private byte[] TrySendTextAwaitBinary(string text, int expectedSize, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();

            var resultList = new List<byte>();

            try
            {
                _serialPort.Write(text);

                while (resultList.Count != expectedSize && stopwatch.ElapsedMilliseconds < timeout)
                {
                    // Drains every available byte, so a reply longer than expectedSize keeps
                    // growing, never matches, and waits out the timeout.
                    while (_serialPort.BytesToRead > 0)
                    {
                        resultList.Add((byte)_serialPort.ReadByte());
                    }
                }
            }
            finally
            {
                stopwatch.Stop();
            }

            return resultList.ToArray();
        }

        private bool ContainNoResponse(string result)
        {
            // True while either marker is missing: "<!IHB1.2" keeps the read going, while
            // "<!IHB1.2!>" stops it.
            return !result.Contains("<!") || !result.Contains("!>");
        }

        internal void Retry()
        {
            // Checked before incrementing: with MaxRetryCount 2, the first two calls raise the
            // count to 2 and the third throws TooManyRetriesException.
            AssertCanRetry();

            if (IsConnected())
            {
                if (!string.IsNullOrWhiteSpace(LastCommand))
                {
                    _serialPort.Write(LastCommand);
                }
            }

            // Counts even when nothing was written because the port is closed or LastCommand is
            // blank.
            _retryCounter++;
        }

        private void AssertCanRetry()
        {
            if (_retryCounter >= MaxRetryCount)
            {
                throw new TooManyRetriesException();
            }
        }

        internal void SendBytes(byte[] bytes)
        {
            if (IsConnected())
            {
                _serialPort.Write(bytes, 0, bytes.Length);
                // A byte write on an open port restores the full retry budget for the next Retry
                // sequence.
                _retryCounter = 0;
            }
        }

        public string GetComPortNames()
        {
            // Distinct removes repeated names. An empty list yields "", and
            // ExitWithConnectionIssue then leaves out the port hint.
            var comPortsDistinct = SerialPort.GetPortNames().Distinct().ToArray();
            return string.Join(", ", comPortsDistinct);
        }
    }
}
