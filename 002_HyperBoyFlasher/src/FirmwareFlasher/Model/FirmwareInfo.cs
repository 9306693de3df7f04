namespace HyperBoyFlasher.FirmwareFlasher.Model
{
    /// <summary>
    /// The newest firmware online, as the firmware info file gives it.
    /// </summary>
    public class FirmwareInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}
