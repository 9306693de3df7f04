/*
 * States a firmware update reports, from searching for the device through download and flashing.
 * Idle is the default.
 */
namespace HyperBoyFlasher.FirmwareFlasher.Model
{
	public enum FirmwareUpdateState
	{
		Idle,
		SearchingForHyperBoy,
		NoHyperBoyFound,
		FoundHyperBoy,
		AlreadyUpToDate,
		NoVersionFoundOnline,
		NewerVersionFoundOnline,
		DownloadingFirmware,
		DownloadFailed,
		InitializingFlash,
		Flashing,
		VerifyingFlash,
		FlashSuccessful,
		FlashFailed
	}
}
