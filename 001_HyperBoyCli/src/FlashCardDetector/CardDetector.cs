using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using FlashCardDetector.Identification.Model;
using FlashCardDetector.Util;
using HyperBoyCli.Serial.Service;

namespace FlashCardDetector
{
    /// <summary>
    /// Asks every serial port for &lt;IHB&gt; and keeps the ports that answer with a firmware version.
    /// </summary>
    public class CardDetector
    {
        /// <summary>
        /// Same rate FirmwareFlasherService uses, so a detected card can be flashed without
        /// changing settings.
        /// </summary>
        private const int BaudRateSlow = 115200;

        /// <summary>
        /// Ports are probed one after another, each with its own connection. In verbose mode every
        /// port is printed, including those whose version is null.
        /// </summary>
        public List<FlashCard> DetectFlashCards(bool isVerbose)
        {
            var flashCards = new List<FlashCard>();
            foreach (var comPort in SerialPort.GetPortNames())
            {
                var firmwareVersion = IdentifyHyperBoy(comPort);
                if (isVerbose)
                {
                    Console.WriteLine("> Port " + comPort + " FW: " + firmwareVersion);
                }

                // A port that can't be opened or whose reply lacks either marker gives null and is
                // left out.
                if (firmwareVersion != null)
                {
                    flashCards.Add(new FlashCard {ComPort = comPort, CardType = FlashCardType.Gbfc});
                }
            }

            return flashCards;
        }

        /// <summary>
        /// Returns the version text between the markers, or null.
        /// </summary>
        private static string IdentifyHyperBoy(string comPort)
        {
            var serialConnectionService = new SerialConnectionService();
            serialConnectionService.ConnectWithoutEvents(comPort, BaudRateSlow, false);
            if (!serialConnectionService.IsConnected())
            {
                return null;
            }

            // Gives the device a second after the port opens, as the transfer services do.
            Thread.Sleep(1000);
            var response = serialConnectionService.SendTextSync("<IHB>", 1000);
            // Disconnects before parsing, so the port is free for the next probe or for the
            // flasher.
            serialConnectionService.Disconnect();
            return FirmwareVersionUtil.GetFirmwareVersionFromResponse(response, "<!IHB", "!>");
        }
    }
}
