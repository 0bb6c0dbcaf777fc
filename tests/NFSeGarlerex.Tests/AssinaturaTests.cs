/*
 * Tests that EmissorNFSe signs NFSe batch files locally by two routes. In the first, an ABRASF
 * 2.01 RPS is written to a temp folder, and NFSeGeraLoteRPSv2 turns it into a signed lote file. In
 * the second, a São Paulo RPS has its Assinatura text RSA-SHA1 signed with the certificate, and
 * then the whole lote gets an XML-DSig signature. Each test reads the output file back and checks
 * the signatures with SignedXml or the certificate's public key. The tests need the certificate
 * named by Comum.Certificado to be in the current user's personal store.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>Jobs that sign locally: ABRASF 2.01 (AssinaXML) and São Paulo (cSha1SP) batch files.</summary>
    public class AssinaturaTests
    {
        /// <summary>
        /// Fixed RPS input. Its Id RPS77 is the target that the first test expects the signature
        /// reference to point at, and the CNPJ is spliced in from Comum.CNPJ.
        /// </summary>
        const string RpsAbrasf201 =
            "<InfDeclaracaoPrestacaoServico xmlns=\"http://www.abrasf.org.br/nfse.xsd\" Id=\"RPS77\">" +
            "<Rps><IdentificacaoRps><Numero>77</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
            "<DataEmissao>2024-01-10</DataEmissao><Status>1</Status></Rps><Competencia>2024-01-10</Competencia>" +
            "<Servico><Valores><ValorServicos>150.00</ValorServicos></Valores><IssRetido>2</IssRetido>" +
            "<ItemListaServico>01.01</ItemListaServico><Discriminacao>Suporte técnico</Discriminacao>" +
            "<CodigoMunicipio>3151800</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>" +
            "<Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj></CpfCnpj><InscricaoMunicipal>4455</InscricaoMunicipal></Prestador>" +
            "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal>" +
            "</InfDeclaracaoPrestacaoServico>";

        /// <summary>
        /// Writes RpsAbrasf201 to a fresh temp folder and asks for a version "201" lote written to
        /// lote.xml in the same folder. saida is set before the call, so callers can check for the
        /// file whether or not signing succeeds. The certificate is passed by ref to match the
        /// emitter's signature, and any updated value is dropped.
        /// </summary>
        static bool GeraLote201(string certificado, out string saida, out int cStat, out string msg)
        {
            string pasta = Comum.PastaTemp();
            string entrada = Path.Combine(pasta, "rps.xml");
            File.WriteAllText(entrada, RpsAbrasf201);
            saida = Path.Combine(pasta, "lote.xml");
            return new EmissorNFSe().NFSeGeraLoteRPSv2("3151800", entrada, "SIL", ref certificado, saida, "9",
                out string xml, out msg, out cStat, out string msgGravacao, out int cStatGravacao, "201");
        }

        /// <summary>
        /// Verifies one XML-DSig element against the current contents of doc. CheckSignature with
        /// no key argument uses the key carried in the signature's KeyInfo, so this proves the
        /// content is intact rather than which certificate signed it.
        /// </summary>
        static bool AssinaturaConfere(XmlDocument doc, XmlElement assinatura)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(assinatura);
            return signedXml.CheckSignature();
        }

        [Fact]
        public void GeraLoteRPSv2_Versao201_AssinaRpsComSignatureAposInfDeclaracao()
        {
            bool ok = GeraLote201(Comum.Certificado, out string saida, out int cStat, out string msg);

            Assert.True(ok, msg);
            Assert.Equal(5800, cStat);
            XmlDocument doc = new XmlDocument();
            doc.Load(saida);
            XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            // The signature must sit inside Rps, right after InfDeclaracaoPrestacaoServico, and
            // reference that element by its Id rather than the whole document.
            Assert.Equal("Rps", assinatura.ParentNode.LocalName);
            Assert.Equal("InfDeclaracaoPrestacaoServico", assinatura.PreviousSibling.LocalName);
            Assert.Equal("#RPS77", assinatura["SignedInfo"]["Reference"].GetAttribute("URI"));
            Assert.True(AssinaturaConfere(doc, assinatura));

            // the reference covers the RPS: a changed value no longer verifies
            doc.GetElementsByTagName("ValorServicos", "*")[0].InnerText = "1.00";
            // The same signature element is verified again, so only the changed ValorServicos
            // content can make the digest differ.
            Assert.False(AssinaturaConfere(doc, assinatura));
        }

        [Fact]
        public void GeraLoteRPSv2_CertificadoInexistente_FalhaComMotivoDoAssinador()
        {
            // A subject name that is not in the store must fail before anything is written: ok is
            // false, cStat is -1, the message comes from the signer and no output file exists.
            bool ok = GeraLote201("CN=NAO EXISTE NO REPOSITORIO", out string saida, out int cStat, out string msg);

            Assert.False(ok);
            Assert.Equal(-1, cStat);
            Assert.Contains("nenhum certificado digital", msg);
            Assert.False(File.Exists(saida));
        }

        [Fact]
        public void GeraLoteRPSSPSP_AssinaRpsComSha1DoCertificadoEAssinaOLote()
        {
            // Exact text the emitter is expected to sign as ASCII. The check below rebuilds the
            // signature from this string, not from the other XML fields.
            const string conteudo = "00004455A    00000000007720240110TNN000000000015000000000000000000001401N";
            string xml = "<RPS><Assinatura>" + conteudo + "</Assinatura><ChaveRPS><InscricaoPrestador>4455</InscricaoPrestador>" +
                "<SerieRPS>A</SerieRPS><NumeroRPS>77</NumeroRPS></ChaveRPS><DataEmissao>2024-01-10</DataEmissao></RPS>";
            string saida = Path.Combine(Comum.PastaTemp(), "lote-sp.xml");

            // Builds and saves the lote to saida. Whether the file was saved is reported in
            // salvouArq, separately from ok, which is why msg is attached to that assert.
            bool ok = new EmissorNFSe().NFSeGeraLoteRPSSPSP(ref xml, 3550308, Comum.CNPJ, Comum.Certificado, saida,
                out string msg, out int cStat, out bool salvouArq);

            Assert.True(ok);
            Assert.Equal(0, cStat);
            Assert.True(salvouArq, msg);
            XmlDocument doc = new XmlDocument();
            doc.Load(saida);
            byte[] assinaturaRps = Convert.FromBase64String(doc.GetElementsByTagName("Assinatura")[0].InnerText);
            // Finds the same certificate by subject DN. It then checks that the base64 Assinatura
            // text is a PKCS#1 v1.5 SHA-1 RSA signature over conteudo.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Comum.Certificado, false)[0];
            Assert.True(cert.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(conteudo), assinaturaRps, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // The lote signature is a direct child of the root element, so it covers the whole
            // batch, including the already signed RPS.
            XmlElement assinaturaLote = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            Assert.Same(doc.DocumentElement, assinaturaLote.ParentNode);
            Assert.True(AssinaturaConfere(doc, assinaturaLote));
        }
    }
}
