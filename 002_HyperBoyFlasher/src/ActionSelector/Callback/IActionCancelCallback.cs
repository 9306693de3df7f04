/*
 * Callback a screen uses to report that the user cancelled its action.
 */
namespace HyperBoyFlasher.ActionSelector.Callback
{
	public interface IActionCancelCallback
	{
		void OnActionCancel();
	}
}
