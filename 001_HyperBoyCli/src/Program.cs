/*
 * Entry point that passes the command-line arguments, as a list, to CliService and then blocks on
 * a key press.
 */
using System.Linq;
using HyperBoyCli.Cli.Service;

namespace HyperBoyCli
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var cliService = new CliService();
            cliService.ProcessCommand(args.ToList());

            // Keep console open
            System.Console.ReadKey();
        }
    }
}
