using System;
using System.Windows;
using System.Windows.Controls;
using AutoUpdaterDotNET;
using HyperBoyFlasher.ActionSelector.Callback;

namespace HyperBoyFlasher.ApplicationUpdater.Control
{
    /// <summary>
    /// Interaction logic for UpdateApplicationControl.xaml
    /// </summary>
    public partial class UpdateApplicationControl : UserControl
    {
        #region INITIAL SETTINGS

        /// <summary>
        /// Feed that AutoUpdater.Start reads to learn the latest version and where to download it.
        /// </summary>
        private const string ApplicationInfoUrl = "https://updates.example/hyperboy/application/hb-flasher-win-x64-info.xml";

        #endregion

        #region PRIVATE FIELDS

        /// <summary>
        /// Null until the check reports an update; the update button does nothing while it is null.
        /// </summary>
        private UpdateInfoEventArgs _updateArgs;

        private IActionCancelCallback _actionCancelCallback;

        #endregion

        #region CONSTRUCTORS

        public UpdateApplicationControl()
        {
            InitializeComponent();
        }

        #endregion

        #region EVENT LISTENERS

        /// <summary>
        /// Loaded can fire again if the control is re-added to a tree, which starts another check.
        /// </summary>
        private void UpdateApplicationControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            StartApplicationUpdate();
        }

        private void StartApplicationUpdate()
        {
            TextBlockStatus.Text = Properties.Resources.Text_Status + Properties.Resources.Text_CheckingForUpdates;

            // Static settings on AutoUpdater, so they apply to every check in the process, not
            // only this screen.
            AutoUpdater.Synchronous = false;
            // Mandatory with no remind or skip buttons leaves the user only update or cancel.
            AutoUpdater.Mandatory = true;
            AutoUpdater.ShowRemindLaterButton = false;
            AutoUpdater.ShowSkipButton = false;

            // Subscribing replaces AutoUpdater's own dialog, so this control must handle both
            // outcomes itself. The handler unsubscribes once the check has reported.
            AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
            AutoUpdater.Start(ApplicationInfoUrl);
        }

        /// <summary>
        /// Every outcome leaves Cancel enabled, so the user can always leave this screen after a
        /// check.
        /// </summary>
        private void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent;
            if (args.Error != null)
            {
                SetUpdateFailedStatus();
            }
            else if (args.IsUpdateAvailable)
            {
                EnableUpdate(args);
            }
            else
            {
                SetApplicationUpToDateStatus();
            }
        }

        private void EnableUpdate(UpdateInfoEventArgs args)
        {
            // Kept for ExecuteUpdate, which passes it back to AutoUpdater.DownloadUpdate.
            _updateArgs = args;

            UpdateSpinner.IsEnabled = false;
            ButtonUpdateApplication.IsEnabled = true;
            ButtonCancel.IsEnabled = true;
            
            TextBlockStatus.Text = Properties.Resources.Text_Status + string.Format(
                Properties.Resources.Text_NewVersionAvailable,
                args.CurrentVersion,
                args.InstalledVersion);
        }

        private void SetApplicationUpToDateStatus()
        {
            UpdateSpinner.IsEnabled = false;
            ButtonUpdateApplication.IsEnabled = false;
            ButtonCancel.IsEnabled = true;
            
            TextBlockStatus.Text = Properties.Resources.Text_Status + Properties.Resources.Text_NoUpdateAvailable;
        }

        /// <summary>
        /// Update stays enabled only when a check has found an update, so a failed download can be
        /// tried again.
        /// </summary>
        private void SetUpdateFailedStatus()
        {
            UpdateSpinner.IsEnabled = false;
            ButtonUpdateApplication.IsEnabled = _updateArgs != null;
            ButtonCancel.IsEnabled = true;

            TextBlockStatus.Text = Properties.Resources.Text_Status + Properties.Resources.Text_UpdateFailed;
        }

        private void ButtonUpdateApplication_OnClick(object sender, RoutedEventArgs e)
        {
            // Guards a click before a check has reported an available update.
            if (_updateArgs == null)
            {
                return;
            }

            // Both buttons stay disabled during the download; a failure enables them again.
            UpdateSpinner.IsEnabled = true;
            ButtonUpdateApplication.IsEnabled = false;
            ButtonCancel.IsEnabled = false;

            TextBlockStatus.Text = Properties.Resources.Text_Status + Properties.Resources.Text_DownloadingUpdate;

            ExecuteUpdate();
        }

        private void ExecuteUpdate()
        {
            try
            {
                // The program shuts down only when DownloadUpdate returns true.
                if (AutoUpdater.DownloadUpdate(_updateArgs))
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    SetUpdateFailedStatus();
                }
            }
            catch (Exception)
            {
                SetUpdateFailedStatus();
            }
        }

        /// <summary>
        /// Without a registered callback, Cancel does nothing.
        /// </summary>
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
