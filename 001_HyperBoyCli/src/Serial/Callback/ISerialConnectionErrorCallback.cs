/*
 * Receives serial connection errors as a single string, not as an exception object.
 */
namespace HyperBoyCli.Serial.Callback
{
    public interface ISerialConnectionErrorCallback
    {
        void OnSerialConnectionError(string error);
    }
}
