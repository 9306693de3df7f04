using System.Collections.Generic;
using System.IO;
using System.Linq;
using HyperBoyFlasher.FirmwareFlasher.Model;
using HyperBoyFlasher.FirmwareFlasher.Service;
using HyperBoyFlasher.FirmwareUpdater.Callback;
using Xunit;

namespace HyperBoyCli.Tests
{
    public class FirmwareFlasherTests : IFlashStateChangedCallback
    {
        private readonly List<FirmwareUpdateState> _states = new List<FirmwareUpdateState>();
        private readonly FirmwareFlasherService _firmwareFlasherService = new FirmwareFlasherService();

        public FirmwareFlasherTests()
        {
            _firmwareFlasherService.RegisterFlashStateChangedCallback(this);
        }

        void IFlashStateChangedCallback.OnFlashSateChanged(FirmwareUpdateState updateState)
        {
            _states.Add(updateState);
        }

        [Fact]
        public void FirmwareIsFlashedAndVerifiedInPaddedPages()
        {
            using var device = new DeviceStandIn();
            var firmware = DeviceStandIn.RandomBytes(10000);

            _firmwareFlasherService.FlashFirmware(device.WriteFile("firmware.bin", firmware), device.PortPath);

            Assert.Equal(new[] {FirmwareUpdateState.InitializingFlash, FirmwareUpdateState.Flashing, FirmwareUpdateState.VerifyingFlash, FirmwareUpdateState.FlashSuccessful}, _states);
            // 10000 bytes fill two 4096-byte pages and part of a third. Three pages make 3 * 4096
            // = 12288 bytes, so 2288 bytes of 0xFF must follow the firmware in the .firmware file
            // beside the port.
            Assert.Equal(firmware.Concat(Enumerable.Repeat((byte) 0xFF, 3 * 4096 - 10000)), File.ReadAllBytes(device.PortPath + ".firmware"));
        }

        [Fact]
        public void PortThatCannotBeOpenedFailsTheFlash()
        {
            using var device = new DeviceStandIn();

            _firmwareFlasherService.FlashFirmware(device.WriteFile("firmware.bin", new byte[4096]), device.PathOf("missing"));

            // A port that cannot be opened reports FlashFailed alone, with no InitializingFlash
            // before it, and no .firmware file appears.
            Assert.Equal(new[] {FirmwareUpdateState.FlashFailed}, _states);
            Assert.False(File.Exists(device.PortPath + ".firmware"));
        }
    }
}
