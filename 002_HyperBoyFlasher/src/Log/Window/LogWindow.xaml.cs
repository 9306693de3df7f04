/*
 * Shows log output as colored text in a rich text box and lets callers show, hide or clear it.
 * Appends are posted to the UI dispatcher, so any thread may log. Each piece of text is colored by
 * its explicit log type, or by keywords when the type is None. Closing the window only hides it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.Log.Handler;

namespace HyperBoyFlasher.Log.Window
{
    public partial class LogWindow : ILogWindowHandler, ILogOutputCallback
    {
        /// <summary>
        /// These colors are turned into strings via ToString, giving "#AARRGGBB" forms that
        /// BrushConverter parses back into brushes.
        /// </summary>
        private Color _errorColor = Colors.Red;
        private Color _normalColor = Colors.White;
        private Color _warningColor = Colors.Orange;
        private Color _successColor = Colors.LimeGreen;

        public LogWindow()
        {
            InitializeComponent();
        }

        public void LogLine(string text, Model.LogType logType = Model.LogType.None)
        {
            if (text != null)
            {
                // A bare carriage return serves as the line break, and null text adds nothing.
                LogText(text + "\r", logType);
            }
        }

        public void ShowLog()
        {
            Show();
        }

        public void HideLog()
        {
            Hide();
        }

        public void LogText(string text, Model.LogType logType = Model.LogType.None)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (text != null)
                {
                    // An empty range at the document end takes the new text and then spans only
                    // it, so the color applied next touches just this chunk.
                    TextRange textRange = new TextRange(RichTextBoxOutput.Document.ContentEnd,
                        RichTextBoxOutput.Document.ContentEnd)
                    {
                        Text = text
                    };

                    object color = GetColorForText(text, logType);
                    textRange.ApplyPropertyValue(TextElement.ForegroundProperty, color);
                    
                    // Keeps the newest output in view.
                    RichTextBoxOutput.ScrollToEnd();
                }
            }));
        }

        public void ClearLog()
        {
            // Runs directly rather than through the dispatcher, so it must be called on the UI
            // thread. Appends queued before the call still run afterwards and reappear.
            RichTextBoxOutput.Document.Blocks.Clear();
        }

        private object GetColorForText(string text, Model.LogType logType)
        {
            string colorName = GetColorName(text, logType);
            BrushConverter converter = new BrushConverter();
            return converter.ConvertFromString(colorName);
        }

        /// <summary>
        /// An explicit log type wins; only None falls back to scanning the text for keywords.
        /// </summary>
        private string GetColorName(string text, Model.LogType logType)
        {
            string colorName;
            if (logType != Model.LogType.None)
            {
                colorName = GetColorNameByLogType(logType);
            }
            else
            {
                colorName = GetColorNameByText(text);
            }

            return colorName;
        }

        private string GetColorNameByText(string text)
        {
            string colorName = _normalColor.ToString();

            // Matching is case-insensitive and checked in the order error, warning, done, so "Done
            // with 1 error" is red, not green.
            if (text.ToLower().Contains("error"))
            {
                colorName = _errorColor.ToString();
            }
            else if (text.ToLower().Contains("warning"))
            {
                colorName = _warningColor.ToString();
            }
            else if (text.ToLower().Contains("done"))
            {
                colorName = _successColor.ToString();
            }

            return colorName;
        }

        private string GetColorNameByLogType(Model.LogType logType)
        {
            string colorName = _normalColor.ToString();

            // Any type other than Warning, Error or Success stays white.
            if (logType == Model.LogType.Warning)
            {
                colorName = _warningColor.ToString();
            }
            else if (logType == Model.LogType.Error)
            {
                colorName = _errorColor.ToString();
            }
            else if (logType == Model.LogType.Success)
            {
                colorName = _successColor.ToString();
            }

            return colorName;
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            // The hide is posted at Background priority to run after this handler, since WPF
            // rejects visibility changes while a window is closing.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                       new System.Windows.Threading.DispatcherOperationCallback(delegate
                       {
                           Hide();
                           return null;
                       }), null);
            // Cancelling keeps the window and its content alive for later ShowLog calls.
            e.Cancel = true;
        }
    }
}
