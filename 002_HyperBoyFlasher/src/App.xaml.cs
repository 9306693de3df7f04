/*
 * Installs an app-wide handler for unhandled exceptions that writes a crash report (time, assembly
 * version and the full inner-exception chain) to lastCrash.txt in the working directory, then
 * shows a message box.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;

namespace HyperBoyFlasher
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var lastCrash = $"Time: {DateTime.Now.ToString(CultureInfo.InvariantCulture)}\nVersion: {GetType().Assembly.GetName().Version}\n";
            var exceptionString = GetExceptionMessage(e.ExceptionObject as Exception, lastCrash);
            // WriteAllText overwrites any earlier report, so only the latest crash is kept.
            File.WriteAllText("lastCrash.txt", exceptionString);
            MessageBox.Show("An unhandled Error occured. \nPlease send the contents of the lastCrash.txt to Alex Doe.", "Sry");
        }

        private string GetExceptionMessage(Exception exception, string message = "")
        {
            var msg = message;
            if (exception != null)
            {
                msg += "\n### " + exception.GetType() + " ### \n Message: " + exception.Message + "\n Source: " + exception.Source +
                       "\n Stacktrace: " + exception.StackTrace;
                // Recursion adds one block per inner exception and stops at the innermost one; if
                // ExceptionObject is not an Exception, the cast gives null and only the time and
                // version header is written.
                msg += GetExceptionMessage(exception.InnerException);
            }

            return msg;
        }
    }
}
