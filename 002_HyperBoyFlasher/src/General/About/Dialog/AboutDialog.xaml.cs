/*
 * Fills the about dialog when it is constructed and opens web pages on clicks. The constructor
 * sets a version line and two info blocks, each a resource string plus a hyperlink added by
 * TextBlockUtil. Two mouse-down handlers each launch a fixed address through the shell.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using HyperBoyFlasher.Common.Util;
using HyperBoyFlasher.Properties;

namespace HyperBoyFlasher.General.About.Dialog
{
   public partial class AboutDialog
    {
        public AboutDialog()
        {
            // Must come first, because the setters below write into elements that this call
            // creates.
            InitializeComponent();
            SetVersion();
            SetHyperFlashInfo();
            SetAlnozaInfo();
        }

        private void SetAlnozaInfo()
        {
            TextBlockUtil.AddTextWithHyperlink(Properties.Resources.Text_Patreon, "https://support.example/projects", "Patreon", TextBlockHyperAlnozaInfo);
        }

        private void SetHyperFlashInfo()
        {
            TextBlockUtil.AddTextWithHyperlink(Properties.Resources.Text_HBInfo, "https://shop.example/product-page/hyperboy-32mbit-flashcart", "shop.example", TextBlockHyperFlasherInfo);

        }

        private void SetVersion()
        {
            // If the assembly has no version, the null-conditional yields null, and the
            // concatenation leaves just the label text.
            TextBlockVersion.Text = Properties.Resources.Text_Version + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute makes the system's default handler open the address rather than
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = "https://support.example/projects"
            });
        }

        private void ImageIconPreview_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = "https://shop.example"
            });
        }
    }
}
