/*
 * Drives the ROM-flashing screen: a click hands the chosen ROM path to RomFlasherService, which
 * reports back through the IFlashTransferCallback methods implemented here. Each report is queued
 * onto the UI dispatcher, where one state value sets the status text, the spinner, the flash and
 * cancel buttons and the percentage label together. SetRomFile must store a path before a flash,
 * and RegisterCancelCallback supplies the cancel handler. The log callback passes straight through
 * to the service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.RomFlasher.Service;
using HyperBoyFlasher.Common.Controls;
using HyperBoyFlasher.Properties;
using System.IO;


namespace HyperBoyFlasher.RomFlasher.Control
{
    /// <summary>
    /// Interaktionslogik für RomFlasherControl.xaml
    /// </summary>
    public partial class RomFlasherControl : IFlashTransferCallback
    {
        private readonly RomFlasherService _romFlasherService;

        /// <summary>
        /// Set only by SetRomFile. While it is null, a flash still searches for the device, and if
        /// one is found it ends in FileNotFound because File.Exists(null) is false.
        /// </summary>
        private string _currentRomPath;
        private IActionCancelCallback _actionCancelCallback;

        public RomFlasherControl()
        {
            _romFlasherService = new RomFlasherService();

            // Runs before InitializeComponent; the callbacks touch named controls only inside work
            // queued on the dispatcher.
            RegisterFlashTransferCallback();
            InitializeComponent();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        { 
            _romFlasherService.RegisterLogCallback(logOutputCallback);   
        }

        private void RegisterFlashTransferCallback()
        {
            _romFlasherService.RegisterFlashTransferCallback(this);
        }

        private void ButtonFlashRom_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows 0 % and Connecting before the service starts. The service's immediate
            // Searching report is queued after these at the same priority, so Searching replaces
            // Connecting.
            FlashTransferPercentageChanged(0);
            FlashTransferProgressChanged(FlashTransferProgress.Connecting);

            // FlashRom is async void, so this returns at its first await instead of waiting for
            // the flash to finish.
            _romFlasherService.FlashRom(_currentRomPath);
        }

        public void FlashTransferProgressChanged(FlashTransferProgress state)
        {
            // BeginInvoke lets reports from the service's Task.Run worker change controls on the
            // UI thread. Putting all four updates in one queued action keeps them on the same
            // state.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                TextBlockFlashStatus.Text = GetStatusText(state);

                UpdateSpinnerControl(state);
                UpdateFlashButton(state);
                UpdatePercentage(state);
            }));
        }

        /// <summary>
        /// A state with no case, such as LegacyFirmware, leaves the status line empty.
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
                    statusText = Properties.Resources.Text_Flashing;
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
            }

            return statusText;
        }

        public void FlashTransferPercentageChanged(int progress)
        {
            // Sets only the text, so 42 shows as "42 %" but stays hidden unless the last state was
            // Flashing.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { TextBlockFlashPercent.Text = progress + " %"; }));
        }

        /// <summary>
        /// The spinner runs for the four in-progress states and stops for the four end states; any
        /// other state leaves it unchanged.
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
                    UpdateSpinner.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Both buttons stay disabled while work is in progress, so no second flash or cancel can
        /// start mid-transfer. Each end state enables them again, and unlisted states leave them as
        /// they are.
        /// </summary>
        private void UpdateFlashButton(FlashTransferProgress state)
        {
            switch (state)
            {
                case FlashTransferProgress.Connecting:
                case FlashTransferProgress.Erasing:
                case FlashTransferProgress.Flashing:
                case FlashTransferProgress.Searching:
                    ButtonFlashRom.IsEnabled = false;
                    ButtonCancel.IsEnabled = false;
                    break;
                case FlashTransferProgress.Done:
                case FlashTransferProgress.ConnectionError:
                case FlashTransferProgress.NoHyperBoyFound:
                case FlashTransferProgress.FileNotFound:
                    ButtonFlashRom.IsEnabled = true;
                    ButtonCancel.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// The percentage is visible only during Flashing. Unlisted states keep its current
        /// visibility.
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
                    TextBlockFlashPercent.Visibility = Visibility.Hidden;
                    break;
                case FlashTransferProgress.Flashing:
                    TextBlockFlashPercent.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Stores the full path but shows only the file name, and clears the status left by an
        /// earlier run. Whether the file exists is checked only after the device search.
        /// </summary>
        public void SetRomFile(string path)
        {
            _currentRomPath = path;

            TextBlockFileName.Text = Path.GetFileName(path);
            TextBlockFlashStatus.Text = "";
        }

        /// <summary>
        /// A later call replaces the earlier handler.
        /// </summary>
        public void RegisterCancelCallback(IActionCancelCallback actionCancelCallback)
        {
            _actionCancelCallback = actionCancelCallback;
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // With no handler registered the click does nothing.
            _actionCancelCallback?.OnActionCancel();
        }
    }
}
