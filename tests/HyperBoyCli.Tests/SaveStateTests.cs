using System.Collections.Generic;
using System.IO;
using System.Linq;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.SaveStateTransfer.Service;
using HyperBoyCli.Serial.Service;
using Xunit;

namespace HyperBoyCli.Tests
{
    public class SaveStateTests
    {
        [Fact]
        public void SendSrPutsTheSavefileIntoSaveRam()
        {
            using var device = new DeviceStandIn();
            // 32768 bytes is the save RAM size used throughout these tests, and a .sr file is
            // stored byte for byte.
            var save = DeviceStandIn.RandomBytes(32768);

            var output = DeviceStandIn.RunHbcli(out var exitCode, "-ss", device.WriteFile("save.sr", save), "-p", device.PortPath);

            Assert.Contains("> All done!", output);
            Assert.Equal(save, File.ReadAllBytes(device.SaveRamPath));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void LostIdentifyReplyIsAskedForAgain()
        {
            // LossyLink drops the first "<!IHB_2.0!>" identify reply. The full save RAM still
            // being written shows that hbcli identifies again.
            using var device = new DeviceStandIn(replyToLose: "<!IHB_2.0!>");
            var save = DeviceStandIn.RandomBytes(32768);

            DeviceStandIn.RunHbcli("-ss", device.WriteFile("save.sr", save), "-p", device.PortPath);

            Assert.Equal(save, File.ReadAllBytes(device.SaveRamPath));
        }

        [Fact]
        public void SendingReportsEachPageUpToAHundredPercent()
        {
            using var device = new DeviceStandIn();
            var progress = new ProgressRecorder();
            var service = new SaveStateTransferService(new SerialConnectionService());
            service.RegisterFlashTransferCallback(progress);

            service.TransferFile(device.WriteFile("save.sr", new byte[32768]), device.PortPath, false, false);

            // Eight reports for 32768 bytes means one for each 4096 bytes, with the percentage
            // truncated: 1 * 100 / 8 = 12, 3 * 100 / 8 = 37, 5 * 100 / 8 = 62 and 7 * 100 / 8 =
            // 87.
            Assert.Equal(new[] {12, 25, 37, 50, 62, 75, 87, 100}, progress.Percentages);
            Assert.Equal(FlashTransferProgress.Done, progress.States.Last());
        }

        [Fact]
        public void SendSavKeepsEverySecondByte()
        {
            using var device = new DeviceStandIn();
            var save = DeviceStandIn.RandomBytes(65536);

            DeviceStandIn.RunHbcli("-savesend", device.WriteFile("save.sav", save), "-p", device.PortPath);

            // A 65536-byte .sav file becomes 32768 bytes of save RAM: bytes at even indexes are
            // kept and bytes at odd indexes are dropped.
            Assert.Equal(save.Where((x, i) => i % 2 == 0), File.ReadAllBytes(device.SaveRamPath));
        }

        [Fact]
        public void InvalidSavefileIsRefusedBeforeTheSaveRamIsCleared()
        {
            var saveRam = DeviceStandIn.RandomBytes(32768);
            using var device = new DeviceStandIn(saveRam: saveRam);

            // 65536 bytes is refused as a .sr file. The refusal comes before any clearing, so
            // hbcli exits with 1 and the preset save RAM is left unchanged.
            var output = DeviceStandIn.RunHbcli(out var exitCode, "-ss", device.WriteFile("save.sr", new byte[65536]), "-p", device.PortPath);

            Assert.Contains("> Error: Invalid savefile.", output);
            Assert.Equal(1, exitCode);
            Assert.Equal(saveRam, File.ReadAllBytes(device.SaveRamPath));
        }

        [Fact]
        public void LegacyFirmwareRefusesSavefiles()
        {
            using var device = new DeviceStandIn("1.0");

            var sendOutput = DeviceStandIn.RunHbcli("-ss", device.WriteFile("save.sr", new byte[32768]), "-p", device.PortPath);
            var receiveOutput = DeviceStandIn.RunHbcli("-sr", device.PathOf("received.sr"), "-p", device.PortPath);

            Assert.Contains("> Error: HyperBoy Firmware is outdated.", sendOutput);
            Assert.Contains("> Error: HyperBoy Firmware is outdated.", receiveOutput);
            // Legacy firmware refuses both directions before any data moves, so no .sram file is
            // created and no received file is written.
            Assert.False(File.Exists(device.SaveRamPath));
            Assert.False(File.Exists(device.PathOf("received.sr")));
        }

        [Fact]
        public void ClearEmptiesTheSaveRam()
        {
            using var device = new DeviceStandIn(saveRam: DeviceStandIn.RandomBytes(32768));

            var output = DeviceStandIn.RunHbcli(out var exitCode, "-sc", "-p", device.PortPath);

            Assert.Contains("> All done!", output);
            Assert.Equal(0, exitCode);
            // Clearing sets all 32768 bytes of save RAM to zero.
            Assert.Equal(new byte[32768], File.ReadAllBytes(device.SaveRamPath));
        }

        [Fact]
        public void PortThatCannotBeOpenedIsReported()
        {
            using var device = new DeviceStandIn();

            var output = DeviceStandIn.RunHbcli("-saveclr", "-p", device.PathOf("missing"));

            Assert.Contains("> Error: Could not connect to HyperBoy on port " + device.PathOf("missing"), output);
        }
    }

    public class SaveStateReceiveTests
    {
        [Fact]
        public void ReceiveSrWritesTheSaveRam()
        {
            var saveRam = DeviceStandIn.RandomBytes(32768);
            using var device = new DeviceStandIn(saveRam: saveRam);

            DeviceStandIn.RunHbcli(out var exitCode, "-sr", device.PathOf("received.sr"), "-p", device.PortPath);

            Assert.Equal(saveRam, File.ReadAllBytes(device.PathOf("received.sr")));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ReceiveSavPutsAZeroAfterEveryByte()
        {
            var saveRam = DeviceStandIn.RandomBytes(32768);
            using var device = new DeviceStandIn(saveRam: saveRam);

            DeviceStandIn.RunHbcli("-saverecv", device.PathOf("received.sav"), "-p", device.PortPath);

            // This is the reverse of sending a .sav file: each save RAM byte is followed by a
            // zero, which doubles 32768 bytes to 65536.
            Assert.Equal(saveRam.SelectMany(x => new[] {x, (byte) 0}), File.ReadAllBytes(device.PathOf("received.sav")));
        }
    }

    /// <summary>
    /// Both lists only ever grow, so one recorder serves exactly one transfer.
    /// </summary>
    internal class ProgressRecorder : IFlashTransferCallback
    {
        public List<FlashTransferProgress> States { get; } = new List<FlashTransferProgress>();
        public List<int> Percentages { get; } = new List<int>();

        public void FlashTransferProgressChanged(FlashTransferProgress state)
        {
            States.Add(state);
        }

        public void FlashTransferPercentageChanged(int progress)
        {
            Percentages.Add(progress);
        }
    }
}
