/*
 * Turns a MIME message read from a seekable stream into a flat sequence of XML nodes: an item
 * element holding selected top-level headers, then a BodyCollection and, for multipart messages,
 * an AttachmentCollection. GetNodes reads the top-level headers with readHeaders and emits them
 * through getHeaderNodes. It then either writes a single text body or walks the multipart tree
 * with getNodes. That multipart walk runs twice over the same stream, rewinding to the start in
 * between: once collecting unnamed parts as bodies and once collecting named parts as attachments.
 * All reading goes through BoundaryStream wrappers, line by line via readAsciiLine for headers and
 * delimiters, and part content is decoded in createText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Nordetra.Parsing.Mime
{
    /// <summary>
    /// Nodes come from the GetNodes iterator, so reading and any parse exception happen only as the
    /// consumer advances. Nodes already yielded, such as the item start and the header elements,
    /// reach the consumer before a failure does.
    /// </summary>
    public class MimeXmlDictionaryReader : XmlDictionaryNodeStreamReader
    {
        /// <summary>
        /// Header keys are compared against these lowercase names because readHeaders lowercases
        /// every header name it stores.
        /// </summary>
        public const string ContentTypeHeader = "content-type";
        public const string ContentDispositionHeader = "content-disposition";
        public const string ContentTransferEncodingHeader = "content-transfer-encoding";

        /// <summary>
        /// This is the one read position shared by GetNodes, dumpPrologue, checkForParts and
        /// getNodes, so the order of their calls decides what each of them sees.
        /// </summary>
        private Stream _stream;
        /// <summary>
        /// Used when a part has no Content-Type header; the parameterless ContentType is
        /// application/octet-stream with no Name, so such a part is classed only by its disposition
        /// filename.
        /// </summary>
        private static readonly ContentType _defaultContentType = new ContentType();
        /// <summary>
        /// Used when there is no Content-Disposition header; its FileName and name parameter are
        /// null, so getAttributes adds neither attribute.
        /// </summary>
        private static readonly ContentDisposition _defaultContentDisposition = new ContentDisposition();

        /// <summary>
        /// Reused by every readAsciiLine call and cleared at its start; each returned string is a
        /// copy, so later reuse leaves earlier lines unchanged.
        /// </summary>
        private MemoryStream lineBuffer = new MemoryStream();

        public MimeXmlDictionaryReader(Stream stream)
            : base()
        {
            _stream = stream;
            // Seeking is required because the attachment pass rewinds to position 0 and nested
            // multiparts step back by one delimiter length.
            if (!_stream.CanSeek)
            {
                throw new Exception("MimeXmlDictionaryReader must be able to seek in the provided stream.");
            }
        }

        protected override IEnumerable<XmlDictionaryNode> GetNodes()
        {
            yield return XmlDictionaryNode.CreateElementStart("item", "http://nordetra.com/pioneer/items");

            // Reads the top-level header block up to the first blank line, leaving _stream at the
            // start of the message body.
            Dictionary<string, string> headers = readHeaders(_stream);

            ContentType type;
            // A message without Content-Type is handled as text/plain and takes the single-body
            // path.
            if (!headers.ContainsKey(ContentTypeHeader))
            {
                type = new ContentType("text/plain");
            }
            else
            {
                type = new ContentType(headers[ContentTypeHeader]);
            }

            foreach (var node in getHeaderNodes(headers))
            {
                yield return node;
            }

            // A text message gets exactly one body element inside a BodyCollection, and no
            // AttachmentCollection is written.
            if (type.MediaType.StartsWith("text/"))
            {
                ContentDisposition disposition;
                if (!headers.ContainsKey(ContentDispositionHeader))
                {
                    disposition = _defaultContentDisposition;
                }
                else
                {
                    disposition = new ContentDisposition(headers[ContentDispositionHeader]);
                }

                XmlDictionaryNode.AttributeCollection bodyCollectionAttributes = new XmlDictionaryNode.AttributeCollection();
                bodyCollectionAttributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName("format", "http://nordetra.com/pioneer/items"), "collection"));
                yield return CreateStartElement("BodyCollection", "http://nordetra.com/pioneer/items", bodyCollectionAttributes);

                XmlDictionaryNode.AttributeCollection attributes = getAttributes(headers, disposition);

                yield return CreateStartElement("body", "http://nordetra.com/pioneer/items", attributes);
                
                // Reads from _stream itself, so everything after the header block up to the end of
                // the stream becomes the body.
                yield return createText(_stream, headers);

                // The two end elements close body and then BodyCollection; the item element is
                // closed after the if/else.
                yield return CreateEndElement();
                yield return CreateEndElement();
            }
            else if (type.MediaType.StartsWith("multipart/"))
            {
                XmlDictionaryNode.AttributeCollection bodyCollectionAttributes = new XmlDictionaryNode.AttributeCollection();
                bodyCollectionAttributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName("format", "http://nordetra.com/pioneer/items"), "collection"));
                yield return CreateStartElement("BodyCollection", "http://nordetra.com/pioneer/items", bodyCollectionAttributes);

                // Skips everything up to the first delimiter so that the next read starts on the
                // rest of the delimiter line.
                dumpPrologue(type);
                // Parts are walked only when the first delimiter found is not the closing one.
                if (checkForParts())
                {
                    foreach (var node in getNodes(headers, type, BodyOrAttachment.Body))
                    {
                        yield return node;
                    }
                }

                yield return CreateEndElement();
                
                // Second pass: from position 0, dumpPrologue skips the top-level headers and the
                // prologue together, since it reads up to the first delimiter; the header
                // dictionary from the first read is reused rather than read again.
                _stream.Position = 0;
                // The BodyCollection attribute list, format=collection, is reused for this
                // element.
                yield return CreateStartElement("AttachmentCollection", "http://nordetra.com/pioneer/items", bodyCollectionAttributes);

                dumpPrologue(type);
                if (checkForParts())
                {
                    foreach (var node in getNodes(headers, type, BodyOrAttachment.Attachment))
                    {
                        yield return node;
                    }
                }

                yield return CreateEndElement();
            }
            else
            {
                // Any other media type, such as application/pdf, fails here after the item start
                // and header nodes have already been yielded.
                throw new NotSupportedException(string.Format("Unsupported content-type in MimeXmlDictionaryReader: '{0}'.  Must start with 'multipart/' or 'text/'.", type.MediaType));
            }
            // Closes the item element opened first.
            yield return CreateEndElement();
        }

        /// <summary>
        /// Consumes _stream through the first '--' plus boundary, e.g. '--abc' for boundary=abc.
        /// This pattern has no leading CRLF, so it also matches a delimiter at the very start of
        /// the body.
        /// </summary>
        private void dumpPrologue(ContentType type)
        {
            // Get rid of prologue
            byte[] boundaryAscii = Encoding.ASCII.GetBytes("--" + type.Boundary);
            BoundaryStream bs = new BoundaryStream(boundaryAscii, _stream);
            bs.ReadToEnd();
        }

        /// <summary>
        /// Reads the rest of the delimiter line just found. After an ordinary '--abc' that rest is
        /// empty, while after the close delimiter '--abc--' it is '--', which means there are no
        /// parts.
        /// </summary>
        private bool checkForParts()
        {
            // check for immediate end of all parts (i.e. no attachments or body)
            return readAsciiLine(_stream) != "--";
        }

        /// <summary>
        /// Selects which parts a getNodes pass emits: unnamed ones as body elements or named ones
        /// as attachment elements.
        /// </summary>
        private enum BodyOrAttachment
        {
            Body, 
            Attachment
        }

        /// <summary>
        /// Callers in getNodes pass the part's bounded stream here, not the whole message.
        /// </summary>
        private XmlDictionaryNode createText(Stream stream, Dictionary<string, string> headers)
        {
            // Encoding names are case-insensitive in MIME, so "Base64" is "base64".
            if (headers.ContainsKey(ContentTransferEncodingHeader) && headers[ContentTransferEncodingHeader].Equals("quoted-printable", StringComparison.OrdinalIgnoreCase))
            {
                // The quoted-printable stream decodes the bytes, and StreamReader then turns them
                // into text with its default UTF-8 decoding.
                return CreateText(new StreamReader(new QuotedPrintableStream(stream)).ReadToEnd());
            }
            else if (headers.ContainsKey(ContentTransferEncodingHeader) && headers[ContentTransferEncodingHeader].Equals("base64", StringComparison.OrdinalIgnoreCase))
            {
                // The whole encoded text is read first; Convert.FromBase64String skips the line
                // breaks in it, and the decoded bytes are emitted as binary content rather than
                // text.
                return CreateBase64(new MemoryStream(Convert.FromBase64String(new StreamReader(stream).ReadToEnd())));
            }
            else
            {
                // An absent or other encoding, such as 7bit or 8bit, is read as text unchanged.
                return CreateText(new StreamReader(stream).ReadToEnd());
            }
        }

        /// <summary>
        /// Emits only From, To, Date, Subject and Sender, in that order. Repeated headers arrive
        /// here already joined by newlines.
        /// </summary>
        private IEnumerable<XmlDictionaryNode> getHeaderNodes(Dictionary<string, string> headers)
        {
            if (headers.ContainsKey("from"))
            {
                yield return CreateStartElement("From", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["from"]);
                yield return CreateEndElement();
            }
            if (headers.ContainsKey("to"))
            {
                yield return CreateStartElement("To", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["to"]);
                yield return CreateEndElement();
            }
            else if (headers.ContainsKey("x-receiver"))
            {
                // X-Receiver stands in for To only when no To header exists.
                yield return CreateStartElement("To", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["x-receiver"]);
                yield return CreateEndElement();
            }
            if (headers.ContainsKey("date"))
            {
                yield return CreateStartElement("Date", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["date"]);
                yield return CreateEndElement();
            }
            if (headers.ContainsKey("subject"))
            {
                yield return CreateStartElement("Subject", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["subject"]);
                yield return CreateEndElement();
            }
            if (headers.ContainsKey("sender"))
            {
                yield return CreateStartElement("Sender", "http://nordetra.com/pioneer/items");
                yield return CreateText(headers["sender"]);
                yield return CreateEndElement();
            }
        }

        /// <summary>
        /// Walks the parts of one multipart level. Each iteration bounds _stream at the next CRLF
        /// plus '--' plus boundary, reads that part's headers, then emits or recurses, drains the
        /// part, and reads the rest of the delimiter line to decide whether another part follows.
        /// Because the pattern includes the leading CRLF, that line break counts as part of the
        /// delimiter and not as part content.
        /// </summary>
        private IEnumerable<XmlDictionaryNode> getNodes(Dictionary<string, string> headers, ContentType contentType, BodyOrAttachment nodeType)
        {
            string line;
            string boundary = "\r\n--" + contentType.Boundary;
            byte[] boundaryAscii = Encoding.ASCII.GetBytes(boundary);
            // The loop ends through its breaks: on a part with no readable bytes, or on the close
            // delimiter.
            while (_stream.CanRead)
            {
                BoundaryStream stream = new BoundaryStream(boundaryAscii, _stream);
                headers = readHeaders(stream);
                // Nothing read means the stream has ended, so the loop stops. A part with an empty
                // header block is still read, as text/plain.
                if (headers.Count == 0 && stream.Position == 0)
                {
                    break;
                }

                ContentType currentContentType;
                if (!headers.ContainsKey(ContentTypeHeader))
                {
                    currentContentType = _defaultContentType;
                }
                else
                {
                    currentContentType = new ContentType(headers[ContentTypeHeader]);
                }

                // The name comes from the Content-Type name parameter and otherwise from the
                // disposition filename; 'Content-Disposition: attachment; filename=a.pdf' with no
                // name parameter gives 'a.pdf'.
                var name = currentContentType.Name;
                ContentDisposition currentContentDisposition;
                if (!headers.ContainsKey(ContentDispositionHeader))
                {
                    currentContentDisposition = _defaultContentDisposition;
                }
                else
                {
                    currentContentDisposition = new ContentDisposition(headers[ContentDispositionHeader]);
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = currentContentDisposition.FileName;
                }

                // A nested multipart is recursed into with the same pass type. The multipart
                // itself is never written out. The part's stream has read one boundary length
                // ahead of the headers, so the recursion starts that far back, after the nested
                // prologue and first delimiter.
                if (currentContentType.MediaType.StartsWith("multipart/"))
                {
                    _stream.Position -= boundaryAscii.Length;
                    dumpPrologue(currentContentType);
                    if (checkForParts())
                    {
                        foreach (var node in getNodes(headers, currentContentType, nodeType))
                        {
                            yield return node;
                        }
                    }
                }

                // Named parts are written only in the attachment pass and unnamed ones only in the
                // body pass, so a non-multipart part lands in one of the two collections, never
                // both.
                if (!string.IsNullOrEmpty(name) && nodeType == BodyOrAttachment.Attachment)
                {
                    if (currentContentType.MediaType.StartsWith("multipart/"))
                    {
                        // don't write out this multipart.  It's probably the inside of an Alternative.
                    }
                    else
                    {
                        var attributes = getAttributes(headers, currentContentDisposition);
                        yield return CreateStartElement("attachment", "http://nordetra.com/pioneer/items", attributes);
                        // Content is read from the part's bounded stream, so decoding stops at the
                        // next delimiter.
                        yield return createText(stream, headers);
                        yield return CreateEndElement();
                    }
                }
                else if (string.IsNullOrEmpty(name) && nodeType == BodyOrAttachment.Body)
                {
                    if (currentContentType.MediaType.StartsWith("multipart/"))
                    {
                        // don't write out this multipart.  It's probably the beginning of an Alternative.
                    }
                    else
                    {
                        var attributes = getAttributes(headers, currentContentDisposition);
                        yield return CreateStartElement("body", "http://nordetra.com/pioneer/items", attributes);
                        yield return createText(stream, headers);
                        yield return CreateEndElement();
                    }
                }

                // Drains whatever createText left unread, or the whole content of a skipped part,
                // so that _stream sits just after the delimiter bytes.
                stream.ReadToEnd();

                // find the next boundary
                line = readAsciiLine(_stream);
                // After '\r\n--abc' the rest of the line is empty and the loop reads the next
                // part; after '\r\n--abc--' it is '--' and this level is finished.
                if (line == "--")
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the attributes of a body or attachment element in a fixed order:
        /// format=base64binary for base64 content, then filename, then the raw Content-Type value
        /// under the name content-type, then the disposition's name parameter. Each absent value
        /// adds no attribute, so a part with none of these headers gets an empty collection.
        /// </summary>
        private static XmlDictionaryNode.AttributeCollection getAttributes(Dictionary<string, string> headers, ContentDisposition contentDisposition)
        {
            XmlDictionaryNode.AttributeCollection attributes = new XmlDictionaryNode.AttributeCollection();
            if (headers.ContainsKey(ContentTransferEncodingHeader) && headers[ContentTransferEncodingHeader].Equals("base64", StringComparison.OrdinalIgnoreCase))
            {
                attributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName("format", "http://nordetra.com/pioneer/items"), "base64binary"));
            }
            if (contentDisposition.FileName != null)
            {
                attributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName("filename", "http://nordetra.com/pioneer/items"), contentDisposition.FileName));
            }
            if (headers.ContainsKey(ContentTypeHeader))
            {
                attributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName(ContentTypeHeader, "http://nordetra.com/pioneer/items"), headers[ContentTypeHeader]));
            }
            if (contentDisposition.Parameters["name"] != null)
            {
                attributes.Add(new Tuple<XmlQualifiedName, string>(new XmlQualifiedName("name", "http://nordetra.com/pioneer/items"), contentDisposition.Parameters["name"]));
            }

            return attributes;
        }

        /// <summary>
        /// Reads one header block, stopping at a blank line or at the end of the stream. Names are
        /// trimmed and lowercased, and a repeated name gets the new value appended after
        /// Environment.NewLine. A line that starts with neither a letter nor whitespace is skipped.
        /// </summary>
        private Dictionary<string, string> readHeaders(Stream stream)
        {
            var headers = new Dictionary<string, string>();
            string line;
            string lastHeaderName = null;
            while (!string.IsNullOrEmpty((line = readAsciiLine(stream))))
            {
                if (char.IsLetter(line[0]))
                {
                    // starting a new header
                    int separator = line.IndexOf(':');
                    if (separator == -1)
                    {
                        throw new InvalidOperationException("Invalid header");
                    }

                    string name = line.Substring(0, separator).Trim().ToLower();
                    StringBuilder value = new StringBuilder(line.Substring(separator + 1).Trim());
                    // A value ending in ';' pulls in the following lines, trimmed and with no
                    // separator. 'Content-Type: multipart/mixed;' followed by a tab and
                    // 'boundary="abc"' becomes 'multipart/mixed;boundary="abc"', and those lines
                    // never reach the whitespace branch below.
                    while (value.ToString().EndsWith(";"))
                    {
                        line = readAsciiLine(stream);
                        // A block that ends while a value still waits for its next parameter is
                        // rejected.
                        if (string.IsNullOrEmpty(line))
                        {
                            throw new InvalidOperationException("Invalid header");
                        }
                        value.Append(line.Trim());
                    }
                    if (headers.ContainsKey(name))
                    {
                        headers[name] = headers[name] + Environment.NewLine + value.ToString();
                    }
                    else
                    {
                        headers.Add(name, value.ToString());
                    }
                    lastHeaderName = name;
                }
                else if (line[0] == '\t' || line[0] == ' ')
                {
                    // this is a continuation of the last header, e.g.
                    // Content-Transfer-Encoding: 8bit
                    //		boundary="----=_Part_0_3105489.1306978106637"
                    if (!string.IsNullOrEmpty(lastHeaderName) && headers.ContainsKey(lastHeaderName))
                    {
                        // The continuation keeps its leading whitespace, unlike lines joined after
                        // ';' above; a continuation seen before any header is dropped.
                        headers[lastHeaderName] = headers[lastHeaderName] + line;
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// Reads bytes up to CRLF through a BoundaryStream and returns them as ASCII, in which
        /// non-ASCII bytes become '?'. An empty result means either a blank line or an exhausted
        /// stream, and callers treat both as the end of a block.
        /// </summary>
        private string readAsciiLine(Stream stream)
        {
            lineBuffer.SetLength(0);

            byte[] terminator = new byte[2];
            terminator[0] = 13;
            terminator[1] = 10;
            BoundaryStream bs = new BoundaryStream(terminator, stream);

            int b;
            while ((b = bs.ReadByte()) != -1)
            {
                lineBuffer.WriteByte((byte)b);
            }
            // Position equals the number of bytes written since the reset, so only this line's
            // bytes are decoded from the reused buffer.
            return Encoding.ASCII.GetString(lineBuffer.GetBuffer(), 0, (int)lineBuffer.Position);
        }
    }
}
