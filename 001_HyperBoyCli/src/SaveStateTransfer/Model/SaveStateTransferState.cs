/*
 * Four transfer states; WaitingForClear is member zero, so an unset state reads as it.
 */
namespace HyperBoyCli.SaveStateTransfer.Model
{
    public enum SaveStateTransferState
    {
        WaitingForClear, WaitingForPageIndex, WaitingForPage, TransferComplete
    }
}
