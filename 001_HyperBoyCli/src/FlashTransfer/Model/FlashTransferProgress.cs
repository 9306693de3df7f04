/*
 * Progress stages and failures that transfer services report to listeners.
 */
namespace HyperBoyCli.FlashTransfer.Model
{
	public enum FlashTransferProgress
	{
		Connecting,
		Erasing,
		Flashing,
		Done,
		ConnectionError,
		NoHyperBoyFound,
		FileNotFound,
		Searching,
		LegacyFirmware,
		InvalidSaveFile
	}
}
