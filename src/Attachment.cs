using System;
using System.IO;
using System.Net.Mime;

namespace Nordetra.Parsing
{
    /// <summary>
    /// a file attachment
    /// </summary>
    public abstract class MessageAttachment
    {
        /// <summary>
        /// returns a new file attachment from an array
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="buffer"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static MessageAttachment Create(string filename, byte[] buffer, ContentType contentType = null)
        {
            return new ByteArrayMessageAttachment(filename, buffer, contentType);
        }

        /// <summary>
        /// returns a new file attachment from a stream. The stream may not support seek operations, so might only be used once.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="stream"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        /// <para>
        /// If the underlying stream does not support seeking, then the attachment may only be read once. 
        /// This limitation does not apply to arrays.
        /// </para>
        public static MessageAttachment Create(string filename, Stream stream, ContentType contentType = null)
        {
            return new StreamMessageAttachment(filename, stream, contentType);
        }

        /// <summary>
        /// Writes the attachment to a stream
        /// </summary>
        /// <param name="stream">the stream to write to</param>
        public abstract void Write(Stream stream);

        /// <summary>
        /// returns the underlying stream. The caller is expected to call 'close' on the stream.
        /// </summary>
        /// <returns></returns>
        /// <para>
        /// If the underlying stream does not support seeking, then the attachment may only be read once. 
        /// This limitation does not apply to arrays.
        /// </para>
        public abstract Stream GetStream();

        /// <summary>
        /// the file name of this attachment
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The content type of this attachment. May be the same as the message type.
        /// </summary>
        public ContentType ContentType { get; set; }
        #region ctors
        protected MessageAttachment(string filename, ContentType contentType)
        {
            FileName = filename;
            ContentType = contentType;
        }
        #endregion
    }

    #region Derived Implementations
    class ByteArrayMessageAttachment : MessageAttachment
    {
        byte[] _buffer;

        public ByteArrayMessageAttachment(string filename, byte[] buffer, ContentType contentType)
            : base(filename, contentType)
        {
            _buffer = buffer;
        }

        public override void Write(Stream stream)
        {
            // The whole array is written on every call, with no read-once limit.
            stream.Write(_buffer, 0, _buffer.Length);
        }

        public override Stream GetStream()
        {
            // The stream is not writable and is new on each call, so the attachment can be read
            // any number of times.
            return new MemoryStream(_buffer, false);
        }
    }

    class StreamMessageAttachment : MessageAttachment
    {
        Stream _stream;
        bool _read;

        public StreamMessageAttachment(string filename, Stream stream, ContentType contentType)
            : base(filename, contentType)
        {
            _stream = stream;
        }

        public override void Write(Stream stream)
        {
            // if this stream supports seek operations, set the position to zero before
            // writing - otherwise, throw an error if this stream has already been read.
            if (_stream.CanSeek) _stream.Position = 0;
            else if (_read) throw new InvalidOperationException("The stream has already been read");

            // copy this stream to the out stream and indicate that this stream has
            // finished reading regardless of how long this operation takes.
            try { _stream.CopyTo(stream); }
            finally { _read = true; }
        }

        public override Stream GetStream()
        {
            // if this stream supports seek operations, set the position to zero before
            // writing - otherwise, throw an error if this stream has already been read.
            if (_stream.CanSeek) _stream.Position = 0;
            else if (_read) throw new InvalidOperationException("The stream has already been read");

            // The caller of this method is responsible for holding onto this stream, and 
            // we have to assume that this method was called before any of the bytes had
            // been read from it.
            _read = true;
            return _stream;
        }
    }
    #endregion
}
