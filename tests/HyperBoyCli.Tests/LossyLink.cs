/*
 * Wraps the pseudo-terminal's master stream and passes reads through unchanged. A Write whose
 * bytes form exactly the chosen reply is swallowed once. After that drop _replyToLose is null, so
 * every later write goes through, including a repeat of the same reply. StartDevice runs the
 * device on a background thread, so the thread ends along with the test process.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using HyperBoyDevice;

namespace HyperBoyCli.Tests
{
    /// <summary>
    /// Carries the stand-in's device, run inside the test, on a link that loses the device's first
    /// reply of one kind, as a noisy cable does.
    /// </summary>
    internal sealed class LossyLink : Stream
    {
        private readonly Stream _stream;
        private string _replyToLose;

        private LossyLink(Stream stream, string replyToLose)
        {
            _stream = stream;
            _replyToLose = replyToLose;
        }

        public static void StartDevice(string portPath, string firmwareVersion, string replyToLose)
        {
            var link = new LossyLink(PseudoTerminal.Open(portPath), replyToLose);
            new Thread(new Device(portPath, firmwareVersion, link).Run) {IsBackground = true}.Start();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The match is made on a single Write call. A reply split across several writes, or
            // joined with other bytes, is not dropped.
            if (Encoding.ASCII.GetString(buffer, offset, count) == _replyToLose)
            {
                _replyToLose = null;
                return;
            }

            _stream.Write(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);
        public override void Flush() => _stream.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length, Position, Seek and SetLength all throw, because the link is a serial-like stream
        /// with no position.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
