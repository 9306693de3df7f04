/*
 * Firmware download results: an info file arrives parsed as a FirmwareInfo, a firmware file as its
 * path, and each failure has its own method.
 */
using HyperBoyFlasher.FirmwareFlasher.Model;

namespace HyperBoyFlasher.FirmwareUpdater.Callback
{
    /// <summary>
    /// It has no access modifier, so it is internal to this assembly.
    /// </summary>
    interface IFirmwareDownloadCallback
    {
        void OnDownloadFirmwareFileCompleted(string filePath);
        
        void OnDownloadFirmwareInfoFileCompleted(FirmwareInfo firmwareInfo);
        
        void OnDownloadFirmwareFileFailed();
        
        void OnDownloadFirmwareInfoFileFailed();
    }
}
