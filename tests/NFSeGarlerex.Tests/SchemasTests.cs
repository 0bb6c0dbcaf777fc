/*
 * Checks that the lot builder writes lot files the schemas accept, and that sending a lot without
 * NumeroLote is stopped by schema validation before any request goes out. Both tests run in fresh
 * temp folders and compare the outputs with the files written to disk.
 */
using System.IO;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The schemas under NFSe_Util/ (src/NFSe_Util), as the jobs read them.</summary>
    public class SchemasTests
    {
        /// <summary>
        /// A minimal declaration with Id "RPS1" that holds only the RPS identification and the
        /// provider. The first test uses it as the input file, and the second embeds it inside a
        /// hand-built lot.
        /// </summary>
        const string RPS = "<InfDeclaracaoPrestacaoServico xmlns=\"http://www.abrasf.org.br/nfse.xsd\" Id=\"RPS1\">" +
            "<Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps>" +
            "<Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador>" +
            "</InfDeclaracaoPrestacaoServico>";

        // 203: the 2.03 schema; 204: GISS, Mogi Mirim and the standard 2.04 schema (201 is signed: AssinaturaTests).
        [Theory]
        [InlineData("203", "3550407", "<EnviarLoteRpsEnvio")]
        [InlineData("204", "3525904", "<p:EnviarLoteRpsEnvio")]
        [InlineData("204", "3530805", "<EnviarLoteRpsEnvio")]
        [InlineData("204", "3550407", "<EnviarLoteRpsEnvio")]
        public void GeraLoteRPSv2_GravaArquivoQueOSchemaAceita(string versao, string cdMunicipio, string raiz)
        {
            string pasta = Comum.PastaTemp();
            string rps = Path.Combine(pasta, "rps.xml"), lote = Path.Combine(pasta, "lote.xml");
            File.WriteAllText(rps, RPS);
            string certificado = Comum.Certificado;

            // The same EmissorNFSe call covers every schema, chosen by versao and cdMunicipio.
            bool ok = new EmissorNFSe().NFSeGeraLoteRPSv2(cdMunicipio, rps, "SIL", ref certificado, lote, "7",
                out string xml, out string msg, out int cStat, out string msgGrav, out int cStatGrav, versao);

            Assert.True(ok, cStat + " " + msg);
            Assert.Equal(5800, cStat);
            Assert.Equal(0, cStatGrav);
            // The returned xml must match exactly what was written to the lot path.
            Assert.Equal(xml, File.ReadAllText(lote));
            // The raiz values show that, for 3525904, the root element carries the "p:" prefix and
            // the other cases have none.
            Assert.Contains(raiz, xml);
        }

        [Fact]
        public void EnviaLoteRPSv203_LoteSemNumeroLote_RecusadoPeloSchemaComLinhaEPosicao()
        {
            string pasta = Comum.PastaTemp();
            string entrada = Path.Combine(pasta, "lote.xml"), resposta = Path.Combine(pasta, "ret.xml");
            // The LoteRps has an Id but no NumeroLote element, which is what the schema rejects
            // here.
            string lote = "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id=\"7\" versao=\"2.04\">" +
                "<Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj></CpfCnpj></Prestador><QuantidadeRps>1</QuantidadeRps>" +
                "<ListaRps><Rps>" + RPS + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
            File.WriteAllText(entrada, lote);

            // Nothing listens on 127.0.0.1:9: a send that got through would fail there with another code.
            string ret = new EmissorNFSe().NFSeEnviaLoteRPSv203("3550407", Comum.Certificado, 2, "2.04", entrada, resposta,
                out int cStat, out string msg, Comum.CNPJ, out string nrLote, out string dtReceb, out string protocolo,
                out string lista, out string msgGrav, out int cStatGrav, "http://127.0.0.1:9", "", "", "");

            Assert.Equal("", ret);
            Assert.Equal(-4, cStat);
            Assert.Contains("NumeroLote", msg);
            // The whole lot is written on one line, so the position report always says linha 1 and
            // only the column varies.
            Assert.Matches(@"\(linha 1 posição \d+\)\.$", msg);
            // The input file is left unchanged and no response file appears, which shows the lot
            // was rejected before any send.
            Assert.Equal(lote, File.ReadAllText(entrada));
            Assert.False(File.Exists(resposta));
        }
    }
}
