using System.IO;
using System.Linq;
using System.Threading;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.FlashTransfer.Service;
using HyperBoyCli.Serial.Service;
using Xunit;

namespace HyperBoyCli.Tests
{
    public class FlashTests
    {
        [Fact]
        public void FlashWritesTheRomIntoTheCartSkippingErasedPages()
        {
            using var device = new DeviceStandIn();
            // The ROM is 8192 random bytes, then one 4096-byte run of 0xFF, then 5120 random
            // bytes, 17408 in all. The 0xFF run must still read back unchanged in the .rom file.
            var rom = DeviceStandIn.RandomBytes(8192).Concat(Enumerable.Repeat((byte) 0xFF, 4096)).Concat(DeviceStandIn.RandomBytes(5120)).ToArray();

            var output = DeviceStandIn.RunHbcli(out var exitCode, "-f", device.WriteFile("game.vb", rom), "-p", device.PortPath);

            Assert.Contains("> Flashing... #################### done!", output);
            Assert.Equal(rom, File.ReadAllBytes(device.RomPath));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void LostPageReplyIsRetried()
        {
            // LossyLink drops the device's first "<!FLB!>" reply. The ROM still matching
            // afterwards shows that hbcli recovered from the missing reply.
            using var device = new DeviceStandIn(replyToLose: "<!FLB!>");
            var rom = DeviceStandIn.RandomBytes(8192);

            DeviceStandIn.RunHbcli("-f", device.WriteFile("game.vb", rom), "-p", device.PortPath);

            Assert.Equal(rom, File.ReadAllBytes(device.RomPath));
        }

        [Fact]
        public void FlashReportsItsStagesAndPercentagesWithoutExiting()
        {
            using var device = new DeviceStandIn();
            var rom = DeviceStandIn.RandomBytes(16384);
            var progress = new ProgressRecorder();
            var service = new FlashTransferService(new SerialConnectionService());
            service.RegisterFlashTransferCallback(progress);

            service.SendFile(device.WriteFile("game.vb", rom), device.PortPath, false, true, false);

            // Polls for up to 30 seconds until Done is reported, instead of assuming the transfer
            // has finished when SendFile returns.
            Assert.True(SpinWait.SpinUntil(() => progress.States.Contains(FlashTransferProgress.Done), 30000));
            // Distinct().Take(3) checks the order in which the first three stages first appear,
            // ignoring any repeats.
            Assert.Equal(new[] {FlashTransferProgress.Connecting, FlashTransferProgress.Erasing, FlashTransferProgress.Flashing}, progress.States.Distinct().Take(3));
            // Exactly these four reports must arrive, in this order, with no repeats.
            Assert.Equal(new[] {0, 33, 66, 100}, progress.Percentages);
            Assert.Equal(rom, File.ReadAllBytes(device.RomPath));
        }

        [Fact]
        public void OnePageRomIsFlashed()
        {
            using var device = new DeviceStandIn();
            var rom = DeviceStandIn.RandomBytes(2048);

            DeviceStandIn.RunHbcli("-f", device.WriteFile("game.vb", rom), "-p", device.PortPath);

            Assert.Equal(rom, File.ReadAllBytes(device.RomPath));
        }

        [Fact]
        public void LegacyFirmwareTakesTheRomInKilobytePages()
        {
            // Firmware "1.0" is the legacy case, while the default is "2.0".
            using var device = new DeviceStandIn("1.0");
            var rom = DeviceStandIn.RandomBytes(3072);

            // The output checks rely on --log printing each command as it is sent. That is how the
            // legacy "<FLV_game>" command is seen and "<FAST>" is confirmed to be absent.
            var output = DeviceStandIn.RunHbcli("--flash", device.WriteFile("game.vb", rom), "--port", device.PortPath, "--log", "--slow");

            Assert.Contains("Sending: <FLV_game>", output);
            Assert.DoesNotContain("<FAST>", output);
            Assert.Equal(rom, File.ReadAllBytes(device.RomPath));
        }

        [Theory]
        [InlineData("game.bin", 4096)]
        [InlineData("game.vb", 4000)]
        public void RomTheFlashRuleRefusesGetsTheHelp(string name, int size)
        {
            using var device = new DeviceStandIn();

            var output = DeviceStandIn.RunHbcli("-f", device.WriteFile(name, new byte[size]), "-p", device.PortPath);

            Assert.Contains("syntax: hbcli -f <filepath> -p <port>", output);
            Assert.False(File.Exists(device.RomPath));
        }
    }
}
