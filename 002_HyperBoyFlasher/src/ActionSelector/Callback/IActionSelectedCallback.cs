/*
 * Callback with one method per screen the action selector can ask its host to show.
 */
namespace HyperBoyFlasher.ActionSelector.Callback
{
	public interface IActionSelectedCallback
	{
		void ShowRomSelectorScreen();

		void ShowUpdateFirmwareScreen();

		void ShowUpdateApplicationScreen();

		void ShowSendSaveFileScreen();

		void ShowLoadSaveFileScreen();
	}
}
