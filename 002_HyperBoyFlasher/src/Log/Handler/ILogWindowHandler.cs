/*
 * Handler that clears the log and shows or hides the log window.
 */
namespace HyperBoyFlasher.Log.Handler
{
    public interface ILogWindowHandler
    {
        void ClearLog();
        
        void ShowLog();
        
        void HideLog();
    }
}
