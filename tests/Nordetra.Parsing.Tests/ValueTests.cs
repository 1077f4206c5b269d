/*
 * Tests XmlValue conversions from XML text through dynamic casts and Is<T>, and how often
 * MessageAttachment content can be read depending on its source.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.CSharp.RuntimeBinder;
using Xunit;

namespace Nordetra.Parsing.Tests
{
    public class ValueTests
    {
        [Fact]
        public void XmlValueConvertsFromXmlForms()
        {
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), (DateTime)(dynamic)new XmlValue("2026-12-13T10:00:00Z"));
            // In xs:duration form, PT1H30M is one hour thirty minutes, that is 90 minutes.
            Assert.Equal(TimeSpan.FromMinutes(90), (TimeSpan)(dynamic)new XmlValue("PT1H30M"));
            Assert.Equal(42, (int)(dynamic)new XmlValue("42"));
            Assert.Equal("text", (string)(dynamic)new XmlValue("text"));
            Assert.True(new XmlValue("42").Is<int>());
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE uses a comma as its decimal separator, so reading "1.5" as 1.5 shows the
                // conversion ignores the current culture; finally restores the culture for the
                // other tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(1.5, (double)(dynamic)new XmlValue("1.5"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Text that does not convert makes the dynamic cast fail with RuntimeBinderException,
            // while Is<int> just returns false.
            Assert.Throws<RuntimeBinderException>(() => (int)(dynamic)new XmlValue("abc"));
            Assert.False(new XmlValue("abc").Is<int>());
        }

        [Fact]
        public void AttachmentIsReadOnceOnlyFromForwardOnlyStream()
        {
            // Attachments made from a byte array or a seekable stream can be read more than once,
            // and the second read still gives the full content. One made from a forward-only
            // TrickleStream can be written once, after which GetStream and Write throw
            // InvalidOperationException.
            var array = MessageAttachment.Create("a.bin", new byte[] { 1, 2 });
            Assert.Equal(new byte[] { 1, 2 }, ((MemoryStream)array.GetStream()).ToArray());
            Assert.Equal(new byte[] { 1, 2 }, ((MemoryStream)array.GetStream()).ToArray());

            var seekable = MessageAttachment.Create("b.bin", new MemoryStream(new byte[] { 3 }));
            seekable.Write(new MemoryStream());
            var second = new MemoryStream();
            seekable.Write(second);
            Assert.Equal(new byte[] { 3 }, second.ToArray());

            var forwardOnly = MessageAttachment.Create("c.bin", new TrickleStream(new byte[] { 4, 5 }));
            var once = new MemoryStream();
            forwardOnly.Write(once);
            Assert.Equal(new byte[] { 4, 5 }, once.ToArray());
            Assert.Throws<InvalidOperationException>(() => forwardOnly.GetStream());
            Assert.Throws<InvalidOperationException>(() => forwardOnly.Write(new MemoryStream()));
        }
    }
}
