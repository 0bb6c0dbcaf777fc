using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace NFSeGarlerex.Ferramentas
{
    class Assinatura
    {
        /// <summary>
        /// Assina o XML: sem tag, o documento inteiro (Signature no fim do elemento raiz); com tag,
        /// o elemento tag pelo seu atributo atributoId (Signature logo após o elemento).
        /// </summary>
        internal string Assinar(string xml, string tag, string atributoId, string certificado, out int cStat, out string msgResultado)
        {
            return AssinarXML(xml, certificado, tag, atributoId, "", out cStat, out msgResultado);
        }

        /// <summary>
        /// Assinatura do RPS de São Paulo: RSA sobre o SHA-1 dos bytes ASCII do conteúdo, em base64.
        /// </summary>
        internal static string cSha1SP(string conteudo, X509Certificate2 cert)
        {
            RSA chave = cert.GetRSAPrivateKey();
            return Convert.ToBase64String(chave.SignData(Encoding.ASCII.GetBytes(conteudo), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// XML-DSig envelopado (RSA-SHA1, digest SHA-1, transforms enveloped-signature e C14N,
        /// KeyInfo com o certificado X509) com o certificado de nome certificado.
        /// Com tag: assina o elemento tag cujo atributo atributoId vale id (qualquer valor, se id
        /// vazio) e põe a Signature logo após ele. Sem tag: assina o elemento de Id igual a id (ou
        /// o documento inteiro, se id vazio) e põe a Signature no fim do elemento raiz.
        /// Sucesso: cStat 0. Erro: retorna "" com cStat negativo e o motivo em msgResultado.
        /// </summary>
        internal static string AssinarXML(string xml, string certificado, string tag, string atributoId, string id, out int cStat, out string msgResultado)
        {
            try
            {
                X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cert == null)
                    return "";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                XmlElement elemento = null;
                if (!string.IsNullOrEmpty(tag))
                {
                    foreach (XmlElement item in doc.GetElementsByTagName(tag, "*"))
                    {
                        if (item.HasAttribute(atributoId) && (string.IsNullOrEmpty(id) || item.GetAttribute(atributoId) == id))
                        {
                            elemento = item;
                            break;
                        }
                    }
                    if (elemento == null)
                    {
                        cStat = -2;
                        msgResultado = "Erro ao assinar: elemento " + tag + " com atributo " + atributoId + (string.IsNullOrEmpty(id) ? "" : " '" + id + "'") + " não encontrado no XML.";
                        return "";
                    }
                    id = elemento.GetAttribute(atributoId);
                }

                SignedXmlComPrefixo signedXml = new SignedXmlComPrefixo(doc);
                if (!string.IsNullOrEmpty(id) && signedXml.GetIdElement(doc, id) == null)
                {
                    cStat = -2;
                    msgResultado = "Erro ao assinar: nenhum elemento com Id '" + id + "' no XML.";
                    return "";
                }

                signedXml.SigningKey = cert.GetRSAPrivateKey();
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference referencia = new Reference(string.IsNullOrEmpty(id) ? "" : "#" + id);
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                XmlNode signature = doc.ImportNode(signedXml.GetXml(), true);
                if (elemento == null)
                    doc.DocumentElement.AppendChild(signature);
                else
                    elemento.ParentNode.InsertAfter(signature, elemento);

                cStat = 0;
                msgResultado = "XML assinado com sucesso.";
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                cStat = -3;
                msgResultado = "Erro ao assinar o XML: " + ex.Message;
                return "";
            }
        }
    }
}
