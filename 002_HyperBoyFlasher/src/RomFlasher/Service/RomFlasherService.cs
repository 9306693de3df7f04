/*
 * Finds a connected card of type Gbfc and sends a ROM file to it over its COM port, reporting
 * progress to one registered IFlashTransferCallback. The search and the send each run on the
 * thread pool through Task.Run. The serial connection and card detector are created once per
 * instance. RegisterFlashTransferCallback must be called before FlashRom, which uses the stored
 * callback directly.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FlashCardDetector;
using FlashCardDetector.Identification.Model;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.FlashTransfer.Service;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Service;

namespace HyperBoyFlasher.RomFlasher.Service
{
    internal class RomFlasherService
    {
        private readonly FlashTransferService _flashTransferService;
        private readonly CardDetector _flashCardDetector;
        private IFlashTransferCallback _flashTransferCallback;

        public RomFlasherService()
        {
            var cardConnectionService = new SerialConnectionService();
            _flashTransferService = new FlashTransferService(cardConnectionService);
            _flashCardDetector = new CardDetector();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _flashTransferService.RegisterLogCallback(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback)
        {
            _flashTransferCallback = flashTransferCallback;

            _flashTransferService.RegisterFlashTransferCallback(flashTransferCallback);
        }

        /// <summary>
        /// There are three outcomes. If a card is found and the file exists, the file is sent. If
        /// no card is found, the result is NoHyperBoyFound whatever the path. If a card is found
        /// but the path is missing or null, the result is FileNotFound. The search always runs
        /// first, so a bad path is only reported after it.
        /// </summary>
        public async void FlashRom(string currentRomPath)
        {
            _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.Searching);

            var flashCard = await SearchHyperBoyAsync();
            if (flashCard != null && File.Exists(currentRomPath))
                await TransferFile(currentRomPath, flashCard);
            // Hyper Boy not found
            else if (flashCard == null)
                _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.NoHyperBoyFound);
            // File not found
            else
                _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.FileNotFound);
        }

        private async Task TransferFile(string currentRomPath, FlashCard flashCard)
        {
            await Task.Run(() =>
                _flashTransferService.SendFile(currentRomPath, flashCard.ComPort, false, true, false));
        }

        private async Task<FlashCard> SearchHyperBoyAsync()
        {
            FlashCard result = null;

            // The lambda writes the captured local, so result is the first Gbfc card found, or
            // null when there is none.
            await Task.Run(() => result = _flashCardDetector.DetectFlashCards(false).FirstOrDefault(x => x.CardType == FlashCardType.Gbfc));

            return result;
        }
    }
}
