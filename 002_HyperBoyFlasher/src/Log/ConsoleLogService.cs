/*
 * Sends log text to the console and ignores the log type. Each write is queued asynchronously on
 * the application's UI dispatcher, so callers on any thread return at once and output appears in
 * queue order.
 */
using System;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.Log.Model;

namespace HyperBoyFlasher.Log
{
    internal class ConsoleLogService : ILogOutputCallback
    {
        public void LogText(string text, LogType logType = LogType.None)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Console.Write(text);
            }));
        }

        public void LogLine(string text, LogType logType = LogType.None)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Console.WriteLine(text);
            }));
        }
    }
}
