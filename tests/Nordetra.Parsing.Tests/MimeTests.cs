/*
 * Tests MimeXmlDictionaryReader against small MIME messages built in memory, checking both the
 * item XML it produces and, through DynamicItem, the objects it yields. QuotedPrintableStream is
 * also tested on its own. Written serializes any reader with XmlWriter.WriteNode and parses the
 * text back, so values are checked as a caller would see them. Message joins lines with CRLF, and
 * Mixed is a shared multipart message also used by DynamicItemTests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Nordetra.Parsing.Mime;
using Xunit;

namespace Nordetra.Parsing.Tests
{
    public class MimeTests
    {
        private static readonly XNamespace Items = DynamicItem.Namespace;

        /// <summary>
        /// Writes the reader out the way a caller would, with XmlWriter.WriteNode, and parses the text.
        /// </summary>
        internal static XElement Written(XmlReader reader)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
            {
                // The second argument makes WriteNode copy default attributes as well.
                writer.WriteNode(reader, true);
            }
            return XElement.Parse(text.ToString());
        }

        internal static Stream Message(params string[] lines)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));
        }

        internal static Stream Mixed()
        {
            // The headers include a folded Subject and a Content-Type whose boundary parameter
            // sits on a continuation line; the text before the first --b1 is a prologue that must
            // not show up as a body.
            return Message(
                "From: anna@example.org",
                "To: carl@example.org",
                "Date: Sun, 13 Dec 2026 10:00:00 +0100",
                "Subject: Quarterly",
                "\treport",
                "Content-Type: multipart/mixed;",
                " boundary=\"b1\"",
                "",
                "prologue",
                "--b1",
                "Content-Type: text/plain; charset=utf-8",
                "Content-Transfer-Encoding: quoted-printable",
                "",
                "Caf=C3=A9 =3D so=",
                "ft",
                "--b1",
                "Content-Type: application/octet-stream; name=\"x.bin\"",
                "Content-Disposition: attachment; filename=\"x.bin\"",
                "Content-Transfer-Encoding: base64",
                "",
                "AQID",
                "--b1--",
                "");
        }

        [Fact]
        public void MultipartMessageReadsAsItemXml()
        {
            var item = Written(new MimeXmlDictionaryReader(Mixed()));

            Assert.Equal(Items + "item", item.Name);
            Assert.Equal("anna@example.org", item.Element(Items + "From").Value);
            Assert.Equal("carl@example.org", item.Element(Items + "To").Value);
            Assert.Equal("Sun, 13 Dec 2026 10:00:00 +0100", item.Element(Items + "Date").Value);
            // Unfolding drops the CRLF of the continuation line but keeps its leading tab.
            Assert.Equal("Quarterly\treport", item.Element(Items + "Subject").Value);
            var body = Assert.Single(item.Element(Items + "BodyCollection").Elements());
            // "Caf=C3=A9 =3D so=" decodes to "Café = soft": =C3=A9 are the two UTF-8 bytes of é,
            // =3D is '=', and the trailing '=' is a soft break joining "so" with "ft".
            Assert.Equal("Café = soft", body.Value);
            var attachment = Assert.Single(item.Element(Items + "AttachmentCollection").Elements());
            Assert.Equal("x.bin", (string)attachment.Attribute(Items + "filename"));
            Assert.Equal("base64binary", (string)attachment.Attribute(Items + "format"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(attachment.Value));
        }

        [Fact]
        public void TextMessageGivesOneBody()
        {
            var item = Written(new MimeXmlDictionaryReader(Message("Subject: Hi", "", "Just text.")));

            var body = Assert.Single(item.Element(Items + "BodyCollection").Elements());
            Assert.Equal("Just text.", body.Value);
            // A message with no Content-Type header is read as one text body, and when there are
            // no attachments the AttachmentCollection element is left out entirely.
            Assert.Null(item.Element(Items + "AttachmentCollection"));
        }

        [Fact]
        public void NestedAlternativeAfterPreambleGivesEachBodyAndEncodingIgnoresCase()
        {
            // The inner multipart/alternative part has text before its first --alt2 that must be
            // skipped. Both alternatives must come out as bodies, in order, and the encoding name
            // Base64 is matched regardless of case.
            var stream = Message(
                "From: carl@example.org",
                "Subject: Nested",
                "Content-Type: multipart/mixed; boundary=\"outer-boundary-0001\"",
                "",
                "--outer-boundary-0001",
                "Content-Type: multipart/alternative; boundary=\"alt2\"",
                "",
                "This is a multi-part message in MIME format.",
                "--alt2",
                "Content-Type: text/plain",
                "",
                "Hello plain",
                "--alt2",
                "Content-Type: text/html",
                "",
                "<b>Hello</b>",
                "--alt2--",
                "",
                "--outer-boundary-0001",
                "Content-Type: application/octet-stream; name=\"x.bin\"",
                "Content-Disposition: attachment; filename=\"x.bin\"",
                "Content-Transfer-Encoding: Base64",
                "",
                "AQID",
                "--outer-boundary-0001--",
                "");

            dynamic item = DynamicItem.CreateXmlObjectFromXml(new MimeXmlDictionaryReader(stream));

            var bodies = ((IList)item.BodyCollection).Cast<XmlValue>().ToList();
            Assert.Equal(new[] { "Hello plain", "<b>Hello</b>" }, bodies.Select(body => body.ToString()));
            Assert.Equal(new[] { "text/plain", "text/html" }, bodies.Select(body => body.ContentType.MediaType));
            var attachment = (MessageAttachment)Assert.Single((IList)item.AttachmentCollection);
            // The parsed attachment's stream is expected to be a MemoryStream here, so the cast is
            // part of the check.
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)attachment.GetStream()).ToArray());
        }

        [Fact]
        public void UnsupportedContentTypeAndForwardOnlyStreamAreRefused()
        {
            var image = Message("Content-Type: image/png", "", "x");
            // A top-level content type the reader does not handle, here image/png, must raise
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Written(new MimeXmlDictionaryReader(image)));

            // The boundary byte 0 never occurs, so this BoundaryStream passes the whole message
            // through; the reader's constructor must still refuse it.
            var forwardOnly = new BoundaryStream(new byte[] { 0 }, Message("Subject: Hi", "", "x"));
            Assert.ThrowsAny<Exception>(() => new MimeXmlDictionaryReader(forwardOnly));
        }

        /// <summary>
        /// The cases cover lower- and upper-case hex escapes, soft breaks ended by LF or by CRLF,
        /// and '=' signs not followed by two hex digits, including one at the very end, which pass
        /// through unchanged.
        /// </summary>
        [Theory]
        [InlineData("a=3db=3D", "a=b=")]
        [InlineData("soft=\nbreak=\r\n!", "softbreak!")]
        [InlineData("no =escape=4", "no =escape=4")]
        public void QuotedPrintableDecodesEscapesAndSoftBreaks(string encoded, string decoded)
        {
            var stream = new QuotedPrintableStream(new MemoryStream(Encoding.ASCII.GetBytes(encoded)));
            Assert.Equal(decoded, new StreamReader(stream).ReadToEnd());
        }
    }
}
