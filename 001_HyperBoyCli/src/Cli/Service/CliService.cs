/*
 * Reads the command-line argument list and runs one action: flash a ROM, send, receive or clear a
 * save file, print the version, or print help. ProcessCommand tests the argument sets in a fixed
 * order and runs the first one that matches. Any list that matches none of them, including a bad
 * path or a missing port, falls through to the help text, which ends the process. An option is
 * found by its short form or its long alternate, and its value is the argument that follows it.
 * Every transfer service is built fresh per command over one serial connection and one log
 * service, both created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HyperBoyCli.Cli.Constants;
using HyperBoyCli.FlashTransfer.Service;
using HyperBoyCli.Log.Service;
using HyperBoyCli.SaveStateTransfer.Service;
using HyperBoyCli.Serial.Service;
using Options = HyperBoyCli.Cli.Constants.Options;

namespace HyperBoyCli.Cli.Service
{
    internal class CliService
    {
        /// <summary>
        /// One serial connection object shared by every transfer service this class creates.
        /// </summary>
        private readonly SerialConnectionService _serialConnectionService;
        private readonly LogService _logService;

        public CliService()
        {
            _serialConnectionService = new SerialConnectionService();
            _logService = new LogService();
        }

        /// <summary>
        /// Each call builds a new service bound to the shared connection and attaches the console
        /// log to it. A single ProcessCommand call reaches at most one of these factories.
        /// </summary>
        private FlashTransferService GetFlashTransferService()
        {
            var flashTransferService = new FlashTransferService(_serialConnectionService);
            flashTransferService.RegisterLogCallback(_logService);
            return flashTransferService;
        }
        
        private SaveStateTransferService GetSaveStateTransmitService()
        {
            var saveStateTransmitService = new SaveStateTransferService(_serialConnectionService);
            saveStateTransmitService.RegisterLogCallback(_logService);
            return saveStateTransmitService;
        }
        
        
        private SaveStateReceiveService GetSaveStateReceiveService()
        {
            var saveStateReceiveService = new SaveStateReceiveService(_serialConnectionService);
            saveStateReceiveService.RegisterLogCallback(_logService);
            return saveStateReceiveService;
        }
        
        private SaveStateClearService GetSaveStateClearService()
        {
            var saveStateClearService = new SaveStateClearService(_serialConnectionService);
            saveStateClearService.RegisterLogCallback(_logService);
            return saveStateClearService;
        }
        
        /// <summary>
        /// The checks run in this order, so a list with both a valid -f and -sc flashes. Any failed
        /// validation, e.g. a missing port value or a path that does not exist, ends in PrintHelp
        /// rather than a specific error.
        /// </summary>
        public void ProcessCommand(List<string> args)
        {
            if (IsFlashTransferArgs(args))
            {
                ExecuteFlashTransfer(args);   
            }
            else if (IsSaveStateTransmitArgs(args))
            {
                ExecuteSaveStateTransfer(args);   
            }
            else if (IsSaveStateReceiveArgs(args))
            {
                ExecuteSaveStateReceive(args);   
            }
            else if (IsSaveStateClearArgs(args))
            {
                ExecuteSaveStateClear(args);   
            }
            else if (IsVersionArgs(args))
            {
                ShowVersion();
            }
            else
            {
                PrintHelp();
            }
        }

        /// <summary>
        /// Ends the process with exit code 1 straight after printing.
        /// </summary>
        private void ShowVersion()
        {
            PrintCurrentVersion();
            Environment.Exit(1);
        }

        private void PrintCurrentVersion()
        {
            // Reads the version of the assembly that contains this class.
            Console.WriteLine("HyperBoyCli Version: " + this.GetType().Assembly.GetName().Version);
        }

        /// <summary>
        /// Port and path are read without further checks because IsFlashTransferArgs has already
        /// confirmed that both have values and that the file exists.
        /// </summary>
        private void ExecuteFlashTransfer(List<string> args)
        {
            var port = GetValue(Options.Port, args);
            var filePath = GetValue(Options.FlashTransfer, args);
            var isVerbose = ContainsOption(Options.Verbose, args);
            // Fast speed is the default; -s turns it off.
            var useFastMode = !ContainsOption(Options.Slow, args);
            
            // The final true makes the service end the process when the transfer finishes or
            // fails.
            GetFlashTransferService().SendFile(filePath, port, isVerbose, useFastMode, true);
        }
        
        /// <summary>
        /// Checks run left to right and stop at the first failure. ContainsOptionWithValue comes
        /// first, so GetValue is non-null before EndsWith runs. The ".vb" test is case-sensitive,
        /// and the file is read for its size only after File.Exists passes.
        /// </summary>
        private bool IsFlashTransferArgs(List<string> args)
        {
            return !HasNoArgs(args) 
                   && ContainsOptionWithValue(Options.FlashTransfer, args) 
                   && GetValue(Options.FlashTransfer, args).EndsWith(".vb") 
                   && File.Exists(GetValue(Options.FlashTransfer, args)) 
                   && IsRomCorrectSize(GetValue(Options.FlashTransfer, args))
                   && ContainsOptionWithValue(Options.Port, args);
        }

        /// <summary>
        /// Reads the whole file just to measure it. For example, 2048 bytes passes, while 2000
        /// bytes leaves a remainder of 976 and fails.
        /// </summary>
        private bool IsRomCorrectSize(string filePath)
        {
            return File.ReadAllBytes(filePath).Length % 1024 == 0;
        }

        /// <summary>
        /// Save sends take no speed option; only the path, the port and -l are read.
        /// </summary>
        private void ExecuteSaveStateTransfer(List<string> args)
        {
            var port = GetValue(Options.Port, args);
            var filePath = GetValue(Options.SaveStateTransfer, args);
            var isVerbose = ContainsOption(Options.Verbose, args);
            
            GetSaveStateTransmitService().TransferFile(filePath, port, isVerbose, true);
        }

        /// <summary>
        /// Unlike the flash check, there is no extension or size test here. A send needs only an
        /// existing file after -ss or -savesend plus a port value.
        /// </summary>
        private bool IsSaveStateTransmitArgs(List<string> args)
        {
            var filePath = GetValue(Options.SaveStateTransfer, args);
            return !HasNoArgs(args) 
                   && ContainsOptionWithValue(Options.SaveStateTransfer, args) 
                   && File.Exists(filePath) 
                   && ContainsOptionWithValue(Options.Port, args);
        }

        private void ExecuteSaveStateReceive(List<string> args)
        {
            var port = GetValue(Options.Port, args);
            var filePath = GetValue(Options.SaveStateReceive, args);
            var isVerbose = ContainsOption(Options.Verbose, args);
            
            GetSaveStateReceiveService().ReceiveFile(filePath, port, isVerbose, true);
        }

        /// <summary>
        /// The target file need not exist yet, so only the presence of values after -sr and after
        /// the port option is checked.
        /// </summary>
        private bool IsSaveStateReceiveArgs(List<string> args)
        {
            return !HasNoArgs(args)
                   && ContainsOptionWithValue(Options.SaveStateReceive, args)
                   && ContainsOptionWithValue(Options.Port, args);
        }

        private void ExecuteSaveStateClear(List<string> args)
        {
            var port = GetValue(Options.Port, args);
            var isVerbose = ContainsOption(Options.Verbose, args);
            
            GetSaveStateClearService().ClearSaveState(port, isVerbose, true);
        }

        /// <summary>
        /// -sc takes no value, so only its presence is tested; a port value is still required.
        /// </summary>
        private bool IsSaveStateClearArgs(List<string> args)
        {
            return !HasNoArgs(args) 
                   && ContainsOption(Options.SaveStateClear, args) 
                   && ContainsOptionWithValue(Options.Port, args);
        }

        /// <summary>
        /// -v needs no port. It is tested after the four transfer checks, so a valid transfer
        /// command that also carries -v runs the transfer.
        /// </summary>
        private static bool IsVersionArgs(List<string> args)
        {
            return !HasNoArgs(args) 
                   && ContainsOption(Options.Version, args);
        }

        /// <summary>
        /// Matches whole arguments only, so -s does not match -ss, -sr or -sc.
        /// </summary>
        private static bool ContainsOption(string command, List<string> args)
        {
            return args.Contains(command) || args.Contains(Options.GetAltCommand(command));
        }
        
        /// <summary>
        /// The value is rejected when it starts with "-". For example, in "-f -p COM4" the option
        /// -f gets "-p" as its value, which fails here.
        /// </summary>
        private static bool ContainsOptionWithValue(string command, List<string> args)
        {
            string value = GetValue(command, args);
            return value != null && !value.StartsWith("-");
        }

        /// <summary>
        /// Returns the trimmed argument after the option. It returns null when the option is absent
        /// or is the last argument: for the lone argument "-p", commandIndex is 0 and valueIndex 1
        /// equals Count 1, so the result is null.
        /// </summary>
        private static string GetValue(string command, List<string> args)
        {
            int commandIndex = GetIndexOfCommand(command, args);
            int valueIndex = commandIndex + 1;
            if (commandIndex >= 0 && valueIndex < args.Count)
            {
                return args[valueIndex].Trim();
            }

            return null;
        }

        /// <summary>
        /// The first occurrence of the short form wins. The long alternate is searched only when
        /// the short form is absent, and -1 means neither was found.
        /// </summary>
        private static int GetIndexOfCommand(string command, List<string> args)
        {
            var commandIndex = args.IndexOf(command);
            
            if (commandIndex < 0)
            {
                var altCommand = Options.GetAltCommand(command);
                commandIndex = args.IndexOf(altCommand);
            }

            return commandIndex;
        }
        
        /// <summary>
        /// Prints the version, the description and each command's usage block, then ends the
        /// process with exit code 1.
        /// </summary>
        private void PrintHelp()
        {
            PrintCurrentVersion();
            PrintDescription();
            PrintThisHelp();
            PrintVersionHelp();
            PrintFlashTransferHelp();
            PrintSaveStateClearHelp();
            PrintSaveStateReceiveHelp();
            PrintSaveStateTransferHelp();
            Environment.Exit(1);
        }

        private static void PrintDescription()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("HyperBoyCli is a support tool for the HyperBoy. It is intended to be used by homebrew developers. While the HyperBoy is developed by RalveRia this application is developed by pelreZo. You can support pelreZo on https://www.patreon.com/pelreZo. Special Thanks goes to all existing Patreon supporters, especially Alex Sample, Jordan Example and Casey Placeholder.");
            Console.WriteLine();
        }
        
        private static void PrintThisHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("print this help");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText(Options.Help, false, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.Help);
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.Help);
        }

        private static void PrintVersionHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("print version:");
            Console.WriteLine("  prints the current application version");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText(Options.Version, false, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.Version);
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.Version);
        }
        
        private static void PrintFlashTransferHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("flash a ROM:");
            Console.WriteLine("  sends a ROM to the HyperBoy flash");
            Console.WriteLine();
            Console.WriteLine("parameters");
            // The file and port options are required and take values; -l and -s are optional flags
            // with no value.
            Console.WriteLine(GetOptionText(Options.FlashTransfer, false, true));
            Console.WriteLine(GetOptionText(Options.Port, false, true));
            Console.WriteLine(GetOptionText(Options.Verbose, true, false));
            Console.WriteLine(GetOptionText(Options.Slow, true, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.FlashTransfer + " <filepath> " + Options.Port + " <port> [" + Options.Verbose + "] [" + Options.Slow + "] ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.FlashTransfer + " build/output.vb " + Options.Port + " COM4 ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.FlashTransfer + " build/output.vb " + Options.Port + " COM4 " + Options.Verbose + " " + Options.Slow + " ");
        }

        private static void PrintSaveStateReceiveHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("receive savefile:");
            Console.WriteLine("  receives savefile from the HyperBoy. User .sr for HyperBoy format. Use .sav for mednafen format.");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText(Options.SaveStateReceive, false, true));
            Console.WriteLine(GetOptionText(Options.Port, false, true));
            Console.WriteLine(GetOptionText(Options.Verbose, true, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.SaveStateReceive + " <filepath> " + Options.Port + " <port> [" + Options.Verbose + "] ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateReceive + " save.sr " + Options.Port + " COM4 ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateReceive + " save.sr " + Options.Port + " COM4 " + Options.Verbose + " ");
        }

        private static void PrintSaveStateClearHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("clear savefile:");
            Console.WriteLine("  clears savefile from the HyperBoy");
            Console.WriteLine();
            Console.WriteLine("parameters");
            // -sc is listed without a value, matching IsSaveStateClearArgs, which only checks its
            // presence.
            Console.WriteLine(GetOptionText(Options.SaveStateClear, false, false));
            Console.WriteLine(GetOptionText(Options.Port, false, true));
            Console.WriteLine(GetOptionText(Options.Verbose, true, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.SaveStateClear + " " + Options.Port + " <port> [" + Options.Verbose + "] ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateClear + " " + Options.Port + " COM4 ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateClear + " " + Options.Port + " COM4 " + Options.Verbose + " ");
        }

        private static void PrintSaveStateTransferHelp()
        {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("send savefile:");
            Console.WriteLine("  sends savefile to the HyperBoy. Must be 32kb .sr (HyperBoy) or 64kb .sav (Mednafen) format");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText(Options.SaveStateTransfer, false, true));
            Console.WriteLine(GetOptionText(Options.Port, false, true));
            Console.WriteLine(GetOptionText(Options.Verbose, true, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " " + Options.SaveStateTransfer + " <filepath> " + Options.Port + " <port> [" + Options.Verbose + "] ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateTransfer + " save.sr " + Options.Port + " COM4 ");
            Console.WriteLine("example: " + GetApplicationName() + " " + Options.SaveStateTransfer + " save.sr " + Options.Port + " COM4 " + Options.Verbose + " ");
        }

        /// <summary>
        /// A fixed literal used in the syntax and example lines, whatever the executable file is
        /// called.
        /// </summary>
        private static string GetApplicationName()
        {
            return "hbcli";
        }

        private static void PrintLongLine()
        {
            Console.WriteLine("------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Builds one help line. For example, -f with isValueExpected gives "  -f|--flash\tFlash a
        /// file. Expects a value."; the alternate and the tab appear only when an alternate exists.
        /// </summary>
        private static string GetOptionText(string option, bool isOptional, bool isValueExpected)
        {
            var text = "  " + option;
            var description = Options.GetDescription(option);
            var altOption = Options.GetAltCommand(option);
            if (!String.IsNullOrWhiteSpace(altOption))
            {
                text = text + "|" + altOption + "\t"; 
            }

            text = text + description;
            if (isOptional)
            {
                text = text +" Parameter is optional.";   
            }

            if (isValueExpected)
            {
                text = text +" Expects a value.";   
            }
            return text;
        }
        
        /// <summary>
        /// Treats a null list the same as an empty one.
        /// </summary>
        private static bool HasNoArgs(List<string> args)
        {
            return args == null || args.Count == 0;
        }
    }
}
