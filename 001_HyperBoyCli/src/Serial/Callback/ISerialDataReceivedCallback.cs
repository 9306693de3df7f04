/*
 * Receives incoming serial data already converted to a string rather than raw bytes.
 */
namespace HyperBoyCli.Serial.Callback
{
    public interface ISerialDataReceivedCallback
    {
        void OnSerialDataReceived(string data);
    }
}
