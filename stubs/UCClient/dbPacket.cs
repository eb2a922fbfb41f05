// Stands in for the UC Server's client library, which can't be had: a packet of named values and
// sub-packets, kept as one XML element.
using System.Collections.Generic;
using System.Xml.Linq;

namespace UCClient
{
    public class dbPacket
    {
        private XElement element;

        /// <summary>
        /// values as "Key=Value,Key=Value"; each becomes an attribute of the packet.
        /// </summary>
        public dbPacket(string name, string values)
        {
            element = new XElement(name);
            foreach (string pair in values.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    element.SetAttributeValue(pair.Substring(0, eq), pair.Substring(eq + 1));
            }
        }

        internal dbPacket(XElement element)
        {
            this.element = element;
        }

        public string Name
        {
            get { return element.Name.LocalName; }
        }

        public object get_Value(string name, object defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : attribute.Value;
        }

        public object this[string name, object defaultValue]
        {
            get { return get_Value(name, defaultValue); }
        }

        public string get_Attribute(string name, object defaultValue)
        {
            return get_Value(name, defaultValue).ToString();
        }

        /// <summary>
        /// The first sub-packet of that name; a new one when there is none and create is true, else
        /// null.
        /// </summary>
        public dbPacket get_SubPacket(string name, bool create)
        {
            XElement sub = element.Element(name);
            if (sub == null && create)
            {
                sub = new XElement(name);
                element.Add(sub);
            }
            return sub == null ? null : new dbPacket(sub);
        }

        public List<dbPacket> SubPackets
        {
            get
            {
                List<dbPacket> subs = new List<dbPacket>();
                foreach (XElement sub in element.Elements())
                    subs.Add(new dbPacket(sub));
                return subs;
            }
        }

        /// <summary>
        /// One line of XML, as the packet travels to and from the UC Server.
        /// </summary>
        public override string ToString()
        {
            return element.ToString(SaveOptions.DisableFormatting);
        }

        public static dbPacket Parse(string text)
        {
            return new dbPacket(XElement.Parse(text));
        }
    }
}
