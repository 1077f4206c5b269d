using System;
using System.Collections.Generic;
using System.IO;

namespace Nordetra.Parsing.Mime
{
    /// <summary>
    /// A read-only stream wrapper that decodes quoted-printable content as it is read
    /// </summary>
    /// <para>
    /// "=XX" (two hex digits, either case) becomes that byte, and a soft line break ("=" at the
    /// end of a line) is dropped. Every other byte passes through unchanged.
    /// </para>
    public class QuotedPrintableStream : Stream
    {
        #region Fields and Properties
        /// <summary>
        /// The wrapped stream is never closed by this wrapper; the caller keeps ownership of it.
        /// </summary>
        private Stream _innerStream;
        /// <summary>
        /// Bytes read ahead after an "=" that turned out not to start an escape; they are returned
        /// before anything else is read from the inner stream.
        /// </summary>
        private Stack<int> _pending = new Stack<int>();
        #endregion
        #region Construction
        /// <summary>
        /// Returns a new quoted-printable decoding stream
        /// </summary>
        public QuotedPrintableStream(Stream innerStream)
        {
            _innerStream = innerStream;
        }
        #endregion
        #region Implementation
        private int next()
        {
            return _pending.Count > 0 ? _pending.Pop() : _innerStream.ReadByte();
        }

        private static int hexValue(int c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }
        #endregion
        #region Stream Implementation
        /// <summary>
        /// Boolean var - stream supports reading
        /// </summary>
        public override bool CanRead
        {
            get { return _innerStream.CanRead; }
        }

        /// <summary>
        /// Boolean var - stream does not support seeking.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Boolean var - stream does not support writing.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// No-op
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// does not support this operation
        /// </summary>
        public override long Length
        {
            get { throw new NotSupportedException("This stream does not support seek operations."); }
        }

        /// <summary>
        /// does not support this operation
        /// </summary>
        public override long Position
        {
            get { throw new NotSupportedException("This stream does not support seek operations."); }
            set { throw new NotSupportedException("This stream does not support seek operations."); }
        }

        /// <summary>
        /// Reads one decoded byte from the stream
        /// </summary>
        public override int ReadByte()
        {
            while (true)
            {
                int b = next();
                if (b != '=')
                {
                    return b;
                }

                int c1 = next();
                if (c1 == '\n')
                {
                    continue;
                }
                int c2 = next();
                if (c1 == '\r' && c2 == '\n')
                {
                    continue;
                }

                int high = hexValue(c1), low = hexValue(c2);
                if (high >= 0 && low >= 0)
                {
                    return high * 16 + low;
                }

                // not an escape: the "=" passes through and the two bytes after it are read again
                _pending.Push(c2);
                _pending.Push(c1);
                return b;
            }
        }

        /// <summary>
        /// Reads a set of decoded bytes from the stream
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var i = 0;
            int c;
            while (i < count && (c = ReadByte()) != -1)
            {
                buffer[offset + i++] = (byte)c;
            }
            return i;
        }

        /// <summary>
        /// does not support this operation
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("This stream does not support seek operations.");
        }

        /// <summary>
        /// does not support this operation
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException("This stream does not support resize operations.");
        }

        /// <summary>
        /// does not support this operation
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("This stream does not support write operations.");
        }
        #endregion
    }
}
