/*
 * Runs hbcli with informational arguments only, so no device is started. --version must end with
 * the version of the assembly that contains CliService. -h, and -sc given without a port, must
 * both print the syntax of every command.
 */
using HyperBoyCli.Cli.Service;
using Xunit;

namespace HyperBoyCli.Tests
{
    public class InfoTests
    {
        [Fact]
        public void VersionPrintsTheApplicationVersion()
        {
            var output = DeviceStandIn.RunHbcli("--version");

            // TrimEnd drops trailing line breaks so that EndsWith can match the last printed line.
            Assert.EndsWith("HyperBoyCli Version: " + typeof(CliService).Assembly.GetName().Version, output.TrimEnd());
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("-sc")]
        public void HelpPrintsEveryCommand(string argument)
        {
            var output = DeviceStandIn.RunHbcli(argument);

            Assert.Contains("syntax: hbcli -h", output);
            Assert.Contains("syntax: hbcli -v", output);
            Assert.Contains("syntax: hbcli -f <filepath> -p <port> [-l] [-s]", output);
            Assert.Contains("syntax: hbcli -sc -p <port> [-l]", output);
            Assert.Contains("syntax: hbcli -sr <filepath> -p <port> [-l]", output);
            Assert.Contains("syntax: hbcli -ss <filepath> -p <port> [-l]", output);
        }
    }
}
