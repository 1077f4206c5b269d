using System;
using System.Dynamic;
using System.Globalization;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Net.Mime;

namespace Nordetra.Parsing
{
    /// <summary>
    /// This adapter class allows for easier code when accessing
    /// strongly typed data from XML. It performs a conversion when
    /// the appropriate constructor is called, and will automatically
    /// convert values to known strongly typed .NET values
    /// </summary>
    public class XmlValue : DynamicObject
    {
        #region Property
        /// <summary>
        /// The content type of this XML value. This can be used to
        /// determine if a value is Xml or not. Only XML values have
        /// a null content type.
        /// </summary>
        public ContentType ContentType { get; set; }
        #endregion
        #region Ctors
        /// <summary>
        /// Creates an XML value from its string representation.
        /// </summary>
        public XmlValue(string value)
        {
            _value = value;
        }

        public XmlValue(string value, ContentType contentType)
            : this(value)
        {
            ContentType = contentType;
        }
        #endregion
        #region Bindings
        /// <summary>
        /// Allows explicit conversions of XML values
        /// ** Override **
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // DateTime and TimeSpan use XML schema formats instead of culture-dependent parsing.
            // For example "PT1H30M" converts to 1 hour 30 minutes.
            if (binder.ReturnType == typeof(DateTime))
            {
                try
                {
                    result = XmlConvert.ToDateTime(_value, XmlDateTimeSerializationMode.RoundtripKind);
                    return true;
                }
                catch { }
            }
            else if (binder.ReturnType == typeof(TimeSpan))
            {
                try
                {
                    result = XmlConvert.ToTimeSpan(_value);
                    return true;
                }
                catch { }
            }
            else if (binder.ReturnType == typeof(String))
            {
                result = _value;
                return true;
            }
            else
            {
                try
                {
                    // XML values are culture-free, so "1.5" is one and a half on every machine.
                    result = Convert.ChangeType(_value, binder.ReturnType, CultureInfo.InvariantCulture);
                    return true;
                }
                catch { }
            }

            // T could not be converted - throw
            return base.TryConvert(binder, out result);
        }

        public bool Is<T>()
        {
            try
            {
                // The cast goes through the dynamic binder, so it reaches TryConvert with the same
                // rules as caller code.
                dynamic self = this;
                // try to convert it - it that works, the type is compatible
                var converted = (T)self;
                return true;
            }
            catch { }
            return false;
        }

        public override string ToString()
        {
            return _value;
        }
        #endregion
        #region Private members
        private string _value;
        #endregion
    }
}
