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
        [Fact]
        public void SuccessiveMessagesAreSplitAtTheBoundary()
        {
            var boundary = Encoding.ASCII.GetBytes("|#|");
            var inner = new MemoryStream(Encoding.ASCII.GetBytes("first message|#|second one|#|"));

            var first = new BoundaryStream(boundary, inner);
            Assert.Equal("first message", Encoding.ASCII.GetString(first.ReadToEnd()));
            var second = new BoundaryStream(boundary, inner);
            var buffer = new byte[20];
            Assert.Equal("second one", Encoding.ASCII.GetString(buffer, 0, second.Read(buffer, 0, buffer.Length)));
            Assert.Equal(-1, second.ReadByte());
        }
    }
}
