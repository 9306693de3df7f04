/*
 * Performs a save-file send: it looks for a connected card of type Gbfc, then passes the file and
 * that card's COM port to the save-state transfer service over a serial connection. Detection and
 * transfer both run on the thread pool, and status goes to the single registered progress
 * callback, which the transfer service also receives.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FlashCardDetector;
using FlashCardDetector.Identification.Model;
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.SaveStateTransfer.Service;
using HyperBoyCli.Serial.Service;

namespace HyperBoyFlasher.SaveFileSender.Service
{
    internal class SendSaveStateService
    {
        private readonly SaveStateTransferService _saveStateTransferService;
        private readonly CardDetector _flashCardDetector;
        private IFlashTransferCallback _flashTransferCallback;
        
        public SendSaveStateService()
        {
            var serialConnectionService = new SerialConnectionService();
            _saveStateTransferService = new SaveStateTransferService(serialConnectionService);

            _flashCardDetector = new CardDetector();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback)
        {
            _saveStateTransferService.RegisterLogCallback(logOutputCallback);            
        }
        
        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback)
        {
            // RegisterFlashTransferCallback has to be called before SendSaveFile, which reports
            // through this field at once.
            _flashTransferCallback = flashTransferCallback;
            _saveStateTransferService.RegisterFlashTransferCallback(flashTransferCallback);
        }

        public async void SendSaveFile(string filePath)
        {
            // Reported synchronously before the first await, so the callback receives it before
            // the search starts.
            _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.Searching);

            var card = await SearchHyperBoyAsync();
            // The card search runs first, so FileNotFound is reported only when a card was found;
            // finding no card gives NoHyperBoyFound whatever the file.
            if (card != null && File.Exists(filePath))
            {
                await TransferFile(filePath, card);
            }
            else if(card == null)
            {
                _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.NoHyperBoyFound);
            }
            else
            {
                _flashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress.FileNotFound);
            }
        }

        private async Task TransferFile(string filePath, FlashCard flashCard)
        {
            // The blocking transfer runs on the thread pool; any progress it reports goes through
            // the callback registered with the transfer service, not through this method.
            await Task.Run(() =>
            {
                _saveStateTransferService.TransferFile(filePath, flashCard.ComPort, false, false);
            });
        }

        private async Task<FlashCard> SearchHyperBoyAsync()
        {
            FlashCard result = null;
            await Task.Run(() =>
            {
                // Picks the first detected card of type Gbfc, the HyperBoy; others are ignored and
                // none found leaves the result null.
                result = _flashCardDetector.DetectFlashCards(false).FirstOrDefault(x => x.CardType == FlashCardType.Gbfc);
            });
            // result is set inside the lambda and is read only after the await has completed.
            return result;
        }
    }
}
