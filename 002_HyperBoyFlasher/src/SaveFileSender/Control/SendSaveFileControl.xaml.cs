/*
 * Provides the screen for sending a save file: it shows the chosen file name, starts the send on a
 * button click, and turns progress reports from the send service into status text, a spinner, a
 * percentage and button states. The control registers itself as the service's progress callback in
 * its constructor; reports may arrive from worker threads and are passed to the UI dispatcher. The
 * file path comes from SetSaveFile, and a cancel is forwarded to the registered
 * IActionCancelCallback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.SaveFileSender.Service;

namespace HyperBoyFlasher.SaveFileSender.Control
{
    public partial class SendSaveFileControl: IFlashTransferCallback
    {
        /// <summary>
        /// Set by RegisterCancelCallback; while it is null, the cancel button does nothing.
        /// </summary>
        private IActionCancelCallback _actionCancelCallback;
        
        /// <summary>
        /// Created once per control and kept for its lifetime, so registered log and progress
        /// callbacks stay in place across sends.
        /// </summary>
        private readonly SendSaveStateService _sendSaveStateService;

        public SendSaveFileControl()
        {
            _sendSaveStateService = new SendSaveStateService();
            
            // Registration uses no UI elements, so it can run before InitializeComponent; progress
            // only arrives after a send has been started by the button.
            RegisterFlashTransferCallback();
            InitializeComponent();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _sendSaveStateService.RegisterLogCallback(logOutputCallback);
        }

        private void RegisterFlashTransferCallback()
        {
            _sendSaveStateService.RegisterFlashTransferCallback(this);
        }

        /// <summary>
        /// Set by SetSaveFile; may be null, in which case the service reports FileNotFound
        /// once a card is found.
        /// </summary>
        private string _currentPath;
        private void ButtonSendSaveFile_OnClick(object sender, RoutedEventArgs e)
        {
            // Reporting Connecting queues the spinner start and the disabling of both buttons; the
            // service then reports Searching before its first await, so the two updates are
            // applied in that order.
            FlashTransferPercentageChanged(0);
            FlashTransferProgressChanged(FlashTransferProgress.Connecting);
            _sendSaveStateService.SendSaveFile(_currentPath);
        }

        public void RegisterCancelCallback(IActionCancelCallback actionCancelCallback)
        {
            _actionCancelCallback = actionCancelCallback;
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            _actionCancelCallback?.OnActionCancel();
        }

        public void FlashTransferProgressChanged(FlashTransferProgress state)
        {
            // BeginInvoke posts the update to the UI thread without waiting, because reports can
            // also come from the service's thread-pool work; posted updates run in the order they
            // were posted.
            Application.Current.Dispatcher.BeginInvoke((Action) (() => 
            {
                TextBlockFlashStatus.Text = GetStatusText(state);
                UpdateSpinnerControl(state);
                UpdateFlashButton(state);
                UpdatePercentage(state);
            }));
        }

        private void UpdateSpinnerControl(FlashTransferProgress state)
        {
            // The spinner runs for the four in-progress states and stops for each end state; a
            // value not listed leaves it as it was.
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
                case FlashTransferProgress.InvalidSaveFile:
                    UpdateSpinner.IsEnabled = false;
                    break;
            }
        }
        
        private void UpdateFlashButton(FlashTransferProgress state)
        {
            // Both buttons are locked while a transfer is in progress, so the screen can neither
            // be left nor restarted mid-send; any end state, success or error, unlocks them again.
            switch (state)
            {
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Flashing:
                case FlashTransferProgress.Searching:
                    ButtonSendSaveFile.IsEnabled = false;
                    ButtonCancel.IsEnabled = false;
                    break;
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                case FlashTransferProgress.LegacyFirmware:
                case FlashTransferProgress.InvalidSaveFile:
                    ButtonSendSaveFile.IsEnabled = true;
                    ButtonCancel.IsEnabled = true;
                    break;
            }
        }
        
        /// <summary>
        /// The percentage is shown only during Flashing, when percentage updates are
        /// meaningful.
        /// </summary>
        private void UpdatePercentage(FlashTransferProgress state)
        {
            switch (state)
            {
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Searching:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                case FlashTransferProgress.LegacyFirmware:
                case FlashTransferProgress.InvalidSaveFile:
                    TextBlockTransferPercent.Visibility = Visibility.Hidden;
                    break;
                case FlashTransferProgress.Flashing:
                    TextBlockTransferPercent.Visibility = Visibility.Visible;
                    break;
            }
        }

        private static string GetStatusText(FlashTransferProgress state)
        {
            // Unlisted states fall through to the empty default, which clears the status line.
            var text = "";

            switch (state)
            {
                case FlashTransferProgress.Searching:
                    text = HyperBoyFlasher.Properties.Resources.Text_SearchingForHyperBoy;
                    break;
                case FlashTransferProgress.Erasing:
                    text = HyperBoyFlasher.Properties.Resources.Text_Erasing;
                    break;
                case FlashTransferProgress.Connecting:
                    text = HyperBoyFlasher.Properties.Resources.Text_Connecting;
                    break;
                case FlashTransferProgress.Flashing:
                    text = HyperBoyFlasher.Properties.Resources.Text_Sending;
                    break;
                case FlashTransferProgress.Done:
                    text = HyperBoyFlasher.Properties.Resources.Text_Done;
                    break;
                case FlashTransferProgress.ConnectionError:
                    text = HyperBoyFlasher.Properties.Resources.Text_ConnectionError;
                    break;
                case FlashTransferProgress.NoHyperBoyFound:
                    text = HyperBoyFlasher.Properties.Resources.Text_NoHyperBoyFound;
                    break;
                case FlashTransferProgress.FileNotFound:
                    text = HyperBoyFlasher.Properties.Resources.Text_FileNotFound;
                    break;
                case FlashTransferProgress.LegacyFirmware:
                    text = HyperBoyFlasher.Properties.Resources.Text_LegacyFirmware;
                    break;
                case FlashTransferProgress.InvalidSaveFile:
                    text = HyperBoyFlasher.Properties.Resources.Text_InvalidSaveFile;
                    break;
            }

            return text;
        }

        public void FlashTransferPercentageChanged(int progress)
        {
            // The text is updated even while hidden, so the 0 set on click is already in place
            // when Flashing shows it; for example, 42 is shown as "42 %".
            Application.Current.Dispatcher.BeginInvoke((Action) (() => 
            {
                TextBlockTransferPercent.Text = progress + " %";
            }));
        }

        public void SetSaveFile(string path)
        {
            // Clears any status left over from an earlier send; with a null path, Path.GetFileName
            // returns null, which empties the file name display.
            TextBlockFlashStatus.Text = "";
            _currentPath = path;
            TextBlockFileName.Text = Path.GetFileName(path);
        }
    }
}
