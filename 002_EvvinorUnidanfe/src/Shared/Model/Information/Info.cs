/*
 * Root of the account-list XML. A string converts implicitly to Info by deserializing it with
 * XmlSerializer, and the source text is kept in XML.
 */
using Evvinor.Unidanfe.Enumerations;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Evvinor.Unidanfe.Utility;
using System.IO;

namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "info")]
    public class Info
    {
        [XmlIgnore]
        internal string XML { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "contaEmail")]
        public System.Collections.Generic.List<ContaEmail> ContasEmail { get; set; }

        /// <summary>
        /// Deserialize throws InvalidOperationException on malformed XML or a root other than info,
        /// and a null string makes the StringReader constructor throw ArgumentNullException.
        /// </summary>
        public static implicit operator Info(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Info));

            using (StringReader reader = new StringReader(xml))
            {
                var ini = (Info)serializer.Deserialize(reader);
                ini.XML = xml;
                return ini;
            }
        }
    }
}
