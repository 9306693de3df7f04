/*
 * Callback that receives the new FirmwareUpdateState whenever the update state changes.
 */
using HyperBoyFlasher.FirmwareFlasher.Model;

namespace HyperBoyFlasher.FirmwareUpdater.Callback
{
    public interface IFlashStateChangedCallback
    {
        void OnFlashSateChanged(FirmwareUpdateState updateState);
    }
}
