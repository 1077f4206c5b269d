using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Nordetra.Parsing
{
    /// <summary>
    /// A stream wrapper that separates messages in a single stream by a boundary
    /// </summary>
    /// <para>
    /// This stream allows you to wrap a stream that contains one or more messages
    /// serialized into it.
    /// </para>
    public class BoundaryStream : Stream
    {
        #region Fields and Properties
        /// <summary>
        /// The wrapped stream is never closed by this wrapper; the caller keeps ownership of it.
        /// </summary>
        private Stream _innerStream;
        private byte[] _boundaryBytes;
        private bool _closed;
        /// <summary>
        /// -1 means the first window has not been filled yet; readToBoundary uses it to decide
        /// whether to prime the buffer.
        /// </summary>
        private int _len = -1;
        private int _pos;
        private IEnumerator<byte> _reader;
        #endregion
        #region Construction
        /// <summary>
        /// Returns a new boundary stream
        /// </summary>
        public BoundaryStream(byte[] boundary, Stream innerStream)
        {
            _boundaryBytes = boundary;
            initialize(innerStream);
        }
        #endregion
        #region Implementation
        private void initialize(Stream innerStream)
        {
            if (_innerStream != null)
            {
                throw new InvalidOperationException("Reader is already initialized");
            }

            _innerStream = innerStream;
            // The iterator is lazy, so nothing is read from the inner stream until the first
            // ReadByte or Read call.
            _reader = readToBoundary().GetEnumerator();
        }

        /// <summary>
        /// Compares a1 as a ring buffer starting at position against a2 from index zero. For length
        /// 4 and position -1, the start becomes 3, so a1[3],a1[0],a1[1],a1[2] are compared with
        /// a2[0..3].
        /// </summary>
        private bool areEqual(byte[] a1, byte[] a2, int position = 0)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }

            // if position is negative then set the position to the end of the array minus the number.
            if (position < 0)
            {
                position = a1.Length + position;
            }

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[(i + position) % a1.Length] != a2[i % a1.Length])
                {
                    return false;
                }
            }
            return true;
        }

        private IEnumerable<byte> readToBoundary()
        {
            // The buffer is a sliding window exactly as long as the boundary, so each byte is
            // yielded only after boundary-length more bytes have been read behind it.
            byte[] buffer = new byte[_boundaryBytes.Length];
            if (_len == -1)
            {
                // The window is filled until it is full or the inner stream ends, so short reads,
                // for example from a network stream, do not end the message.
                _len = _innerStream.ReadAtLeast(buffer, buffer.Length, false);
                _pos = _len;
            }

            // A message that starts with the boundary yields no bytes.
            if (_len == buffer.Length && areEqual(buffer, _boundaryBytes))
            {
                yield break;
            }

            int current;
            while ((current = _innerStream.ReadByte()) != -1)
            {
                // _pos counts bytes taken from the inner stream, so this slot holds the oldest
                // byte in the window.
                var i = _pos % buffer.Length;
                var old = buffer[i];
                buffer[i] = (byte)current;
                // The displaced byte is yielded before the match test, so the last byte before the
                // boundary is still returned.
                yield return old;
                _pos++;
                // The window is matched with its oldest byte first: after writing slot i, the
                // oldest byte sits at i+1, which is i - length + 1 modulo length.
                if (areEqual(buffer, _boundaryBytes, i - buffer.Length + 1))
                {
                    yield break;
                }
            }

            // The inner stream ended without a boundary: the bytes still in the window end the
            // message, oldest first.
            for (int j = 0; j < _len; j++)
            {
                yield return buffer[(_pos - _len + j) % buffer.Length];
            }
        }
        #endregion
        #region Stream Implementation
        /// <summary>
        /// Boolean var - stream supports reading
        /// </summary>
        public override bool CanRead
        {
            get { return !_closed && _innerStream.CanRead; }
        }

        /// <summary>
        /// Boolean var - stream does not support seeking.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Boolean - can't use this yet
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// No-op
        /// </summary>
        /// <returns>nothing</returns>
        public override void Flush()
        {
        }

        /// <summary>
        /// Property of the stream - not implemented
        /// </summary>
        public override long Length
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// No seek support - just a getter for the current position
        /// </summary>
        public override long Position
        {
            get
            {
                return _pos;
            }
            set
            {
                throw new NotImplementedException("This stream does not support seek operations.");
            }
        }

        /// <summary>
        /// Reads a byte from the stream
        /// </summary>
        public override int ReadByte()
        {
            // Once the boundary or the end of the inner stream is reached, the iterator stays
            // finished and every later call returns -1.
            if (!_reader.MoveNext())
            {
                return -1;
            }
            return _reader.Current;
        }

        /// <summary>
        /// Reads to the end of the current message
        /// </summary>
        /// <returns>the bytes from the stream</returns>
        public byte[] ReadToEnd() {
            var buffer = new MemoryStream();
            int c;
            while ((c = ReadByte()) != -1) {
                buffer.WriteByte((byte)c);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Reads a set of bytes from the stream
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // A return value below count means the message has ended; 0 only at the end of the
            // message.
            var i = 0;
            for (var b = offset; b < offset + count; b++)
            {
                if (!_reader.MoveNext())
                {
                    break;
                }
                buffer[b] = _reader.Current;
                i++;
            }
            return i;
        }

        /// <summary>
        /// Closes the wrapper without closing the underlying stream
        /// </summary>
        public override void Close()
        {
            // Only the wrapper is marked closed; the inner stream stays open so later messages can
            // be read from it.
            _closed = true;
            base.Close();
        }
        /// <summary>
        /// does not support this operation
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException("This stream does not support seek operations.");
        }
        /// <summary>
        /// does not support this operation
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotImplementedException("This stream does not support resize operations.");
        }
        /// <summary>
        /// does not support this operation
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException("This stream does not support write operations.");
        }
        #endregion
    }
}
