/*
 * Flash protocol steps; the current step decides which command is sent next.
 */
namespace HyperBoyCli.FlashTransfer.Model
{
    public enum FlashTransferState
    {
        WaitingForClear,
        WaitingForPageIndex,
        WaitingForPage,
        WaitingCompletion,
        FlashComplete,
        WaitingForSize
    }
}
