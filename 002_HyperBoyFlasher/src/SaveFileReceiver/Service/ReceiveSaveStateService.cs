/*
 * Finds a connected card of type Gbfc and receives its save data into a given file path over the
 * card's COM port. Detection and transfer each run through Task.Run. The registered
 * IFlashTransferCallback is kept for the states this class reports itself and is also handed to
 * SaveStateReceiveService. RegisterFlashTransferCallback must come before ReceiveSaveFile, and
 * each instance has its own serial connection and card detector.
 */
using System.Linq;
using System.Threading.Tasks;
using FlashCardDetector;
using FlashCardDetector.Identification.Model;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Service;
using HyperBoyCli.SaveStateTransfer.Service;

namespace HyperBoyFlasher.SaveFileReceiver.Service
{
    internal class ReceiveSaveStateService
    {
        private readonly SaveStateReceiveService _saveStateReceiveService;
        private readonly CardDetector _flashCardDetector;

        private IFlashTransferCallback _flashTransferCallback;

        public ReceiveSaveStateService()
        {
            var cardConnectionService = new SerialConnectionService();
            _saveStateReceiveService = new SaveStateReceiveService(cardConnectionService);
            _flashCardDetector = new CardDetector();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _saveStateReceiveService.RegisterLogCallback(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback)
        {
            _flashTransferCallback = flashTransferCallback;

            _saveStateReceiveService.RegisterFlashTransferCallback(flashTransferCallback);
        }

        /// <summary>
        /// Only two outcomes are decided here: a found card starts the receive with the path
        /// unchecked, and no card gives NoHyperBoyFound. This class never sends states such as
        /// LegacyFirmware.
        /// </summary>
        public async void ReceiveSaveFile(string filePath)
        {
            _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.Searching);

            var flashCard = await SearchHyperBoyAsync();
            if (flashCard != null)
                await TransferFile(filePath, flashCard);
            // Hyper Boy not found
            else
                _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.NoHyperBoyFound);
        }

        private async Task TransferFile(string filePath, FlashCard flashCard)
        {
            await Task.Run(() =>
                _saveStateReceiveService.ReceiveFile(filePath, flashCard.ComPort, false, false));
        }

        private async Task<FlashCard> SearchHyperBoyAsync()
        {
            FlashCard result = null;

            // The lambda writes the captured local, so result is the first Gbfc card, or null when
            // none is detected.
            await Task.Run(() => result = _flashCardDetector.DetectFlashCards(false).FirstOrDefault(x => x.CardType == FlashCardType.Gbfc));

            return result;
        }
    }
}
