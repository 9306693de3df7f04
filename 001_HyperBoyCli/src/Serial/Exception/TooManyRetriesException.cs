/*
 * Signals that a serial exchange still lacked the expected reply after its allowed attempts.
 */
namespace HyperBoyCli.Serial.Exception
{
    public class TooManyRetriesException : System.Exception
    {
        public TooManyRetriesException()
        {
        }
    }
}
