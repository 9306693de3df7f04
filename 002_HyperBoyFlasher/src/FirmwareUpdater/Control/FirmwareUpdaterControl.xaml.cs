using System.Windows;
using System.Windows.Controls;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.Log.Handler;

namespace HyperBoyFlasher.FirmwareUpdater.Control
{
    /// <summary>
    /// Interaction logic for FirmwareUpdaterControl.xaml
    /// </summary>
    public partial class FirmwareUpdaterControl : UserControl
    {
        #region PRIVATE FIELDS

        private ILogOutputCallback _logOutputCallback;
        private ILogWindowHandler _logWindowHandler;
        private IActionCancelCallback _actionCancelCallback;

        #endregion

        #region CONSTRUCTORS

        public FirmwareUpdaterControl()
        {
            InitializeComponent();
        }

        #endregion

        #region EVENT LISTENERS

        public void SetLogOutputCallback(ILogOutputCallback logOutputCallback)
        {
            _logOutputCallback = logOutputCallback;
        }

        public void SetLogWindowHandler(ILogWindowHandler logWindowHandler)
        {
            _logWindowHandler = logWindowHandler;
        }

        public void RegisterCancelCallback(IActionCancelCallback actionCancelCallback)
        {
            _actionCancelCallback = actionCancelCallback;
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            _actionCancelCallback?.OnActionCancel();
        }

        #endregion
    }
}
