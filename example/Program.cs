/*
 * Reads the MIME file named by the first argument into a dynamic item, prints its subject, each
 * body with its content type and each attachment's file name and byte length, then writes the
 * whole item to the console as indented XML through an XmlObjectDictionaryReader.
 */
using System;
using System.IO;
using System.Xml;
using Nordetra.Parsing;
using Nordetra.Parsing.Mime;

namespace Nordetra.Parsing.Example
{
    /// <summary>
    /// Reads a MIME file into a dynamic item, prints its parts and writes it back as item XML
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is required; with no argument this line throws before anything is read.
            using (var stream = File.OpenRead(args[0]))
            {
                dynamic item = DynamicItem.CreateXmlObjectFromXml(new MimeXmlDictionaryReader(stream));
                Console.WriteLine("Subject: " + item.Subject);
                foreach (var body in item.BodyCollection)
                {
                    Console.WriteLine("Body (" + body.ContentType + "):");
                    Console.WriteLine(body);
                }
                foreach (MessageAttachment attachment in item.AttachmentCollection)
                {
                    using (var content = attachment.GetStream())
                    {
                        Console.WriteLine("Attachment: " + attachment.FileName + ", " + content.Length + " bytes");
                    }
                }

                using (var writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteNode(new XmlObjectDictionaryReader(item), true);
                }
                // The XML writer does not end its output with a line break, so one is added here.
                Console.WriteLine();
            }
        }
    }
}
