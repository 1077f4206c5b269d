/*
 * Tests DynamicItem in both directions: an ExpandoObject graph is turned into item XML by
 * XmlObjectDictionaryReader, and item XML, a MIME message or a WCF message body is turned back
 * into a dynamic object. sample() builds one value of each kind the format distinguishes: plain
 * text, a number, text with a content type, a nested entity, a collection, and attachments made
 * from a byte array and from a stream. The last test covers the key helpers on a plain
 * ExpandoObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net.Mime;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;
using Nordetra.Parsing.Mime;
using Xunit;

namespace Nordetra.Parsing.Tests
{
    public class DynamicItemTests
    {
        private static readonly string Items = DynamicItem.Namespace;

        private static dynamic sample()
        {
            dynamic address = new ExpandoObject();
            address.City = "Oslo";
            dynamic item = new ExpandoObject();
            item.Name = "Anna";
            item.Age = 42;
            item.Note = new XmlValue("<b>hi</b>", new ContentType("text/html"));
            item.Address = address;
            item.Tags = new List<object> { "a", "b" };
            item.File = MessageAttachment.Create("a.bin", new byte[] { 1, 2, 3 }, new ContentType("application/octet-stream"));
            item.Files = new List<object> { MessageAttachment.Create("b.txt", new MemoryStream(new byte[] { 4 })) };
            return item;
        }

        /// <summary>
        /// Copies the attachment's content out through Write, so the tests compare bytes instead of
        /// streams.
        /// </summary>
        private static byte[] bytes(MessageAttachment attachment)
        {
            var stream = new MemoryStream();
            attachment.Write(stream);
            return stream.ToArray();
        }

        [Fact]
        public void ItemIsWrittenWithFormatAttributes()
        {
            var item = MimeTests.Written(new XmlObjectDictionaryReader(sample()));

            Assert.Equal("{" + Items + "}item", item.Name.ToString());
            // Gives null when the child has no format attribute, which is what a plain string such
            // as Name must produce.
            string format(string name) => (string)item.Element("{" + Items + "}" + name).Attribute("{" + Items + "}format");
            Assert.Null(format("Name"));
            Assert.Equal("42", item.Element("{" + Items + "}Age").Value);
            Assert.Equal("text/html", (string)item.Element("{" + Items + "}Note").Attribute("{" + Items + "}content-type"));
            Assert.Equal("entity", format("Address"));
            Assert.Equal("collection", format("Tags"));
            Assert.Equal("base64binary", format("File"));
            var file = item.Element("{" + Items + "}File");
            Assert.Equal("a.bin", (string)file.Attribute("{" + Items + "}filename"));
            Assert.Equal("application/octet-stream", (string)file.Attribute("{" + Items + "}content-type"));
            // The attachment content is expected inline as base64 text.
            Assert.Equal("AQID", file.Value);

            // The reader is also driven by hand: the format attribute must be reachable by name,
            // by index 0 and as the first attribute from MoveToNextAttribute, and MoveToElement
            // must return to the element.
            var reader = new XmlObjectDictionaryReader(sample());
            while (reader.Read() && reader.LocalName != "Address") { }
            Assert.True(reader.MoveToAttribute("format", Items));
            Assert.True(reader.MoveToElement());
            Assert.Equal("Address", reader.LocalName);
            reader.MoveToAttribute(0);
            Assert.Equal("entity", reader.Value);
            while (reader.Read() && reader.LocalName != "Tags") { }
            Assert.True(reader.MoveToNextAttribute());
            Assert.Equal("collection", reader.Value);
        }

        [Fact]
        public void ItemXmlParsesIntoDynamicObject()
        {
            // Round trip: the written XML is parsed again with whitespace ignored, and each value
            // must come back with its type, content type, nesting, list order and attachment
            // bytes.
            var text = MimeTests.Written(new XmlObjectDictionaryReader(sample())).ToString(SaveOptions.DisableFormatting);
            var settings = new XmlReaderSettings { IgnoreWhitespace = true };
            dynamic item = DynamicItem.CreateXmlObjectFromXml(XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(new StringReader(text), settings)));

            Assert.Equal("Anna", (string)item.Name);
            Assert.Equal(42, (int)item.Age);
            Assert.Equal("text/html", ((XmlValue)item.Note).ContentType.MediaType);
            Assert.Equal("Oslo", (string)item.Address.City);
            Assert.Equal(new[] { "a", "b" }, new[] { (string)item.Tags[0], (string)item.Tags[1] });
            MessageAttachment file = item.File;
            Assert.Equal("a.bin", file.FileName);
            Assert.Equal("application/octet-stream", file.ContentType.MediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes(file));
            Assert.Equal(new byte[] { 4 }, bytes((MessageAttachment)item.Files[0]));

            // Without format attributes, an element with child elements is expected to become a
            // nested object and a text-only element a value.
            var plain = "<item xmlns='" + Items + "'><Person><Name>Ann</Name></Person><City>Oslo</City></item>";
            dynamic person = DynamicItem.CreateXmlObjectFromXml(XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(new StringReader(plain))));
            Assert.Equal("Ann", (string)person.Person.Name);
            Assert.Equal("Oslo", (string)person.City);

            // A MIME message read the same way gives its headers as values, the quoted-printable
            // body decoded, and the base64 attachment as a MessageAttachment.
            dynamic mail = DynamicItem.CreateXmlObjectFromXml(new MimeXmlDictionaryReader(MimeTests.Mixed()));
            Assert.Equal("anna@example.org", (string)mail.From);
            var body = (XmlValue)Assert.Single((IList)mail.BodyCollection);
            Assert.Equal("Café = soft", (string)(dynamic)body);
            Assert.Equal("text/plain", body.ContentType.MediaType);
            var attachment = (MessageAttachment)Assert.Single((IList)mail.AttachmentCollection);
            Assert.Equal("x.bin", attachment.FileName);
            Assert.Equal("application/octet-stream", attachment.ContentType.MediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes(attachment));
        }

        [Fact]
        public void MessageBodyParsesIntoDynamicObject()
        {
            // The sample is written as the body of a SOAP 1.2 message, and
            // CreateXmlObjectFromMessage must read the same values back from that body.
            var message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:item", new XmlObjectDictionaryReader(sample()));

            dynamic item = DynamicItem.CreateXmlObjectFromMessage(message);

            Assert.Equal("Anna", (string)item.Name);
            Assert.Equal("Oslo", (string)item.Address.City);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes(item.File));
        }

        [Fact]
        public void KeysAreFoundAddedAndDeleted()
        {
            object item = new ExpandoObject();
            DynamicItem.Add(item, "Name", new XmlValue("Anna"));

            Assert.True(DynamicItem.ContainsKey(item, "Name"));
            Assert.False(DynamicItem.ContainsKey(item, "Age"));
            // A missing key gives null rather than an exception; Is<string> holds for the stored
            // text value while Is<int> does not.
            Assert.Null(DynamicItem.GetFromKey(item, "Age"));
            Assert.True(DynamicItem.Is<string>(DynamicItem.GetFromKey(item, "Name")));
            Assert.False(DynamicItem.Is<int>(DynamicItem.GetFromKey(item, "Name")));
            Assert.Equal(new[] { "Name" }, DynamicItem.GetKeys(item));
            // Adding a key that already exists throws ArgumentException instead of replacing the
            // value.
            Assert.Throws<ArgumentException>(() => DynamicItem.Add(item, "Name", 1));

            DynamicItem.Delete(item, "Name");
            // Deleting a key that is no longer present is expected to do nothing.
            DynamicItem.Delete(item, "Name");
            Assert.Empty(DynamicItem.GetKeys(item));
        }
    }
}
