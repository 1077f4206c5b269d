using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml;
using System.Dynamic;
using System.Security.Cryptography;
using System.IO;
using System.Net.Mime;
using Microsoft.CSharp.RuntimeBinder;

namespace Nordetra.Parsing
{
    /// <summary>
    /// A helper class for dynamic items
    /// </summary>
    public static class DynamicItem
    {
        #region Schema
        /// <summary>
        /// The root element name
        /// </summary>
        /// <para>'item'</para>
        public const string RootElementName = "item";

        /// <summary>
        /// The namespace of the serialization schema
        /// </summary>
        /// <value>'http://nordetra.com/pioneer/items'</value>
        public const string Namespace = "http://nordetra.com/pioneer/items";

        /// <summary>
        /// The name of the 'format' attribute
        /// </summary>
        /// <value>'format'</value>
        public const string FormatAttributeName = "format";

        /// <summary>
        /// The name of the 'filename' attribute
        /// </summary>
        /// <value>'filename'</value>
        public const string FilenameAttributeName = "filename";

        /// <summary>
        /// The name of the 'content-type' attribute
        /// </summary>
        /// <value>'content-type'</value>
        public const string ContentTypeAttributeName = "content-type";

        /// <summary>
        /// The format value that indicates this element has child elements
        /// </summary>
        /// <value>'entity'</value>
        /// <para>For elements, the 'format' attribute is optional, and elements without
        /// this attribute or a null value default to the 'entity' format. Therefore, this
        /// value does not ever need to actually be included in a serialized message.</para>
        public const string EntityFormatName = "entity";

        /// <summary>
        /// The format value that indicates a Base64 encoded attachment
        /// </summary>
        /// <value>'base64binary'</value>
        public const string Base64FormatName = "base64binary";

        /// <summary>
        /// The format value that indicates a collection of children. The local-name of each
        /// child element is ignored. 
        /// </summary>
        /// <value>'collection'</value>
        public const string CollectionFormatName = "collection";
        #endregion

        #region From XML

        /// <summary>
        /// Creates an object that supports dynamic bindings from a serialized XML message.
        /// </summary>
        /// <remarks>
        /// This method invokes CreateXmlObjectFromXml internally and is used to provide
        /// backwards compatibility with the pre-XML schema changes from the original parser.
        /// </remarks>
        public static object CreateXmlObjectFromMessage(Message message)
        {
            // The reader is disposed on return, so everything must be materialized here;
            // attachment bytes are copied into arrays.
            using (var reader = message.GetReaderAtBodyContents())
            {
                return CreateXmlObjectFromXml(reader);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Determines whether the DynamicObject contains the given key
        /// </summary>
        public static bool ContainsKey(object item, string key)
        {
            // Works only on objects built as ExpandoObject or any other IDictionary<string,
            // object>; other objects cause an InvalidCastException.
            return ((IDictionary<string, object>)item).ContainsKey(key);
        }

        /// <summary>
        /// Gets a value from the DynamicObject at the key. Returns 'null' if the item
        /// does not contain the key.
        /// </summary>
        public static object GetFromKey(object item, string key)
        {
            if (ContainsKey(item, key))
                return ((IDictionary<string, object>)item)[key];

            return null;
        }

        /// <summary>
        /// Adds a value to the DynamicObject with the given key. If the key already exists,
        /// this function will throw an ArgumentException.
        /// </summary>
        public static void Add(object item, string key, object value)
        {
            ((IDictionary<string, object>)item).Add(key, value);
        }

        /// <summary>
        /// Deletes the value for the given key. If the key does not exist, this function
        /// does nothing.
        /// </summary>
        public static void Delete(object item, string key)
        {
            ((IDictionary<string, object>)item).Remove(key);
        }

        /// <summary>
        /// Returns a list of keys from the given object
        /// </summary>
        public static IList<string> GetKeys(object item)
        {
            return ((IDictionary<string, object>)item).Keys.ToList();
        }
        #endregion
        #region Deserialization
        /// <summary>
        /// Determines if the item is an XmlValue that can be converted
        /// to the given type. This is useful when an item can be a
        /// nested DynamicObject or a value.
        /// </summary>
        public static bool Is<T>(object item)
        {
            // A direct type match is tried first, so nested objects and attachments pass without a
            // conversion attempt.
            if (item is T) return true;
            else if (item is XmlValue) return ((XmlValue)item).Is<T>();
            else return false;
        }

        /// <summary>
        /// Creates an object that supports dynamic bindings from a serialized XML message.
        /// </summary>
        public static object CreateXmlObjectFromXml(XmlDictionaryReader reader)
        {
            dynamic obj = new ExpandoObject();
            // A fresh reader is advanced onto its first node; an empty input returns null instead
            // of an empty object.
            if (reader.NodeType == XmlNodeType.None && !reader.Read())
                return null;

            // Children sit one level below the starting element; reading stops at the first node
            // back at the start depth, which is its end tag.
            var depth = reader.Depth;
            while (reader.Read())
            {
                if (depth == reader.Depth) break;

                var name = reader.LocalName;
                // Two children with the same local name make Add throw ArgumentException, because
                // expando keys must be unique.
                Add(obj, name, CreateObjectFromXml(reader));
            }

            return obj;
        }

        #endregion

        #region Implementation
        private static object CreateObjectFromXml(XmlDictionaryReader reader)
        {
            // An element without a format attribute is a plain value, or an entity when it holds
            // elements.
            var format = reader.GetAttribute(FormatAttributeName, Namespace);
            var contentType = getContentType(reader.GetAttribute(ContentTypeAttributeName, Namespace));

            // format determines whether this is an Expando Object or a payload element
            if (format == Base64FormatName)
            {
                return getAttachment(reader);
            }

            if (format == EntityFormatName)
            {
                return CreateXmlObjectFromXml(reader);
            }

            if (format == CollectionFormatName)
            {
                // Each child is parsed by its own format attribute; the child element names are
                // dropped.
                IList items = new ArrayList();
                var depth = reader.Depth;
                while (reader.Read())
                {
                    if (depth == reader.Depth) break;
                    items.Add(CreateObjectFromXml(reader));
                }
                return items;
            }

            // move to the contents type reader
            var start = reader.Depth;
            reader.Read();
            if (format == null && reader.NodeType == XmlNodeType.Element && reader.Depth > start)
            {
                dynamic obj = new ExpandoObject();
                do
                {
                    Add(obj, reader.LocalName, CreateObjectFromXml(reader));
                }
                while (reader.Read() && reader.Depth != start);
                return obj;
            }
            return new XmlValue(reader.ReadContentAsString(), contentType);
        }

        /// <summary>
        /// A malformed header throws FormatException from ContentType and aborts the whole parse.
        /// </summary>
        private static ContentType getContentType(string contentType)
        {
            // if the incoming value is null, then return 'null'
            // otherwise, create the content type.
            return contentType == null ? null : new ContentType(contentType);
        }

        private static MessageAttachment getAttachment(XmlDictionaryReader reader)
        {
            var name = reader.GetAttribute(FilenameAttributeName, Namespace);
            
            // ContentType defaults to null on an attachment, so there
            // is no need to create one if the value is null.
            var contentType = reader.GetAttribute(ContentTypeAttributeName, Namespace);
            ContentType cType = null;
            
            // Unlike plain values, a blank content type on an attachment is treated as absent
            // rather than parsed.
            if (!String.IsNullOrWhiteSpace(contentType)) {
                cType = new ContentType(contentType);
            }

            // an attachment has exactly one child element, which is
            // a base64 encoded binary. move to the element that contains
            // the base64 encoded text.
            reader.Read();
            // The whole attachment is decoded into memory, so an attachment is always array-backed
            // and can be read many times.
            var data = reader.ReadContentAsBase64();
            return MessageAttachment.Create(name, data, cType);
        }
        
        #endregion
    }
}
