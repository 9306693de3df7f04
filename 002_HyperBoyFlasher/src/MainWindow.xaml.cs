/*
 * Hosts a main window that switches between six screens, each a user control: action selector, ROM
 * flasher, firmware updater, application updater, and save-file send and receive. Each Show*
 * screen method makes one control visible, hides the others, clears the file paths of the hidden
 * file controls and puts the screen name in the title. At startup, a .vb file given as the first
 * command-line argument opens the flash screen directly; otherwise the selector is shown. Once the
 * window has loaded, a shared log window and this window are registered with the controls as log
 * sink and cancel and selection callbacks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using HyperBoyFlasher.ActionSelector.Callback;
using HyperBoyFlasher.General.About.Dialog;
using HyperBoyFlasher.Log.Window;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Dispatcher = System.Windows.Threading.Dispatcher;

namespace HyperBoyFlasher
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, IActionCancelCallback, IActionSelectedCallback
    {
        /// <summary>
        /// Created once in MainWindow_OnLoaded and shared as the log sink of several controls; it
        /// stays null until the window has loaded.
        /// </summary>
        private LogWindow _logWindow;

        public MainWindow()
        {
            InitializeComponent();

            SetupTitle();
            // Runs in the constructor, before MainWindow_OnLoaded, so a startup ROM reaches
            // RomFlasherControl before its log and cancel callbacks are registered.
            LoadStartupRom();
        }
        
        private void SetupTitle(string screen = "")
        {
            // Builds a title such as "<app name> (<version>) - <screen>"; with the default empty
            // screen the dash part is left out.
            Title = HyperBoyFlasher.Properties.Resources.Text_HyperBoyFlasher + " (" + GetType().Assembly.GetName().Version + ")" + (screen == "" ? "" : " - " + screen);
        }

        private void LoadStartupRom()
        {
            var startUpPath = GetStartupRomPath();
            if (startUpPath != null)
            {
                ShowFlashRomScreen(startUpPath);
            }
            else
            {
                ShowActionSelectorScreen();
            }
        }

        private string GetStartupRomPath()
        {
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so args[1] is the first user argument; it is used
            // only if the file exists and its extension is exactly ".vb", compared
            // case-sensitively, so "GAME.VB" is not accepted.
            if (args.Length > 1 && File.Exists(args[1]) && Path.GetExtension(args[1]) == ".vb")
            {
                return args[1];
            }

            return null;
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Owner ties the log window to this window, so it stays above it and closes with it.
            _logWindow = new LogWindow {Owner = this};

            RomFlasherControl.RegisterLogCallback(_logWindow);
            RomFlasherControl.RegisterCancelCallback(this);
            // This window is the cancel callback of every action control, so a cancel from any
            // screen goes through OnActionCancel back to the action selector, and the selector
            // reports its choice back to this window.
            ActionSelectorControl.RegisterActionSelectorCallback(this);
            
            // The firmware updater takes the log window both as its output sink and as its window
            // handler; the application updater gets only a cancel callback.
            FirmwareUpdaterControl.SetLogOutputCallback(_logWindow);
            FirmwareUpdaterControl.SetLogWindowHandler(_logWindow);
            FirmwareUpdaterControl.RegisterCancelCallback(this);

            UpdateApplicationControl.RegisterCancelCallback(this);

            SendSaveFileControl.RegisterLogCallback(_logWindow);
            SendSaveFileControl.RegisterCancelCallback(this);

            ReceiveSaveFileControl.RegisterLogCallback(_logWindow);
            ReceiveSaveFileControl.RegisterCancelCallback(this);
        }

        private void ButtonToggleLog_OnClick(object sender, RoutedEventArgs e)
        {
            // Toggles the shared log window; Hide keeps the same instance for the next Show.
            if (!_logWindow.IsVisible)
            {
                _logWindow.Show();
            }
            else
            {
                _logWindow?.Hide();
            }
        }

        /// <summary>
        /// Shows the flash screen only for a non-null path that exists on disk; otherwise it opens
        /// the ROM file dialog again, where cancelling leaves the current screen as it is.
        /// </summary>
        public void OnRomSelected(string path)
        {
            if (path != null && File.Exists(path))
            {
                ShowFlashRomScreen(path);
            }
            else
            {
                ShowRomSelectorScreen();
            }
        }

        public void OnRomSelectionCancel()
        {
            ShowActionSelectorScreen();
        }

        /// <summary>
        /// Passing null to the hidden controls' file setters means no stale path is left when
        /// another screen is opened later.
        /// </summary>
        private void ShowActionSelectorScreen()
        {
            ActionSelectorControl.Visibility = Visibility.Visible;

            RomFlasherControl.SetRomFile(null);
            RomFlasherControl.Visibility = Visibility.Hidden;
            FirmwareUpdaterControl.Visibility = Visibility.Hidden;
            UpdateApplicationControl.Visibility = Visibility.Hidden;

            SendSaveFileControl.SetSaveFile(null);
            SendSaveFileControl.Visibility = Visibility.Hidden;

            ReceiveSaveFileControl.SetSaveFile(null);
            ReceiveSaveFileControl.Visibility = Visibility.Hidden;

            SetupTitle();
        }

        public void ShowUpdateFirmwareScreen()
        {
            ActionSelectorControl.Visibility = Visibility.Hidden;

            RomFlasherControl.SetRomFile(null);
            RomFlasherControl.Visibility = Visibility.Hidden;
            FirmwareUpdaterControl.Visibility = Visibility.Visible;
            UpdateApplicationControl.Visibility = Visibility.Hidden;

            SendSaveFileControl.SetSaveFile(null);
            SendSaveFileControl.Visibility = Visibility.Hidden;

            ReceiveSaveFileControl.SetSaveFile(null);
            ReceiveSaveFileControl.Visibility = Visibility.Hidden;
            
            SetupTitle(HyperBoyFlasher.Properties.Resources.Text_UpdateFirmware);
        }
        
        public void ShowUpdateApplicationScreen()
        {
            ActionSelectorControl.Visibility = Visibility.Hidden;

            RomFlasherControl.SetRomFile(null);
            RomFlasherControl.Visibility = Visibility.Hidden;
            FirmwareUpdaterControl.Visibility = Visibility.Hidden;
            UpdateApplicationControl.Visibility = Visibility.Visible;

            SendSaveFileControl.SetSaveFile(null);
            SendSaveFileControl.Visibility = Visibility.Hidden;

            ReceiveSaveFileControl.SetSaveFile(null);
            ReceiveSaveFileControl.Visibility = Visibility.Hidden;
            
            SetupTitle(HyperBoyFlasher.Properties.Resources.Text_UpdateApplication);
        }

        /// <summary>
        /// The path comes from the dialog and goes through OnRomSelected, which checks again that
        /// the file exists.
        /// </summary>
        public void ShowRomSelectorScreen()
        {
            ShowOpenRomDialog();
        }

        private void ShowFlashRomScreen(string path)
        {
            ActionSelectorControl.Visibility = Visibility.Hidden;

            RomFlasherControl.SetRomFile(path);
            RomFlasherControl.Visibility = Visibility.Visible;
            FirmwareUpdaterControl.Visibility = Visibility.Hidden;
            UpdateApplicationControl.Visibility = Visibility.Hidden;

            SendSaveFileControl.SetSaveFile(null);
            SendSaveFileControl.Visibility = Visibility.Hidden;

            ReceiveSaveFileControl.SetSaveFile(null);
            ReceiveSaveFileControl.Visibility = Visibility.Hidden;
            
            SetupTitle(HyperBoyFlasher.Properties.Resources.Text_FlashRom);
        }

        /// <summary>
        /// This public overload only opens the file dialog; the private overload that takes a path
        /// switches screens once a file has been chosen.
        /// </summary>
        public void ShowSendSaveFileScreen()
        {
            ShowOpenSaveFileDialog();
        }

        private void ShowSendSaveFileScreen(string path)
        {
            ActionSelectorControl.Visibility = Visibility.Hidden;

            RomFlasherControl.SetRomFile(null);
            RomFlasherControl.Visibility = Visibility.Hidden;
            FirmwareUpdaterControl.Visibility = Visibility.Hidden;
            UpdateApplicationControl.Visibility = Visibility.Hidden;

            SendSaveFileControl.SetSaveFile(path);
            SendSaveFileControl.Visibility = Visibility.Visible;

            ReceiveSaveFileControl.SetSaveFile(null);
            ReceiveSaveFileControl.Visibility = Visibility.Hidden;
            
            SetupTitle(HyperBoyFlasher.Properties.Resources.Text_SendSavefile);
        }

        /// <summary>
        /// The receive screen gets a target path from a save dialog, which need not exist yet;
        /// unlike the send and ROM dialogs, no File.Exists check is made.
        /// </summary>
        public void ShowLoadSaveFileScreen()
        {
            ShowSaveSaveFileDialog();
        }

        private void ShowReceiveSaveFileScreen(string path)
        {
            ActionSelectorControl.Visibility = Visibility.Hidden;

            RomFlasherControl.SetRomFile(null);
            RomFlasherControl.Visibility = Visibility.Hidden;
            FirmwareUpdaterControl.Visibility = Visibility.Hidden;
            UpdateApplicationControl.Visibility = Visibility.Hidden;

            SendSaveFileControl.SetSaveFile(null);
            SendSaveFileControl.Visibility = Visibility.Hidden;

            ReceiveSaveFileControl.SetSaveFile(path);
            ReceiveSaveFileControl.Visibility = Visibility.Visible;

            SetupTitle(HyperBoyFlasher.Properties.Resources.Text_ReceiveSavefile);
        }

        public void OnActionCancel()
        {
            ShowActionSelectorScreen();
        }

        private void ShowSaveSaveFileDialog()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "HyperBoy/HyperFlash32 (*.sr)|*.sr|Mednafen (*.sav)|*.sav"
            };
            var result = saveFileDialog.ShowDialog();
            // ShowDialog returns bool?; only true continues, so closing or cancelling the dialog
            // leaves the current screen unchanged.
            if (result == true)
            {
                ShowReceiveSaveFileScreen(saveFileDialog.FileName);
            }
        }

        private void ShowOpenSaveFileDialog()
        {
            var openSaveFileDialog = new OpenFileDialog
            {
                Filter = "Savefile (*.sr;*.sav)|*.sr;*.sav"
            };
            var result = openSaveFileDialog.ShowDialog();
            // Only an existing file reaches the send screen; a cancelled dialog leaves the current
            // screen unchanged.
            if (result == true && File.Exists(openSaveFileDialog.FileName))
            {
                ShowSendSaveFileScreen(openSaveFileDialog.FileName);
            }
        }

        private void ShowOpenRomDialog()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "VirtualBoy ROM (*.vb)|*.vb"
            };
            var result = openFileDialog.ShowDialog();
            if (result == true && File.Exists(openFileDialog.FileName))
            {
                OnRomSelected(openFileDialog.FileName);
            }
        }
        
        private void MenuItemAbout_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new AboutDialog();
            dlg.ShowDialog();
        }

        private void MenuItemSupport_OnClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the web address in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                             {
                                                 UseShellExecute = true,
                                                 FileName = "https://donate.example/support"
                                             });
        }
    }
}
