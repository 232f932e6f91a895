// Stand-in for the licence-file reader library Portable.Licensing (not served by any registry
// here), written from its callers: only the members they call. A licence is XML with root
// <License> and children Id, Type, Expiration, Quantity, Customer (Name, Email), ProductFeatures
// (<Feature name="...">value</Feature>) and Signature: the Base64 ECDSA P-256/SHA-256 signature
// over the UTF-8 of the <License> element without Signature, written without formatting.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2
    }

    /// <summary>A licence read from XML; its values are read from the XML when asked for.</summary>
    public class License
    {
        internal readonly XElement Xml;

        private License(XElement xml)
        {
            Xml = xml;
        }

        /// <summary>Parses licence XML; malformed XML throws XmlException. Whitespace between
        /// elements is dropped, so reformatting the file does not change what is signed.</summary>
        public static License Load(string xml)
        {
            return new License(XElement.Parse(xml, LoadOptions.None));
        }

        /// <summary>The Type element; a missing or unknown type throws.</summary>
        public LicenseType Type
        {
            get { return (LicenseType)Enum.Parse(typeof(LicenseType), Tag("Type"), false); }
        }

        /// <summary>The Expiration element (RFC 1123 as written by the real library, or any date
        /// the invariant culture reads); without it the licence never expires.</summary>
        public DateTime Expiration
        {
            get
            {
                string text = Tag("Expiration");
                return string.IsNullOrEmpty(text) ? DateTime.MaxValue : DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
        }

        public Customer Customer
        {
            get { return new Customer(Xml.Element("Customer")); }
        }

        public LicenseAttributes ProductFeatures
        {
            get { return new LicenseAttributes(Xml.Element("ProductFeatures")); }
        }

        private string Tag(string name)
        {
            XElement element = Xml.Element(name);
            return element == null ? null : element.Value;
        }
    }

    public class Customer
    {
        private readonly XElement xml;

        internal Customer(XElement xml)
        {
            this.xml = xml;
        }

        /// <summary>The Name element of Customer, or null if either is missing.</summary>
        public string Name
        {
            get { return xml == null || xml.Element("Name") == null ? null : xml.Element("Name").Value; }
        }
    }

    public class LicenseAttributes
    {
        private readonly XElement xml;

        internal LicenseAttributes(XElement xml)
        {
            this.xml = xml;
        }

        /// <summary>The value of the first Feature whose name attribute equals key, or null.</summary>
        public string Get(string key)
        {
            if (xml == null)
                return null;
            XElement feature = xml.Elements("Feature").FirstOrDefault(e => (string)e.Attribute("name") == key);
            return feature == null ? null : feature.Value;
        }
    }
}
