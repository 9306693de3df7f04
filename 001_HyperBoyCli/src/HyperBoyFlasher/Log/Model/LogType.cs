/*
 * Four log entry categories; None is member zero, so it is the default value.
 */
namespace HyperBoyFlasher.Log.Model
{
    public enum LogType
    {
        None,
        Success,
        Error,
        Warning
    }
}
