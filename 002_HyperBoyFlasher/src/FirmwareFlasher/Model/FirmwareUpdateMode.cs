/*
 * Firmware update modes, with Idle as the enum's default value of zero.
 */
namespace HyperBoyFlasher.FirmwareFlasher.Model
{
    public enum FirmwareUpdateMode
    {
        Idle,
        Check,
        Update,
        UpdateAnyway,
        UpdateFromFile
    }
}
