/*
 * Lists transfer stages alongside failure outcomes; Connecting is member zero and the default.
 */
namespace HyperBoyCli.SaveStateTransfer.Model
{
    public enum SaveStateTransferProgress
    {
        Connecting, Erasing, Writing, Done, ConnectionError, NoHyperBoyFound, FileNotFound, Searching
    }
}
