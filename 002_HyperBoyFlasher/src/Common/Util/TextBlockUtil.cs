using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Documents;

namespace HyperBoyFlasher.Common.Util
{
    public static class TextBlockUtil
    {
        /// <summary>
        /// Appends the text and then a link with linkText that opens url in the browser.
        /// </summary>
        public static void AddTextWithHyperlink(string text, string url, string linkText, TextBlock textBlock)
        {
            var hyperlink = new Hyperlink(new Run(linkText)) {NavigateUri = new Uri(url)};
            hyperlink.RequestNavigate += (sender, e) => Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = e.Uri.AbsoluteUri
            });

            textBlock.Inlines.Add(text + " ");
            textBlock.Inlines.Add(hyperlink);
        }
    }
}
