/*
 * Writes log text straight to the console and ignores the log type; LogLine adds a newline,
 * LogText does not.
 */
using System;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.Log.Service {
    class LogService : ILogOutputCallback {
        public void LogText(string text, LogType logType = LogType.None) {
            Console.Write(text);
        }

        public void LogLine(string text, LogType logType = LogType.None) {
            Console.WriteLine(text);
        }
    }
}
