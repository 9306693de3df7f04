using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace HyperBoyCli.Tests
{
    /// <summary>
    /// Starts the HyperBoy stand-in from stubs/ on a port link in a temporary folder (inside the
    /// test, on a LossyLink, when a reply is to be lost), and runs the built hbcli against it as a
    /// user does: in a terminal (script), with its input kept open.
    /// </summary>
    internal sealed class DeviceStandIn : IDisposable
    {
        /// <summary>
        /// Stays null when the lossy link is used, which is why Dispose uses null-conditional
        /// calls.
        /// </summary>
        private readonly Process _process;

        public string Folder { get; }
        public string PortPath => PathOf("port");
        public string RomPath => PortPath + ".rom";
        public string SaveRamPath => PortPath + ".sram";

        public DeviceStandIn(string firmwareVersion = "2.0", byte[] saveRam = null, string replyToLose = null)
        {
            Folder = Directory.CreateTempSubdirectory("hyperboy").FullName;
            // Written before the device is started, so the file is in place from the device's
            // first moment.
            if (saveRam != null)
            {
                File.WriteAllBytes(SaveRamPath, saveRam);
            }

            if (replyToLose != null)
            {
                LossyLink.StartDevice(PortPath, firmwareVersion, replyToLose);
                // The in-process device runs on a background thread and has no Process to kill.
                return;
            }

            _process = Process.Start(new ProcessStartInfo("dotnet", new[] {BuiltFile("HyperBoyDevice.dll"), PortPath, firmwareVersion})
            {
                RedirectStandardOutput = true
            });
            // Program prints this line only after PseudoTerminal.Open has made the port link, so
            // the constructor returns once the link exists. The rest of the output is read
            // asynchronously so that the redirected pipe is drained.
            _process.StandardOutput.ReadLine();
            _process.StandardOutput.ReadToEndAsync();
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public string WriteFile(string name, byte[] bytes)
        {
            File.WriteAllBytes(PathOf(name), bytes);
            return PathOf(name);
        }

        public static string RunHbcli(params string[] args)
        {
            return RunHbcli(out _, args);
        }

        public static string RunHbcli(out int exitCode, params string[] args)
        {
            // script -c takes a single shell command string, so each argument is wrapped in single
            // quotes.
            var command = string.Join(" ", new[] {"dotnet", BuiltFile("hbcli.dll")}.Concat(args).Select(x => "'" + x + "'"));
            // script -q -e -c runs the command inside a pseudo-terminal and returns the command's
            // exit code, and /dev/null receives the typescript. Standard input is redirected but
            // never written, so hbcli's input stays open.
            using var process = Process.Start(new ProcessStartInfo("script", new[] {"-qec", command, "/dev/null"})
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            var output = process.StandardOutput.ReadToEndAsync();
            // The limit is two minutes. On a timeout the whole process tree is killed, so ExitCode
            // then comes from the kill and not from hbcli.
            if (!process.WaitForExit(120000))
            {
                process.Kill(true);
                process.WaitForExit();
            }

            exitCode = process.ExitCode;
            return output.Result;
        }

        public static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            Random.Shared.NextBytes(bytes);
            return bytes;
        }

        private static string BuiltFile(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, name);
        }

        public void Dispose()
        {
            _process?.Kill(true);
            _process?.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
