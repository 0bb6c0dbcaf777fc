/*
 * Extends SignedXml so that a reference Id is resolved by searching the whole document for any
 * element whose Id attribute equals it.
 */
using System.Xml;
using System.Security.Cryptography.Xml;

namespace NFSeGarlerex.Ferramentas
{
    class SignedXmlComPrefixo : SignedXml
    {
        public SignedXmlComPrefixo(XmlDocument doc) : base(doc)
        {
        }

        public SignedXmlComPrefixo(XmlElement element) : base(element)
        {
        }

        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            return doc.SelectSingleNode("//*[@Id='" + id + "']") as XmlElement;
        }
    }
}
