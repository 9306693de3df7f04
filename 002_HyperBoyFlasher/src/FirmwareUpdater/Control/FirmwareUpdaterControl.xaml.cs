using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FlashCardDetector.Identification.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.FirmwareFlasher.Model;
using HyperBoyFlasher.FirmwareFlasher.Service;
using HyperBoyFlasher.FirmwareUpdater.Callback;
using HyperBoyFlasher.FirmwareUpdater.Service;
using HyperBoyFlasher.Log.Handler;
using Microsoft.Win32;

namespace HyperBoyFlasher.FirmwareUpdater.Control
{
    /// <summary>
    /// Interaction logic for FirmwareUpdaterControl.xaml
    /// </summary>
    public partial class FirmwareUpdaterControl : UserControl, IFlashStateChangedCallback, IFirmwareDownloadCallback
    {
        #region PRIVATE FIELDS

        private readonly FirmwareFlasherService _firmwareFlasherService;
        private readonly FirmwareDownloadService _firmwareDownloadService;

        private ILogWindowHandler _logWindowHandler;
        private IActionCancelCallback _actionCancelCallback;

        /// <summary>
        /// The running action; Idle when none runs.
        /// </summary>
        private FirmwareUpdateMode _firmwareUpdateMode;
        /// <summary>
        /// Written by the worker thread in StartAction and read later by the download callbacks.
        /// </summary>
        private FlashCard _flashCard;
        /// <summary>
        /// Null when the reply can't be parsed; IsNewerVersion then counts any parsable online
        /// version as newer.
        /// </summary>
        private string _firmwareVersion;

        #endregion

        #region CONSTRUCTORS

        public FirmwareUpdaterControl()
        {
            _firmwareFlasherService = new FirmwareFlasherService();
            _firmwareFlasherService.RegisterFlashStateChangedCallback(this);
            _firmwareDownloadService = new FirmwareDownloadService();
            _firmwareDownloadService.RegisterFirmwareDownloadCallback(this);

            InitializeComponent();
        }

        #endregion

        #region EVENT LISTENERS

        public void SetLogOutputCallback(ILogOutputCallback logOutputCallback)
        {
            // Only the flasher service logs; the download service reports through callbacks alone.
            _firmwareFlasherService.RegisterLogCallback(logOutputCallback);
        }

        public void SetLogWindowHandler(ILogWindowHandler logWindowHandler)
        {
            _logWindowHandler = logWindowHandler;
        }

        public void RegisterCancelCallback(IActionCancelCallback actionCancelCallback)
        {
            _actionCancelCallback = actionCancelCallback;
        }

        private void ButtonCheck_OnClick(object sender, RoutedEventArgs e)
        {
            StartAction(FirmwareUpdateMode.Check);
        }

        private void ButtonUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            StartAction(FirmwareUpdateMode.Update);
        }

        private void ButtonUpdateAnyway_OnClick(object sender, RoutedEventArgs e)
        {
            StartAction(FirmwareUpdateMode.UpdateAnyway);
        }

        private void ButtonUpdateFromFile_OnClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            var result = openFileDialog.ShowDialog();
            // ShowDialog returns bool?, so "== true" also treats a closed dialog as cancelled.
            if (result == true && File.Exists(openFileDialog.FileName))
            {
                StartAction(FirmwareUpdateMode.UpdateFromFile, openFileDialog.FileName);
            }
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            _actionCancelCallback?.OnActionCancel();
        }

        /// <summary>
        /// Every action searches the HyperBoy first; the rest runs on worker threads and the
        /// download callbacks, and ends in EndAction.
        /// </summary>
        private void StartAction(FirmwareUpdateMode firmwareUpdateMode, string firmwareFilePath = null)
        {
            // A second click while an action runs is ignored; EndAction resets the mode.
            if (_firmwareUpdateMode != FirmwareUpdateMode.Idle)
            {
                return;
            }

            _firmwareUpdateMode = firmwareUpdateMode;
            // Cleared before the worker starts so the log shows only this action.
            _logWindowHandler?.ClearLog();

            Task.Run(() =>
            {
                // Detection and the serial calls block, so they run off the UI thread.
                _flashCard = _firmwareFlasherService.SearchHyperBoy();
                if (_flashCard == null)
                {
                    EndAction();
                }
                else if (firmwareUpdateMode == FirmwareUpdateMode.UpdateFromFile)
                {
                    // Flashing from a file skips the version read and both downloads.
                    FlashFirmware(firmwareFilePath);
                }
                else
                {
                    // The version is read before the download starts, because the info callback
                    // compares against it.
                    _firmwareVersion = _firmwareFlasherService.ReadFirmwareVersion(_flashCard.ComPort);
                    // Returns at once; the action continues in the download callbacks on another
                    // worker thread.
                    _firmwareDownloadService.DownloadFirmwareInfoFile();
                }
            });
        }

        public void OnDownloadFirmwareInfoFileCompleted(FirmwareInfo firmwareInfo)
        {
            // E.g. online "2.1" against installed "2.0" is newer; "2.0" against "2.0" is not.
            var isNewerVersion = IsNewerVersion(firmwareInfo.Version, _firmwareVersion);
            // UpdateAnyway skips the newer or up-to-date status and goes straight to the download.
            if (_firmwareUpdateMode != FirmwareUpdateMode.UpdateAnyway)
            {
                OnFlashSateChanged(isNewerVersion ? FirmwareUpdateState.NewerVersionFoundOnline : FirmwareUpdateState.AlreadyUpToDate);
            }

            // Check always ends here after reporting; Update downloads only when the online
            // version is newer.
            if (_firmwareUpdateMode == FirmwareUpdateMode.UpdateAnyway || (_firmwareUpdateMode == FirmwareUpdateMode.Update && isNewerVersion))
            {
                OnFlashSateChanged(FirmwareUpdateState.DownloadingFirmware);
                _firmwareDownloadService.DownloadFirmwareFile(firmwareInfo);
            }
            else
            {
                EndAction();
            }
        }

        public void OnDownloadFirmwareInfoFileFailed()
        {
            // Network errors and a malformed info file both end up here.
            OnFlashSateChanged(FirmwareUpdateState.NoVersionFoundOnline);
            EndAction();
        }

        public void OnDownloadFirmwareFileCompleted(string filePath)
        {
            // Runs on the download worker thread, which flashing then blocks until it ends.
            FlashFirmware(filePath);
        }

        public void OnDownloadFirmwareFileFailed()
        {
            OnFlashSateChanged(FirmwareUpdateState.DownloadFailed);
            EndAction();
        }

        private void FlashFirmware(string filePath)
        {
            // Only reached after a card was found, so _flashCard is set.
            _firmwareFlasherService.FlashFirmware(filePath, _flashCard.ComPort);
            EndAction();
        }

        private void EndAction()
        {
            // Reset last; from here a new action can start.
            _firmwareUpdateMode = FirmwareUpdateMode.Idle;
        }

        /// <summary>
        /// A HyperBoy version that can't be read counts as older than any version online.
        /// </summary>
        private static bool IsNewerVersion(string onlineVersion, string installedVersion)
        {
            // Version needs at least two parts, so "2" fails to parse. Unset parts compare lower,
            // so online "2.0.0" is newer than installed "2.0".
            return Version.TryParse(onlineVersion, out var online)
                   && (!Version.TryParse(installedVersion, out var installed) || online > installed);
        }

        /// <summary>
        /// Called from worker threads, so all element updates are queued to the UI dispatcher.
        /// </summary>
        public void OnFlashSateChanged(FirmwareUpdateState updateState)
        {
            // BeginInvoke doesn't wait; states are applied in the order they were posted.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TextBlockStatus.Text = Properties.Resources.Text_Status + GetStatusText(updateState);

                var isBusy = IsBusy(updateState);
                UpdateSpinner.IsEnabled = isBusy;
                ButtonCheck.IsEnabled = !isBusy;
                ButtonUpdate.IsEnabled = !isBusy;
                ButtonUpdateAnyway.IsEnabled = !isBusy;
                ButtonUpdateFromFile.IsEnabled = !isBusy;
                ButtonCancel.IsEnabled = !isBusy;

                if (updateState == FirmwareUpdateState.FlashFailed)
                {
                    // The log opens only on a failed flash, not on a failed download.
                    _logWindowHandler?.ShowLog();
                }
            }));
        }

        /// <summary>
        /// FoundHyperBoy is busy because work follows. NewerVersionFoundOnline is not, so in Update
        /// the buttons briefly re-enable before DownloadingFirmware; StartAction still refuses a
        /// second action.
        /// </summary>
        private static bool IsBusy(FirmwareUpdateState updateState)
        {
            switch (updateState)
            {
                case FirmwareUpdateState.SearchingForHyperBoy:
                case FirmwareUpdateState.FoundHyperBoy:
                case FirmwareUpdateState.DownloadingFirmware:
                case FirmwareUpdateState.InitializingFlash:
                case FirmwareUpdateState.Flashing:
                case FirmwareUpdateState.VerifyingFlash:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// DownloadFailed and FlashFailed share one text; unlisted states leave only the status
        /// prefix.
        /// </summary>
        private static string GetStatusText(FirmwareUpdateState updateState)
        {
            switch (updateState)
            {
                case FirmwareUpdateState.SearchingForHyperBoy:
                    return Properties.Resources.Text_SearchingForHyperBoy;
                case FirmwareUpdateState.NoHyperBoyFound:
                    return Properties.Resources.Text_NoHyperBoyFound;
                case FirmwareUpdateState.FoundHyperBoy:
                    return Properties.Resources.Text_FoundHyperBoy;
                case FirmwareUpdateState.AlreadyUpToDate:
                    return Properties.Resources.Text_HyperBoyIsUpToDate;
                case FirmwareUpdateState.NoVersionFoundOnline:
                    return Properties.Resources.Text_NoUpdateAvailable;
                case FirmwareUpdateState.NewerVersionFoundOnline:
                    return Properties.Resources.Text_NewFirmwareVersionAvailable;
                case FirmwareUpdateState.DownloadingFirmware:
                    return Properties.Resources.Text_DownloadingUpdate;
                case FirmwareUpdateState.InitializingFlash:
                    return Properties.Resources.Text_InitializingUpdate;
                case FirmwareUpdateState.Flashing:
                    return Properties.Resources.Text_UpdatingFirmware;
                case FirmwareUpdateState.VerifyingFlash:
                    return Properties.Resources.Text_VerifiyingUpdate;
                case FirmwareUpdateState.FlashSuccessful:
                    return Properties.Resources.Text_UpdateSuccessful;
                case FirmwareUpdateState.DownloadFailed:
                case FirmwareUpdateState.FlashFailed:
                    return Properties.Resources.Text_UpdateFailed;
                default:
                    return "";
            }
        }

        #endregion
    }
}
