using System;

namespace FlashCardDetector.Util
{
    public static class FirmwareVersionUtil
    {
        /// <summary>
        /// Returns the text between prefix and suffix without its "_" separator, e.g. "2.0" for
        /// "&lt;!IHB_2.0!&gt;"; null when the response or a marker is missing.
        /// </summary>
        public static string GetFirmwareVersionFromResponse(string response, string prefix, string suffix)
        {
            var start = response?.IndexOf(prefix, StringComparison.Ordinal) ?? -1;
            if (start < 0)
            {
                return null;
            }

            start += prefix.Length;
            var end = response.IndexOf(suffix, start, StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }

            return response.Substring(start, end - start).TrimStart('_');
        }
    }
}
