// Stands in for the HyperBoy device: opens the pseudo-terminal that hbcli takes for the cart's serial port.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HyperBoyDevice
{
    internal static class PseudoTerminal
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        /// <summary>
        /// Opens a raw pseudo-terminal pair and links portPath to its slave side. The slave stays
        /// open here, so the link survives the program closing and reopening the port.
        /// </summary>
        public static Stream Open(string portPath)
        {
            if (openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            }

            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            File.Delete(portPath);
            File.CreateSymbolicLink(portPath, Marshal.PtrToStringAnsi(ptsname(master)));
            return new FileStream(new SafeFileHandle((IntPtr) master, true), FileAccess.ReadWrite, 1);
        }
    }
}
