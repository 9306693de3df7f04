// Stands in for the HyperBoy device: `HyperBoyDevice <port-path> [firmware-version]` makes port-path a
// serial port that answers as a HyperBoy with that firmware ("2.0" when none is given).
using System;

namespace HyperBoyDevice
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: HyperBoyDevice <port-path> [firmware-version]");
                return;
            }

            var firmwareVersion = args.Length > 1 ? args[1] : "2.0";
            var stream = PseudoTerminal.Open(args[0]);
            Console.WriteLine("HyperBoy stand-in (firmware " + firmwareVersion + ") listening on " + args[0]);
            new Device(args[0], firmwareVersion, stream).Run();
        }
    }
}
