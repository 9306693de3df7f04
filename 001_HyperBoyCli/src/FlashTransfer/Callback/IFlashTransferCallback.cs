/*
 * Receives a flash transfer's current stage and its percentage as it advances.
 */
using HyperBoyCli.FlashTransfer.Model;

namespace HyperBoyCli.FlashTransfer.Callback
{
    public interface IFlashTransferCallback
    {
        void FlashTransferProgressChanged(FlashTransferProgress state);
        void FlashTransferPercentageChanged(int progress);
    }
}
