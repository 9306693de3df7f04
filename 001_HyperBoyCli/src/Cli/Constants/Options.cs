/*
 * Holds the command-line option spellings and maps each short option to a long alternate and to a
 * one-line help description. The command parser looks an option up by its short form and checks
 * the alternate when the short form is absent. The help printer builds its parameter lines from
 * both maps.
 */
using System.Collections.Generic;

namespace HyperBoyCli.Cli.Constants
{
    internal class Options
    {
        public const string FlashTransfer = "-f";
        private const string FlashTransferLong = "--flash";

        public const string SaveStateTransfer = "-ss";
        public const string SaveStateTransferLong = "-savesend";

        public const string SaveStateReceive = "-sr";
        public const string SaveStateReceiveLong = "-saverecv";

        public const string SaveStateClear = "-sc";
        public const string SaveStateClearLong = "-saveclr";

        public const string Port = "-p";
        private const string PortLong = "--port";

        public const string Verbose = "-l";
        private const string VerboseLong = "--log";

        public const string Slow = "-s";
        private const string SlowLong = "--slow";

        public const string Version = "-v";
        private const string VersionLong = "--version";

        public const string Help = "-h";
        private const string HelpLong = "--help";
        
        /// <summary>
        /// Keyed by short form only, so a lookup that starts from an alternate such as "--port"
        /// finds no entry.
        /// </summary>
        private static readonly Dictionary<string, string> CommandMap = new Dictionary<string, string>
        {
            {FlashTransfer, FlashTransferLong},
            {SaveStateTransfer, SaveStateTransferLong},
            {SaveStateReceive, SaveStateReceiveLong},
            {SaveStateClear, SaveStateClearLong},
            {Port, PortLong},
            {Verbose, VerboseLong},
            {Slow, SlowLong},
            {Version, VersionLong},
            {Help, HelpLong}
        };

        /// <summary>
        /// Has the same keys as CommandMap, so every option printed in help gets both an alternate
        /// and a description.
        /// </summary>
        private static readonly Dictionary<string, string> DescriptionMap = new Dictionary<string, string>
        {
            {FlashTransfer, "Flash a file."},
            {SaveStateTransfer, "Send savefile."},
            {SaveStateReceive, "Receive savefile."},
            {SaveStateClear, "Clear savefile."},
            {Port, "Sets the com-port."},
            {Verbose, "Activates full log mode. This will slow down the file transfer."},
            {Version, "Outputs current application version."},
            {Slow, "Activates slow connection speed."},
            {Help, "Print this help."}
        };
        
        /// <summary>
        /// Returns null for any key outside the map, e.g. "-x" or "--port". Callers then search the
        /// argument list for null, which matches no argument given on the command line.
        /// </summary>
        public static string GetAltCommand(string command)
        {
            if (CommandMap.ContainsKey(command))
            {
                return CommandMap[command];
            }

            return null;
        }
        
        /// <summary>
        /// Returns an empty string rather than null, so help lines built by concatenation need no
        /// null check.
        /// </summary>
        public static string GetDescription(string command)
        {
            if (DescriptionMap.ContainsKey(command))
            {
                return DescriptionMap[command];
            }

            return "";
        }
    }
}
