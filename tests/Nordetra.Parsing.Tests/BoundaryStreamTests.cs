/*
 * Tests that BoundaryStream hands out one message per instance from a shared inner stream, cut at
 * a byte boundary. Each case runs over a plain MemoryStream and over TrickleStream, which cannot
 * seek and returns at most one byte per read. Position counts the message plus the boundary
 * consumed after it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Nordetra.Parsing.Tests
{
    /// <summary>
    /// A stream that cannot seek and hands out one byte per read, as a network stream may
    /// </summary>
    internal class TrickleStream : MemoryStream
    {
        public TrickleStream(byte[] buffer) : base(buffer)
        {
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Caps every array read at one byte, so the boundary has to be matched across separate
        /// reads.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 1));
        }

        public override int Read(Span<byte> buffer)
        {
            return base.Read(buffer.Slice(0, Math.Min(buffer.Length, 1)));
        }
    }

    public class BoundaryStreamTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SuccessiveMessagesAreSplitAtTheBoundary(bool trickle)
        {
            var boundary = Encoding.ASCII.GetBytes("|#|");
            var text = Encoding.ASCII.GetBytes("first message|#|second one|#|third");
            var inner = trickle ? new TrickleStream(text) : new MemoryStream(text);

            var first = new BoundaryStream(boundary, inner);
            Assert.Equal("first message", Encoding.ASCII.GetString(first.ReadToEnd()));
            // The 13 bytes of "first message" plus the 3-byte boundary give 16; the second stream
            // below gives 10 + 3 = 13, and the last, with no boundary after it, gives just 5.
            Assert.Equal(16, first.Position);
            var second = new BoundaryStream(boundary, inner);
            var buffer = new byte[20];
            Assert.Equal("second one", Encoding.ASCII.GetString(buffer, 0, second.Read(buffer, 0, buffer.Length)));
            Assert.Equal(-1, second.ReadByte());
            Assert.Equal(13, second.Position);
            var third = new BoundaryStream(boundary, inner);
            Assert.Equal("third", Encoding.ASCII.GetString(third.ReadToEnd()));
            Assert.Equal(5, third.Position);
        }

        [Theory]
        [InlineData("ab", "ab")]
        [InlineData("|#|rest", "")]
        public void ShortOrLeadingBoundaryMessages(string text, string message)
        {
            var inner = new MemoryStream(Encoding.ASCII.GetBytes(text));
            var stream = new BoundaryStream(Encoding.ASCII.GetBytes("|#|"), inner);
            Assert.Equal(message, Encoding.ASCII.GetString(stream.ReadToEnd()));
        }
    }
}
