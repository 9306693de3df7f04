/*
 * Receives save-state transfer updates through two channels: a named stage from
 * SaveStateTransferProgress, or a bare integer progress value.
 */
using HyperBoyCli.SaveStateTransfer.Model;

namespace HyperBoyCli.SaveStateTransfer.Callback
{
    public interface ISaveStateTransmitCallback
    {
        void SaveStateTransferProgressChanged(SaveStateTransferProgress progress);
        void SaveStateTransferPercentageChanged(int progress);
    }
}
