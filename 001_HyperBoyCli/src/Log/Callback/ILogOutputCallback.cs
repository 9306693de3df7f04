/*
 * Log sink: LogText writes partial lines, LogLine completes them, each with a type.
 */
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.Log.Callback
{
    public interface ILogOutputCallback
    {
        void LogText(string text, LogType logType = LogType.None);
        void LogLine(string text, LogType logType = LogType.None);
    }
}
