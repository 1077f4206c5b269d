/*
 * Adapts a sequence of XmlDictionaryNode objects, produced by a derived class's GetNodes, into an
 * XmlDictionaryReader that moves forward one node per Read. Read pulls the next node from a lazily
 * created enumerator. It keeps a stack of open elements and a matching chain of namespace scopes,
 * and it rejects end nodes that don't match the innermost open element. Attribute navigation swaps
 * in synthetic attribute and attribute-value nodes while remembering the owning element, so
 * MoveToElement can return to it. Text nodes carry either a string or a Stream, and a Stream is
 * exposed as base64 text through Value or as raw bytes through ReadContentAsBase64.
 */
namespace Nordetra.Parsing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using System.Xml;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Derived classes supply nodes through GetNodes and build them with the protected Create
    /// helpers below.
    /// </summary>
    public abstract class XmlDictionaryNodeStreamReader : XmlDictionaryReader
    {
        /// <summary>
        /// Created on the first Read, which runs from the constructor, so GetNodes is called before
        /// any derived constructor body has run.
        /// </summary>
        IEnumerator<XmlDictionaryNode> _reader;
        XmlDictionaryNode _currentNode;
        bool _eof;
        /// <summary>
        /// The element whose attribute list the MoveTo*Attribute methods walk. Read sets it to each
        /// new node and MoveToFirstAttribute to the current node, so it stays fixed while the
        /// current node is a synthetic attribute node.
        /// </summary>
        XmlDictionaryNode _attributeElement;
        /// <summary>
        /// Start elements not yet closed, innermost on top. Read pushes on Element and pops on a
        /// matching EndElement, and both Depth and CreateEndElement are derived from it.
        /// </summary>
        Stack<XmlDictionaryNode> _nodeStack = new Stack<XmlDictionaryNode>();
        /// <summary>
        /// The attribute currently positioned on, or null. MoveToNextAttribute compares it by
        /// reference against entries of the owning element's collection.
        /// </summary>
        Tuple<XmlQualifiedName, string> _lastAttribute;
        ReadState _readState = ReadState.Interactive;
        XmlNameTable _nameTable;
        /// <summary>
        /// Set once ReadAttributeValue has moved onto the value, so a second call returns false;
        /// setCurrentAttribute clears it.
        /// </summary>
        bool _attributeRead;
        /// <summary>
        /// Holds one scope per open element, pushed and popped alongside _nodeStack, so prefix
        /// lookups see only bindings from enclosing elements.
        /// </summary>
        XmlNamespaceManager _namespaces;

        protected abstract IEnumerable<XmlDictionaryNode> GetNodes();

        protected XmlDictionaryNodeStreamReader()
        {
            _nameTable = new NameTable();
            _namespaces = new XmlNamespaceManager(_nameTable);
            // Positions the reader on the first node, so NodeType reflects that node right after
            // construction; an empty sequence leaves the reader at EndOfFile.
            Read();
        }

        protected XmlDictionaryNode CurrentNode
        {
            get { return _currentNode; }
        }

        public override int AttributeCount
        {
            get { return CurrentNode.Attributes.Count; }
        }

        public override bool CanResolveEntity
        {
            get { return false; }
        }

        public override string BaseURI
        {
            get { return string.Empty; }
        }

        public override int Depth
        {
            get
            {
                // Text and end nodes are never pushed, so they get one level added. With <a>x</a>,
                // the stack holds a while on a (0), still a on x (0+1=1), and is empty on the end
                // node (-1+1=0).
                var depth = _nodeStack.Count - 1;
                if (NodeType == XmlNodeType.Text || NodeType == XmlNodeType.EndElement)
                {
                    depth++;
                }
                return depth;
            }
        }

        public override bool EOF
        {
            get { return _eof; }
        }

        public override string GetAttribute(int i)
        {
            return _currentNode.Attributes[i].Item2;
        }

        public override string GetAttribute(string name, string namespaceURI)
        {
            return _currentNode.Attributes[namespaceURI, name];
        }

        public override string GetAttribute(string name)
        {
            return _currentNode.Attributes[name];
        }

        public override bool IsEmptyElement
        {
            // Elements are never reported empty, so each start node is closed by its own end node,
            // which Read checks against the stack.
            get { return false; }
        }

        public override string LocalName
        {
            get { return _currentNode.LocalName; }
        }

        public override string LookupNamespace(string prefix)
        {
            return _namespaces.LookupNamespace(prefix);
        }

        public override void MoveToAttribute(int i)
        {
            setCurrentAttribute(_attributeElement.Attributes[i]);
        }

        public override bool MoveToAttribute(string name, string ns)
        {
            foreach (var attribute in _attributeElement.Attributes)
            {
                if (name == attribute.Item1.Name && ns == attribute.Item1.Namespace)
                {
                    setCurrentAttribute(attribute);
                    return true;
                }
            }
            return false;
        }

        public override bool MoveToAttribute(string name)
        {
            foreach (var attribute in _attributeElement.Attributes)
            {
                if (name == attribute.Item1.Name)
                {
                    setCurrentAttribute(attribute);
                    return true;
                }
            }
            return false;
        }

        public override bool MoveToElement()
        {
            // Attribute and attribute-value nodes are synthetic, so returning means restoring the
            // saved owner. Clearing _lastAttribute makes a later MoveToNextAttribute start again
            // from the first attribute.
            if (_currentNode is AttributeXmlDictionaryNode || _currentNode is AttributeValueXmlDictionaryNode)
            {
                _currentNode = _attributeElement;
                _lastAttribute = null;
                return true;
            }
            else
                return _currentNode.XmlNodeType == XmlNodeType.Element;
        }

        void setCurrentAttribute(Tuple<XmlQualifiedName, string> attribute)
        {
            // A fresh attribute node replaces the current one, and the flag is reset so
            // ReadAttributeValue yields its value once for this attribute.
            _attributeRead = false;
            _lastAttribute = attribute;
            _currentNode = new AttributeXmlDictionaryNode(attribute);
        }

        public override bool MoveToFirstAttribute()
        {
            if (_currentNode.Attributes.Count > 0)
            {
                // Remembered before the current node is replaced, because the attribute node has
                // its own empty collection.
                _attributeElement = _currentNode;
                setCurrentAttribute(_currentNode.Attributes[0]);
                return true;
            }
            return false;
        }

        public override bool MoveToNextAttribute()
        {
            // prev starts as null, so when _lastAttribute is null the first entry is chosen. With
            // attributes a, b, c and _lastAttribute b, prev becomes a, then b, and c is selected.
            // When on c, the loop ends and false is returned.
            Tuple<XmlQualifiedName, string> prev = null;
            foreach (var attrib in _attributeElement.Attributes)
            {
                if (prev == _lastAttribute)
                {
                    setCurrentAttribute(attrib);
                    return true;
                }
                prev = attrib;
            }
            return false;
        }

        public override XmlNameTable NameTable
        {
            get { return _nameTable; }
        }

        public override string NamespaceURI
        {
            get { return _currentNode.Namespace; }
        }

        public override XmlNodeType NodeType
        {
            get
            {
                if (_currentNode == null)
                {
                    return XmlNodeType.None;
                }
                return _currentNode.XmlNodeType;
            }
        }

        public override string Prefix
        {
            get
            {
                // The prefix comes from the bindings currently in scope; a node with no namespace
                // reports null.
                if (!string.IsNullOrEmpty(_currentNode.Namespace))
                {
                    return _namespaces.LookupPrefix(_currentNode.Namespace);
                }
                return null;
            }
        }

        protected class XmlDictionaryNode
        {
            public class AttributeCollection : Collection<Tuple<XmlQualifiedName, string>>
            {
                /// <summary>
                /// Matches on local name only, ignoring namespace, and returns the first match or
                /// null if none matches.
                /// </summary>
                public string this[string name]
                {
                    get
                    {
                        foreach (var attribute in this)
                        {
                            if (attribute.Item1.Name == name)
                            {
                                return attribute.Item2;
                            }
                        }
                        return null;
                    }
                }

                public string this[string namespaceURI, string name]
                {
                    get
                    {
                        foreach (var attribute in this)
                        {
                            if (attribute.Item1.Name == name && attribute.Item1.Namespace == namespaceURI)
                            {
                                return attribute.Item2;
                            }
                        }
                        return null;
                    }
                }
            }

            internal XmlDictionaryNode(string localName, string namespaceURI) : this(localName, namespaceURI, new AttributeCollection())
            {
            }

            internal XmlDictionaryNode(string localName, string namespaceURI, AttributeCollection attributes)
            {
                LocalName = localName;
                Namespace = namespaceURI;
                Attributes = attributes;
            }

            internal XmlDictionaryNode(string prefix, string localName, string namespaceURI)
                : this(prefix, localName, namespaceURI, new AttributeCollection())
            {
            }

            internal XmlDictionaryNode(string prefix, string localName, string namespaceURI, AttributeCollection attributes)
            {
                LocalName = localName;
                Namespace = namespaceURI;
                Prefix = prefix;
                Attributes = attributes;
            }

            /// <summary>
            /// A text node with no name whose Value is a stream; Value encodes it to base64, and
            /// ReadContentAsBase64 reads it raw.
            /// </summary>
            internal static XmlDictionaryNode CreateBase64(Stream stream)
            {
                var node = new XmlDictionaryNode(string.Empty, string.Empty);
                node.Value = stream;
                node.XmlNodeType = XmlNodeType.Text;
                return node;
            }

            internal static XmlDictionaryNode CreateText(string text)
            {
                var node = new XmlDictionaryNode(string.Empty, string.Empty);
                node.Value = text;
                node.XmlNodeType = XmlNodeType.Text;
                return node;
            }

            internal static XmlDictionaryNode CreateElementStart(string localName, string namespaceURI)
            {
                var node = new XmlDictionaryNode(localName, namespaceURI);
                node.XmlNodeType = XmlNodeType.Element;
                return node;
            }

            internal static XmlDictionaryNode CreateElementStart(string localName, string namespaceURI, AttributeCollection attributes)
            {
                var node = new XmlDictionaryNode(localName, namespaceURI, attributes);
                node.XmlNodeType = XmlNodeType.Element;
                return node;
            }

            internal static XmlDictionaryNode CreateElementStart(string prefix, string localName, string namespaceURI)
            {
                var node = new XmlDictionaryNode(prefix, localName, namespaceURI);
                node.XmlNodeType = XmlNodeType.Element;
                return node;
            }

            internal static XmlDictionaryNode CreateElementStart(string prefix, string localName, string namespaceURI, AttributeCollection attributes)
            {
                var node = new XmlDictionaryNode(prefix, localName, namespaceURI, attributes);
                node.XmlNodeType = XmlNodeType.Element;
                return node;
            }

            internal static XmlDictionaryNode CreateElementEnd(string prefix, string localName, string namespaceURI)
            {
                var node = new XmlDictionaryNode(prefix, localName, namespaceURI);
                node.XmlNodeType = XmlNodeType.EndElement;
                return node;
            }

            public string Prefix { get; internal set; }
            public string Namespace { get; protected set; }
            public string LocalName { get; protected set; }
            public virtual XmlNodeType XmlNodeType { get; protected set; }
            public object Value { get; internal set; }
            public AttributeCollection Attributes { get; private set; }
        }

        /// <summary>
        /// Represents an attribute's text after ReadAttributeValue. It keeps the attribute's name
        /// and value but always reports Text.
        /// </summary>
        private class AttributeValueXmlDictionaryNode : XmlDictionaryNode
        {
            public AttributeValueXmlDictionaryNode(AttributeXmlDictionaryNode node) : base(node.LocalName, node.Namespace)
            {
                Value = node.Value;
            }

            public override XmlNodeType XmlNodeType
            {
                get
                {
                    return XmlNodeType.Text;
                }
            }
        }

        private class AttributeXmlDictionaryNode : XmlDictionaryNode
        {
            /// <summary>
            /// The tuple's qualified name supplies the local name and namespace, and its string
            /// becomes Value.
            /// </summary>
            public AttributeXmlDictionaryNode(Tuple<XmlQualifiedName, string> attribute) : base(attribute.Item1.Name, attribute.Item1.Namespace)
            {
                XmlNodeType = XmlNodeType.Attribute;
                Value = attribute.Item2;
            }
        }

        public override XmlNodeType MoveToContent()
        {
            return base.MoveToContent();
        }

        public override bool Read()
        {
            if (_readState == ReadState.Closed)
            {
                throw new InvalidOperationException("The reader is closed.");
            }
            if (_reader == null)
            {
                // Created lazily here rather than in the constructor body, so the first call, made
                // from the constructor, starts the enumeration.
                _reader = GetNodes().GetEnumerator();
            }
            // At end of input Current is still read and becomes the current node, but no stack or
            // namespace work is done.
            _eof = !_reader.MoveNext();

            var node = _reader.Current;

            if (!_eof)
            {
                if (node.XmlNodeType == XmlNodeType.Element)
                {
                    _namespaces.PushScope();
                    _nodeStack.Push(node);
                    // An unprefixed element with a namespace declares it as the default namespace,
                    // and its Prefix is then set from the manager's lookup for that namespace. A
                    // prefixed element binds its own prefix instead.
                    if (string.IsNullOrEmpty(node.Prefix) && !string.IsNullOrEmpty(node.Namespace))
                    {
                        _namespaces.AddNamespace(string.Empty, node.Namespace);
                        node.Prefix = _namespaces.LookupPrefix(node.Namespace);
                    }
                    else if (!string.IsNullOrEmpty(node.Namespace))
                    {
                        _namespaces.AddNamespace(node.Prefix, node.Namespace);
                    }
                }
                else if (node.XmlNodeType == XmlNodeType.EndElement)
                {
                    // Only the name and namespace are compared, so the sequence must close
                    // elements innermost first; a mismatch throws before any state changes.
                    var last = _nodeStack.Peek();
                    if (last.LocalName != node.LocalName || last.Namespace != node.Namespace)
                    {
                        throw new InvalidOperationException("The element " + last.LocalName + " was not properly closed");
                    }
                    _nodeStack.Pop();
                    _namespaces.PopScope();
                }
            }
            _currentNode = node;
            // Attributes are taken from the node just read, and MoveToNextAttribute starts at the
            // first.
            _attributeElement = node;
            _lastAttribute = null;
            // Close does not change _readState, so this alternates only between Interactive and
            // EndOfFile.
            _readState = _eof ? ReadState.EndOfFile : ReadState.Interactive;
            return !_eof;
        }

        public override bool ReadAttributeValue()
        {
            // Only works when positioned on an attribute node, that is, after a MoveTo*Attribute
            // call and before the value has been read.
            if (CurrentNode is AttributeXmlDictionaryNode)
            {
                if (_attributeRead)
                    return false;
                else
                {
                    // Swaps in a Text-typed node with the same value. _lastAttribute is kept, so
                    // MoveToNextAttribute continues from this attribute.
                    _currentNode = new AttributeValueXmlDictionaryNode((AttributeXmlDictionaryNode)_currentNode);
                    _attributeRead = true;
                    return true;
                }
            }
            return false;
        }

        public override bool CanReadBinaryContent
        {
            get { return true; }
        }

        public override int ReadContentAsBase64(byte[] buffer, int index, int count)
        {

            // Once the Value getter has run, the node holds the base64 string rather than the
            // stream, so this then throws.
            var stream = _currentNode.Value as Stream;
            if (stream == null)
            {
                throw new XmlException("Cannot read base64 data from a node with non-stream data");
            }
            // May return fewer bytes than count. Callers keep calling until 0 is returned.
            var result = stream.Read(buffer, index, count);
            if (result == 0)
            {
                // A zero-byte read means the stream is exhausted, and the reader then advances
                // past the text node on its own.
                Read();
            }
            return result;
        }

        public override ReadState ReadState
        {
            get { return _readState; }
        }

        public override void ResolveEntity()
        {
            throw new NotSupportedException();
        }

        public override string Value
        {
            get
            {
                var val = _currentNode.Value;

                // The stream is read to its end, so the encoded string is stored back on the node
                // and later calls return it unchanged. For example, bytes 1, 2, 3 give "AQID".
                if (val is Stream)
                {
                    using (var str = new MemoryStream())
                    {
                        ((Stream)val).CopyTo(str);
                        return (string)(_currentNode.Value = Convert.ToBase64String(str.ToArray()));
                    }
                }
                else
                {
                    // Convert.ToString turns a null Value into an empty string.
                    return Convert.ToString(_currentNode.Value);
                }
            }
        }

        protected XmlDictionaryNode CreateBase64(Stream stream)
        {
            return XmlDictionaryNode.CreateBase64(stream);
        }

        protected XmlDictionaryNode CreateText(string text)
        {
            return XmlDictionaryNode.CreateText(text);
        }

        protected XmlDictionaryNode CreateValue(object value)
        {
            // Wrapping the value in an XElement gives its XML text form rather than the culture
            // form. For example, true becomes "true" instead of "True". The element name is
            // discarded.
            var xel = new XElement("name", value);
            return XmlDictionaryNode.CreateText(xel.Value);
        }

        protected XmlDictionaryNode CreateStartElement(string localName, string namespaceURI)
        {
            return XmlDictionaryNode.CreateElementStart(localName, namespaceURI);
        }

        /// <summary>
        /// Builds an element start carrying the given attributes, the same as the
        /// CreateStartElement overload that takes attributes.
        /// </summary>
        protected XmlDictionaryNode CreateStateElement(string localName, string namespaceURI, XmlDictionaryNode.AttributeCollection attributes)
        {
            return XmlDictionaryNode.CreateElementStart(localName, namespaceURI, attributes);
        }

        protected XmlDictionaryNode CreateStartElement(string prefix, string localName, string namespaceURI)
        {
            return XmlDictionaryNode.CreateElementStart(prefix, localName, namespaceURI);
        }

        protected XmlDictionaryNode CreateStartElement(string localName, string namespaceURI, XmlDictionaryNode.AttributeCollection attributes)
        {
            return XmlDictionaryNode.CreateElementStart(localName, namespaceURI, attributes);
        }

        protected XmlDictionaryNode CreateEndElement()
        {
            // Reads the open-element stack as Read has left it. The nodes must therefore be
            // produced lazily, after the matching start node has been read; on an empty stack Peek
            // throws InvalidOperationException.
            var el = _nodeStack.Peek();
            if (el.XmlNodeType == XmlNodeType.Element)
            {
                // The end node copies the open element's prefix, name and namespace, so it passes
                // the check in Read.
                return XmlDictionaryNode.CreateElementEnd(el.Prefix, el.LocalName, el.Namespace);
            }
            else
            {
                _nodeStack.Pop();
                var parent = _nodeStack.Pop();
                if (parent.XmlNodeType == XmlNodeType.Element)
                {
                    _nodeStack.Push(parent);
                    _nodeStack.Push(el);
                    return XmlDictionaryNode.CreateElementEnd(el.Prefix, parent.LocalName, parent.Namespace);
                }
                else
                {
                    throw new InvalidOperationException("The current node cannot be ended.");
                }
            }
        }

        public override void Close()
        {
        }
    }
}
