using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The jobs that go through NFSe_Util, with no server: TXT batches, certificate name, validation.</summary>
    public class NFSeUtilTests
    {
        const string TXT = "Numero=1\nSerie=A\nValor=100.00\n\nNumero=2\r\nSerie=A\r\nValor=50.00\r\n";

        static bool GerarLote(string job, string txt, out string xml, out int cStat, out string erros)
        {
            var emissor = new EmissorNFSe();
            string cert = Comum.Certificado, msg;
            switch (job)
            {
                case "SP": return emissor.NFSeGeraLoteRPS("3522604", ref cert, txt, out xml, "15", out cStat, out msg, out erros, "");
                case "SP2": return emissor.NFSeGeraLoteRPSSP2("3550407", ref cert, txt, out xml, "15", out cStat, out msg, "11.222.333/0001-81", out erros, "");
                case "DSF": return emissor.NFSeGeraLoteRPSDSF("3550407", cert, txt, out xml, "15", Comum.CNPJ, "EMPRESA TESTE", out cStat, out msg, out erros, "");
                default: return emissor.NFSeGeraLoteRPS_v2("3550407", ref cert, txt, out xml, "15", out cStat, out msg, out erros, "", "ENVIO");
            }
        }

        [Theory]
        [InlineData("SP", "<CodigoMunicipio>3506003<")]
        [InlineData("SP2", "<CNPJPrestador>11222333000181<")]
        [InlineData("DSF", "<RazaoSocialPrestador>EMPRESA TESTE<")]
        [InlineData("v2", "<TipoLote>ENVIO<")]
        public void GeraLote_TextoNoLeiaute_LoteAssinadoComOsValores(string job, string valor)
        {
            bool ok = GerarLote(job, TXT, out string xml, out int cStat, out string erros);

            Assert.True(ok, erros);
            Assert.Equal(5800, cStat);
            Assert.Contains("<NumeroLote>15<", xml);
            Assert.Contains(valor, xml);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(2, doc.GetElementsByTagName("Rps").Count);
            Assert.Equal("50.00", doc.GetElementsByTagName("Valor")[1].InnerText);
            var assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(assinatura.CheckSignature());
        }

        [Fact]
        public void GeraLote_TextoForaDoLeiaute_RecusaComALinha()
        {
            bool ok = GerarLote("v2", "Numero=1\nSerie=A\nsem sinal de igual\n\nSerie=B", out string xml, out int cStat, out string erros);

            Assert.False(ok);
            Assert.Equal(5801, cStat);
            Assert.Equal("", xml);
            Assert.Contains("Linha 3: sem sinal de igual", erros);
            Assert.Contains("Linha 5: Serie=B - o RPS que começa aqui não tem Numero", erros);
        }

        [Fact]
        public void PegaNomeCertificado_PeloNome_Acha()
        {
            string nome = " " + Comum.Certificado + " ";

            int cStat = new EmissorNFSe().NFSePegaNomeCertificado(ref nome, out string msg);

            Assert.Equal(5401, cStat);
            Assert.Equal(Comum.Certificado, nome);
        }

        [Fact]
        public void PegaNomeCertificado_NomeDesconhecido_Recusa()
        {
            string nome = "CN=NAO EXISTE:99999999000199";

            int cStat = new EmissorNFSe().NFSePegaNomeCertificado(ref nome, out string msg);

            Assert.Equal(5403, cStat);
            Assert.Contains("não encontrado", msg);
        }

        static bool Validar(string xml, out int cStat, out string erros, out int qtdErros)
        {
            string arquivo = Path.Combine(Comum.PastaTemp(), "validar.xml");
            File.WriteAllText(arquivo, xml);
            return new EmissorNFSe().NFSeValidaXML(arquivo, "3550407", out cStat, out string msg, out erros, out qtdErros);
        }

        const string CONSULTA = "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Prestador><CpfCnpj><Cnpj>{0}</Cnpj></CpfCnpj>"
                              + "<InscricaoMunicipal>12345</InscricaoMunicipal></Prestador><Protocolo>123456</Protocolo></ConsultarLoteRpsEnvio>";

        [Fact]
        public void ValidaXML_PeloSchemaDoNamespace_ValidoEInvalido()
        {
            Assert.True(Validar(string.Format(CONSULTA, Comum.CNPJ), out int cStat, out string erros, out int qtdErros));
            Assert.Equal(5501, cStat);
            Assert.Equal(0, qtdErros);

            Assert.False(Validar(string.Format(CONSULTA, "11AB"), out cStat, out erros, out qtdErros));
            Assert.NotEqual(5501, cStat);
            Assert.True(qtdErros > 0);
            Assert.Contains("Cnpj", erros);
            Assert.Equal(qtdErros, erros.Split('\n').Length);
        }

        [Fact]
        public void ValidaXML_NamespaceSemSchema_5506()
        {
            bool ok = Validar("<Lote xmlns=\"urn:sem-schema\"><Numero>1</Numero></Lote>", out int cStat, out string erros, out int qtdErros);

            Assert.True(ok);
            Assert.Equal(5506, cStat);
        }
    }
}
