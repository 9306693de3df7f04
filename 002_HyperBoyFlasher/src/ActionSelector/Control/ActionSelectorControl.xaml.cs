/*
 * Main menu control that turns each button click into a request to show the matching screen. A
 * host registers one IActionSelectedCallback, and each click handler forwards to exactly one of
 * its methods. Clicks that happen before registration do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using HyperBoyFlasher.ActionSelector.Callback;

namespace HyperBoyFlasher.ActionSelector.Control
{
    /// <summary>
    /// Interaction logic for ActionSelectorControl.xaml
    /// </summary>
    public partial class ActionSelectorControl : UserControl
    {
        #region PRIVATE FIELDS

        /// <summary>
        /// Stays null until RegisterActionSelectorCallback runs. A later registration replaces the
        /// earlier one, so only one host receives clicks.
        /// </summary>
        private IActionSelectedCallback _actionSelectedCallback;

        #endregion

        #region CONSTRUCTORS

        public ActionSelectorControl()
        {
            InitializeComponent();
        }

        #endregion

        #region EVENT LISTENERS

        public void RegisterActionSelectorCallback(
            IActionSelectedCallback actionSelectedCallback)
        {
            _actionSelectedCallback = actionSelectedCallback;
        }

        private void ButtonFlashRom_OnClick(object sender, RoutedEventArgs e)
        {
            // The null-conditional call turns a click before registration into a no-op rather than
            // a NullReferenceException. The other handlers follow the same pattern.
            _actionSelectedCallback?.ShowRomSelectorScreen();
        }

        private void ButtonUpdateFirmware_OnClick(object sender, RoutedEventArgs e)
        {
            _actionSelectedCallback?.ShowUpdateFirmwareScreen();
        }

        private void ButtonSendSaveFile_OnClick(object sender, RoutedEventArgs e)
        {
            _actionSelectedCallback?.ShowSendSaveFileScreen();
        }

        private void ButtonLoadSaveFile_OnClick(object sender, RoutedEventArgs e)
        {
            _actionSelectedCallback?.ShowLoadSaveFileScreen();
        }

        private void ButtonUpdateApplication_OnClick(object sender, RoutedEventArgs e)
        {
            _actionSelectedCallback?.ShowUpdateApplicationScreen();
        }

        #endregion
    }
}
