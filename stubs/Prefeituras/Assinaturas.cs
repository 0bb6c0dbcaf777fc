// Part of the stand-in for the municipal web services: checks the XML-DSig signatures of the
// requests that SaoPaulo, SaoPedro, Abrasf and Sil receive.
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Prefeituras
{
    internal static class Assinaturas
    {
        /// <summary>
        /// Checks each signature in doc with SignedXml.CheckSignature, by the certificate its KeyInfo
        /// carries. Returns the first one's certificate, or null when doc holds none, one does not
        /// verify, or (when referencia is given) none of them references #referencia.
        /// </summary>
        internal static X509Certificate2 Conferir(XmlDocument doc, string referencia = null)
        {
            X509Certificate2 primeiro = null;
            bool referenciada = referencia == null;
            foreach (XmlElement assinatura in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().ToList())
            {
                try
                {
                    var signedXml = new SignedXml(doc);
                    signedXml.LoadXml(assinatura);
                    X509Certificate2 cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                    if (cert == null || !signedXml.CheckSignature(cert, true)) return null;
                    primeiro = primeiro ?? cert;
                    referenciada |= signedXml.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == "#" + referencia);
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
            return referenciada ? primeiro : null;
        }
    }
}
