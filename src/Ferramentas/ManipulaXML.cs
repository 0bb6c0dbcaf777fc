/*
 * Reads values out of XML text and checks XML against an XSD file. The two lookups differ: the
 * attribute lookup ignores namespaces and swallows parse errors, while the element lookup compares
 * qualified names and lets malformed XML throw. Schema validation reports the first violation with
 * its line and column. Envelope removal pulls escaped inner XML out of a wrapper element.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.IO;

namespace NFSeGarlerex.Ferramentas
{
    class ManipulaXML
    {
        /// <summary>
        /// Returns the first matching attribute value in document order. It returns an empty string
        /// when the XML is blank, cannot be parsed or has no match. An empty nomePaiTag skips the
        /// parent check.
        /// </summary>
        internal static string BuscaConteudoAtributo(string XML, string nomeTag, string nomePaiTag, string nomeAtributo)
        {
            if (string.IsNullOrWhiteSpace(XML))
            {
                return string.Empty;
            }

            try
            {
                var conteudo = from f in XDocument.Parse(XML).Descendants() where f.Name.LocalName == nomeTag select f;

                foreach (var item in conteudo)
                {
                    if ((string.IsNullOrEmpty(nomePaiTag) == true) || (item.Parent != null && item.Parent.Name.LocalName == nomePaiTag))
                    {
                        // The exact name is tried first, then any attribute with the same local
                        // name, so a prefixed attribute is still found.
                        var atributo = item.Attribute(nomeAtributo) ?? item.Attributes().FirstOrDefault(a => a.Name.LocalName == nomeAtributo);

                        if (atributo != null)
                        {
                            return atributo.Value;
                        }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
            return string.Empty;
        }

        internal static string BuscaConteudoTag(string XML, string nomeTag, string nomePaiTag)
        {
            if (string.IsNullOrWhiteSpace(XML))
            {
                return "";
            }

            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(XML);

            // GetElementsByTagName and Name use the qualified name, so a prefix in the document
            // must also appear in nomeTag and nomePaiTag. An empty nomePaiTag matches nothing
            // here.
            foreach (XmlNode item in xmlDoc.GetElementsByTagName(nomeTag))
            {
                var nomePai = item.ParentNode.Name;
                var nome = item.Name;
                var valor = "";

                if (item.LastChild != null)
                {
                    // Only the last child's text is taken: for <a>x<b>y</b></a> the result is "y".
                    // Because whitespace is preserved, whitespace after the last child element
                    // becomes the last child.
                    valor = item.LastChild.InnerText;
                }

                if ((nomeTag == nome) && (nomePaiTag == nomePai))
                {
                    return valor;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns true with the default message and cStat 0 when the XML loads through the
        /// validating reader. Any failure, including a missing schema file or malformed XML,
        /// returns false with cStat -4.
        /// </summary>
        internal static bool ValidaXMLSchema(string pathSchemas, string namespaceXml, string Xml, out string msgRetorno, out int cStat)
        {
            msgRetorno = "XML válido!";
            cStat = 0;
            XmlReaderSettings rSettings;
            XmlSchemaSet xss;
            XmlReader rXmlReader;
            XmlDocument xmlDoc = new System.Xml.XmlDocument();

            try
            {
                rSettings = new XmlReaderSettings();
                rSettings.Schemas.Add(namespaceXml, pathSchemas);
                rSettings.ValidationType = ValidationType.Schema;

                xss = new XmlSchemaSet();
                xss.Add(namespaceXml, pathSchemas);

                //Faz a leitura do XML
                rXmlReader = XmlReader.Create(new StringReader(Xml), rSettings);

                //Faz a validação do XML com o schema adicionado a coleção
                xmlDoc.Schemas.Add(xss);

                // Validation happens here, as Load pulls nodes through the schema-validating
                // reader; the first violation throws XmlSchemaValidationException.
                xmlDoc.Load(rXmlReader);
            }
            catch (System.Xml.Schema.XmlSchemaValidationException exc)
            {
                #region
                int linha = exc.LineNumber;
                int coluna = exc.LinePosition;

                //retorna a mensagem de erro
                msgRetorno = string.Format("{0} (linha {1} posição {2}).", exc.Message, linha, coluna);
                cStat = -4;
                return false;
                #endregion
            }
            catch (Exception e)
            {
                msgRetorno = e.Message;
                cStat = -4;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The ns2 prefix is removed as plain text so the element can be found by its unprefixed
        /// name. The result is the text of the first match's last child.
        /// </summary>
        internal static string RemoveEnvelope(string XML, string tagInicioXml)
        {
            //Limpa as TAGs de namespace malditas do .net
            XML = XML.Replace("</ns2:", "</");
            XML = XML.Replace("<ns2:", "<");

            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(XML);

            XmlNodeList nodelist = xmlDoc.GetElementsByTagName(tagInicioXml);

            string InnerXML = "";
            if (nodelist.Count > 0 && nodelist.Item(0).LastChild != null)
            {
                // InnerText decodes entities, so a body of &lt;a/&gt; comes back as the XML text
                // <a/>. An absent or empty element yields an empty string.
                InnerXML = nodelist.Item(0).LastChild.InnerText;
            }

            return InnerXML;
        }
    }
}
