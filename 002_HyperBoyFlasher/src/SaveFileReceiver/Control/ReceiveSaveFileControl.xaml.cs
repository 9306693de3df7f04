/*
 * Drives the save-file receive screen: a click passes the chosen target path to
 * ReceiveSaveStateService, which finds the card and receives the save into that path. The service
 * reports through the IFlashTransferCallback methods implemented here. Each report is queued onto
 * the UI dispatcher, where one state value sets the status text, the spinner, the receive and
 * cancel buttons and the percentage label. Unlike the flashing screen, this one also treats
 * LegacyFirmware as an end state. SetSaveFile must store a path before a receive, and
 * RegisterCancelCallback supplies the cancel handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.SaveFileReceiver.Service;
using HyperBoyFlasher.Properties;
using System.IO;

namespace HyperBoyFlasher.SaveFileReceiver.Control
{
    /// <summary>
    /// Interaktionslogik für ReceiveSaveFileControl.xaml
    /// </summary>
    public partial class ReceiveSaveFileControl : IFlashTransferCallback
    {
        private IActionCancelCallback _actionCancelCallback;

        private readonly ReceiveSaveStateService _receiveSaveStateService;
        /// <summary>
        /// Set by SetSaveFile and passed to the service without any check.
        /// </summary>
        private string _currentPath;

        public ReceiveSaveFileControl()
        {
            _receiveSaveStateService = new ReceiveSaveStateService();

            // Runs before InitializeComponent; the callbacks reach named controls only inside work
            // queued on the dispatcher.
            RegisterFlashTransferCallback();
            InitializeComponent();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _receiveSaveStateService.RegisterLogCallback(logOutputCallback);
        }

        private void RegisterFlashTransferCallback()
        {
            _receiveSaveStateService.RegisterFlashTransferCallback(this);
        }

        private void ButtonReceiveSaveFile_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows 0 % and Connecting before the service starts. The service's immediate
            // Searching report is queued after these at the same priority, so Searching replaces
            // Connecting.
            FlashTransferPercentageChanged(0);
            FlashTransferProgressChanged(FlashTransferProgress.Connecting);
            // ReceiveSaveFile is async void, so the handler returns at its first await without
            // waiting for the transfer.
            _receiveSaveStateService.ReceiveSaveFile(_currentPath);
        }

        public void RegisterCancelCallback(IActionCancelCallback actionCancelCallback)
        {
            _actionCancelCallback = actionCancelCallback;
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing when no handler has been registered.
            _actionCancelCallback?.OnActionCancel();
        }

        public void FlashTransferProgressChanged(FlashTransferProgress state)
        {
            // BeginInvoke lets reports from the service's Task.Run worker update the controls on
            // the UI thread. Grouping all four updates in one action makes them reflect the same
            // state.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                TextBlockFlashStatus.Text = GetStatusText(state);

                UpdateSpinnerControl(state);
                UpdateFlashButton(state);

                UpdatePercentage(state);
            }));
        }

        /// <summary>
        /// LegacyFirmware counts as an end state here, so it stops the spinner just like Done or an
        /// error.
        /// </summary>
        private void UpdateSpinnerControl(FlashTransferProgress state)
        {
            switch (state)
            {
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Flashing:
                case FlashTransferProgress.Searching:
                    UpdateSpinner.IsEnabled = true;
                    break;
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                case FlashTransferProgress.LegacyFirmware:
                    UpdateSpinner.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Disabling both buttons while a state is in progress blocks a second receive or a cancel
        /// mid-transfer. Every end state, LegacyFirmware included, enables them again.
        /// </summary>
        private void UpdateFlashButton(FlashTransferProgress state)
        {
            switch (state)
            {
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Flashing:
                case FlashTransferProgress.Searching:
                    ButtonReceiveSaveFile.IsEnabled = false;
                    ButtonCancel.IsEnabled = false;
                    break;
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                case FlashTransferProgress.LegacyFirmware:
                    ButtonReceiveSaveFile.IsEnabled = true;
                    ButtonCancel.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Flashing is this control's receive phase and the only state that shows the percentage.
        /// All eight other listed states hide it.
        /// </summary>
        private void UpdatePercentage(FlashTransferProgress state)
        {
            switch (state)
            {
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                case FlashTransferProgress.Searching:
                case FlashTransferProgress.LegacyFirmware:
                    TextBlockTransferPercent.Visibility = Visibility.Hidden;
                    break;
                case FlashTransferProgress.Flashing:
                    TextBlockTransferPercent.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// A state with no case gives an empty status text. Flashing shows the receiving
        /// text here because this control only receives.
        /// </summary>
        private static string GetStatusText(FlashTransferProgress state)
        {
            var statusText = "";

            switch (state)
            {
                case FlashTransferProgress.Searching:
                    statusText = Properties.Resources.Text_SearchingForHyperBoy;
                    break;
                case FlashTransferProgress.Erasing:
                    statusText = Properties.Resources.Text_Erasing;
                    break;
                case FlashTransferProgress.Connecting:
                    statusText = Properties.Resources.Text_Connecting;
                    break;
                case FlashTransferProgress.Flashing:
                    statusText = Properties.Resources.Text_Receiving;
                    break;
                case FlashTransferProgress.Done:
                    statusText = Properties.Resources.Text_Done;
                    break;
                case FlashTransferProgress.ConnectionError:
                    statusText = Properties.Resources.Text_ConnectionError;
                    break;
                case FlashTransferProgress.NoHyperBoyFound:
                    statusText = Properties.Resources.Text_NoHyperBoyFound;
                    break;
                case FlashTransferProgress.FileNotFound:
                    statusText = Properties.Resources.Text_FileNotFound;
                    break;
                case FlashTransferProgress.LegacyFirmware:
                    statusText = Properties.Resources.Text_LegacyFirmware;
                    break;
            }

            return statusText;
        }

        /// <summary>
        /// Sets only the text: 57 becomes "57 %", which is visible only if the last state was
        /// Flashing.
        /// </summary>
        public void FlashTransferPercentageChanged(int progress)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => { TextBlockTransferPercent.Text = progress + " %"; }));
        }

        /// <summary>
        /// Clears the previous run's status, stores the full path for the next receive and shows
        /// only its file name.
        /// </summary>
        public void SetSaveFile(string path)
        {
            TextBlockFlashStatus.Text = "";

            _currentPath = path;
            TextBlockFileName.Text = Path.GetFileName(path);
        }
    }
}
