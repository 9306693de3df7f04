/*
 * Checks that the version is the text after the prefix and its underscore and before the suffix,
 * and that text before the prefix is allowed. A missing suffix, a different reply or null must
 * each give null.
 */
using FlashCardDetector.Util;
using Xunit;

namespace HyperBoyCli.Tests
{
    public class FirmwareVersionUtilTests
    {
        [Theory]
        [InlineData("<!IHB_2.0!>", "2.0")]
        [InlineData("\n<!IHB_1.0!>", "1.0")]
        [InlineData("<!IHB_2.0", null)]
        [InlineData("<!FAST!>", null)]
        [InlineData(null, null)]
        public void IdentifyReplyGivesTheFirmwareVersion(string response, string version)
        {
            Assert.Equal(version, FirmwareVersionUtil.GetFirmwareVersionFromResponse(response, "<!IHB", "!>"));
        }
    }
}
