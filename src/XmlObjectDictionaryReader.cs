/*
 * Turns a dynamic object graph into a stream of XML nodes for the base node-stream reader, with
 * every element and attribute in one fixed namespace. The public entry point wraps the whole
 * object in a single root element named item. A recursive walk then classifies each property by
 * its runtime type and emits a start element, its content and a matching end element. Nothing is
 * built up front: the walk is an iterator, so types are only checked and attachment streams only
 * opened as the base reader pulls nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Xml;

namespace Nordetra.Parsing
{
    public class XmlObjectDictionaryReader : XmlDictionaryNodeStreamReader
    {
        /// <summary>
        /// Held as dynamic but cast to IDictionary&lt;string, object&gt; when enumeration starts,
        /// so a value that does not implement that interface fails with an invalid cast on the
        /// first pull, not in the constructor.
        /// </summary>
        private dynamic _item;

        public XmlObjectDictionaryReader(object item)
        {
            this._item = item;
        }


        /// <summary>
        /// Brackets the property nodes between one root start and end element, so the reader always
        /// sees a single balanced document even when the object has no properties.
        /// </summary>
        protected override IEnumerable<XmlDictionaryNode> GetNodes()
        {
            yield return this.CreateStartElement("item", "http://nordetra.com/pioneer/items");
            foreach (var value in this.GetNodes(_item))
            {
                yield return value;
            }
            yield return this.CreateEndElement();
        }

        /// <summary>
        /// With a dynamic argument the CreateValue overload is chosen at run time from the value's
        /// actual type, while an XmlValue is first flattened to a string.
        /// </summary>
        XmlDictionaryNode GetSimple(dynamic value)
        {
            if (value is XmlValue)
            {
                return this.CreateValue(Convert.ToString(value));
            }

            return this.CreateValue(value);
        }

        /// <summary>
        /// Every attribute is qualified with the same namespace as the elements, so consumers must
        /// match attributes by namespace as well as by local name.
        /// </summary>
        private Tuple<XmlQualifiedName, string> getAttribute(string name, string value)
        {
            return new Tuple<XmlQualifiedName, string>(new XmlQualifiedName(name, "http://nordetra.com/pioneer/items"), value);
        }

        private Tuple<XmlQualifiedName, string> getFormatAttribute(string value)
        {
            return getAttribute("format", value);
        }

        /// <summary>
        /// Each property becomes an element named by its key, and the element name stays the key
        /// for all four shapes: attachment, nested object, collection or simple value.
        /// </summary>
        private IEnumerable<XmlDictionaryNode> GetNodes(dynamic item)
        {
            foreach (var property in ((IDictionary<string, object>)item))
            {
                // The order of the type checks matters: ExpandoObject itself implements
                // IEnumerable, so testing the collection case first would emit a nested object as
                // a list of key/value pairs.
                if (property.Value is MessageAttachment)
                {
                    var value = (MessageAttachment)property.Value;
                    var atts = new XmlDictionaryNode.AttributeCollection();
                    atts.Add(this.getFormatAttribute("base64binary"));
                    atts.Add(this.getAttribute("filename", value.FileName));
                    if (value.ContentType != null)
                    {
                        atts.Add(this.getAttribute("content-type", value.ContentType.ToString()));
                    }
                    // The format, filename and optional content-type attributes describe the
                    // binary payload that follows as base64 text.
                    yield return CreateStartElement(property.Key, "http://nordetra.com/pioneer/items", atts);

                    yield return this.CreateBase64(value.GetStream());
                    yield return this.CreateEndElement();
                }
                else if (property.Value is ExpandoObject)
                {
                    var atts = new XmlDictionaryNode.AttributeCollection();
                    atts.Add(this.getFormatAttribute("entity"));
                    yield return CreateStartElement(property.Key, "http://nordetra.com/pioneer/items", atts);

                    if (property.Value != null)
                    {
                        // Recurses with the nested object, so depth is bounded only by the nesting
                        // of the input graph.
                        foreach (var node in GetNodes(property.Value))
                        {
                            yield return node;
                        }
                    }
                    yield return this.CreateEndElement();
                }
                else if (property.Value is IEnumerable && !(property.Value is string))
                {
                    var values = (IEnumerable)property.Value;
                    var atts = new XmlDictionaryNode.AttributeCollection();
                    atts.Add(this.getFormatAttribute("collection"));
                    yield return CreateStartElement(property.Key, "http://nordetra.com/pioneer/items", atts);

                    // Collection members have no keys, so they are named by kind instead.
                    // Attachments become Attachment elements and everything else becomes item. For
                    // example, a list holding "a" and "b" under Tags yields a Tags element with
                    // two item children, whose texts are a and b.
                    foreach (dynamic value in values)
                    {
                        if (value is MessageAttachment)
                        {
                            var attachment = (MessageAttachment)value;
                            var atts2 = new XmlDictionaryNode.AttributeCollection();
                            atts2.Add(this.getFormatAttribute("base64binary"));
                            atts2.Add(this.getAttribute("filename", attachment.FileName));
                            if (attachment.ContentType != null)
                            {
                                atts2.Add(this.getAttribute("content-type", attachment.ContentType.ToString()));
                            }
                            yield return CreateStartElement("Attachment", "http://nordetra.com/pioneer/items", atts2);

                            yield return this.CreateBase64(attachment.GetStream());
                            yield return this.CreateEndElement();
                        }
                        else if (value is ExpandoObject)
                        {
                            var atts2 = new XmlDictionaryNode.AttributeCollection();
                            atts2.Add(this.getFormatAttribute("entity"));
                            // A nested object inside a collection carries the entity format just
                            // like a keyed nested property, only under the fixed name item.
                            yield return CreateStartElement("item", "http://nordetra.com/pioneer/items", atts2);

                            foreach (var node in GetNodes(value))
                            {
                                yield return node;
                            }
                            yield return this.CreateEndElement();
                        }
                        else if (value is XmlValue)
                        {
                            if (((XmlValue)value).ContentType != null)
                            {
                                var atts2 = new XmlDictionaryNode.AttributeCollection();
                                atts2.Add(this.getAttribute("content-type", ((XmlValue)value).ContentType.ToString()));
                                yield return CreateStartElement("item", "http://nordetra.com/pioneer/items", atts2);
                            }
                            else
                            {
                                yield return CreateStartElement("item", "http://nordetra.com/pioneer/items");
                            }
                            yield return GetSimple(value);
                            yield return this.CreateEndElement();
                        }
                        else
                        {
                            yield return CreateStartElement("item", "http://nordetra.com/pioneer/items");
                            yield return GetSimple(value);
                            yield return this.CreateEndElement();
                        }
                    }
                    yield return this.CreateEndElement();
                }
                else
                {
                    if (property.Value is XmlValue && ((XmlValue)property.Value).ContentType != null)
                    {
                        var atts2 = new XmlDictionaryNode.AttributeCollection();
                        atts2.Add(this.getAttribute("content-type", ((XmlValue)property.Value).ContentType.ToString()));
                        yield return CreateStartElement(property.Key, "http://nordetra.com/pioneer/items", atts2);
                    }
                    else
                    {
                        yield return CreateStartElement(property.Key, "http://nordetra.com/pioneer/items");
                    }

                    yield return GetSimple(property.Value);

                    yield return this.CreateEndElement();
                }
            }
        }
    }
}
