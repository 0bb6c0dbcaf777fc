/*
 * Sends DPS documents for municipality 3506003 to the shared server through fx.Proxy, then checks
 * each outcome against the notes the server's Sil service recorded. Dps builds the document, Envia
 * writes it to a temp file and sends it, and Emitida issues a note whose key the cancel and query
 * tests use. Each key is derived from DateTime.Now.Ticks, so repeated runs against the same server
 * send different DPS numbers.
 */
using System;
using System.IO;
using System.Linq;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>National NFS-e through SIL's NotaFiscalNacional service (Bauru, 3506003).</summary>
    [Collection("Servidor")]
    public class SilTests
    {
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public SilTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        private static string Dps(long nDPS)
        {
            // The Id suffix is nDPS zero-padded to 15 digits, so 42 becomes 000000000000042.
            // Callers take Ticks modulo 10^12, which always fits in those 15 digits.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\">" +
                "<infDPS Id=\"DPS350600321122233300018100001" + nDPS.ToString("D15") + "\"><tpAmb>2</tpAmb><dhEmi>2026-01-10T10:00:00-03:00</dhEmi>" +
                "<verAplic>1.0</verAplic><serie>1</serie><nDPS>" + nDPS + "</nDPS><dCompet>2026-01-10</dCompet><tpEmit>1</tpEmit><cLocEmi>3506003</cLocEmi>" +
                "<prest><CNPJ>" + Comum.CNPJ + "</CNPJ><regTrib><opSimpNac>1</opSimpNac><regEspTrib>0</regEspTrib></regTrib></prest>" +
                "<serv><locPrest><cLocPrestacao>3506003</cLocPrestacao></locPrest><cServ><cTribNac>010701</cTribNac><xDescServ>Suporte</xDescServ></cServ></serv>" +
                "<valores><vServPrest><vServ>150.00</vServ></vServPrest><trib><tribMun><tribISSQN>1</tribISSQN><tpRetISSQN>1</tpRetISSQN></tribMun></trib></valores>" +
                "</infDPS></DPS>";
        }

        private bool Envia(string dps, out int cd, out string msg, out string chave, out string nNFSe, out string enviado)
        {
            // Each send gets a fresh temp folder, so earlier dps.xml files are never overwritten.
            string arquivo = Path.Combine(Comum.PastaTemp(), "dps.xml");
            File.WriteAllText(arquivo, dps);
            // The raw response comes back in retorno, and Envia drops it because callers use only
            // cd, msg, chave, nNFSe and enviado.
            return emissor.NFSeEnviaXMLNFB("3506003", Comum.Certificado, 2, "1.00", arquivo, out cd, out msg, Comum.CNPJ,
                out chave, out nNFSe, out enviado, out string retorno, fx.Proxy, "", "", "");
        }

        private string Emitida()
        {
            // This fails the calling test with the service message if emission is refused.
            Assert.True(Envia(Dps(DateTime.Now.Ticks % 1000000000000L), out int cd, out string msg, out string chave, out string n, out string enviado), msg);
            return chave;
        }

        [Fact]
        public void EnviaXMLNFB_AssinaEEmite_ReenvioDaMesmaDPSRecusado()
        {
            // The +7 keeps this DPS number apart from the one Emitida would derive from the same
            // tick.
            string dps = Dps(DateTime.Now.Ticks % 1000000000000L + 7);

            bool ok = Envia(dps, out int cd, out string msg, out string chave, out string nNFSe, out string enviado);

            Assert.True(ok, msg);
            Assert.Equal(0, cd);
            // Single throws unless exactly one recorded note has the returned key.
            var nota = fx.Servidor.Servico<Sil>().Notas.Single(n => n.Chave == chave);
            Assert.Equal(50, chave.Length);
            Assert.Equal(nota.Numero, nNFSe);
            Assert.Contains("Signature", enviado);
            // The signature is checked both in the text sent and in the DPS the server stored.
            Assert.Contains(nota.Dps.Descendants(), e => e.Name.LocalName == "SignatureValue");

            // Sending the identical string again repeats the same nDPS and therefore the same Id,
            // so the server refuses it.
            Assert.False(Envia(dps, out cd, out msg, out chave, out nNFSe, out enviado));
            Assert.Equal(-7, cd);
            Assert.StartsWith("E0014", msg);
        }

        [Fact]
        public void CancelaEvNFB_CancelaUmaVez_SegundoPedidoRecusado()
        {
            string chave = Emitida();
            string pasta = Comum.PastaTemp();

            // The cancellation targets the note Emitida just issued, and the server must mark that
            // note as cancelled.
            bool ok = emissor.NFSeCancelaEvNFB("3506003", Comum.Certificado, chave, 2, "1.0", "", Comum.CNPJ, "1.00", "Erro na emissao da nota", 1,
                pasta, out string enviado, out string msg, out int cStat, out string retorno, "", fx.Proxy, "", "");

            Assert.True(ok, msg);
            Assert.Equal(0, cStat);
            Assert.Contains("PROCESSADO_COM_SUCESSO", retorno);
            var nota = fx.Servidor.Servico<Sil>().Notas.Single(n => n.Chave == chave);
            Assert.True(nota.Cancelada);
            // The event sent must carry the note's number from the server in nDFSe.
            Assert.Contains("<nDFSe>" + nota.Numero + "</nDFSe>", enviado);

            // A second cancellation of the same key is refused with a message saying the note is
            // already cancelled.
            Assert.False(emissor.NFSeCancelaEvNFB("3506003", Comum.Certificado, chave, 2, "1.0", "", Comum.CNPJ, "1.00", "Erro na emissao da nota", 1,
                pasta, out enviado, out msg, out cStat, out retorno, "", fx.Proxy, "", ""));
            Assert.Equal(-7, cStat);
            Assert.Contains("já está cancelada", msg);
        }

        [Fact]
        public void ConsultaNFBDPSSIL_GravaXMLDaNota_ChaveDesconhecidaRecusada()
        {
            string chave = Emitida();
            string pasta = Comum.PastaTemp();

            bool ok = emissor.NFSeConsultaNFBDPSSIL("3506003", Comum.Certificado, chave, 2, Comum.CNPJ, pasta, out string enviado, out string msg,
                out int cStat, out string retorno, out bool salvou, "", fx.Proxy, "", "");

            Assert.True(ok, msg);
            Assert.Equal(0, cStat);
            Assert.True(salvou);
            // The query saves the note as "<chave>-NFSe.xml" in the folder it was given.
            string xml = File.ReadAllText(Path.Combine(pasta, chave + "-NFSe.xml"));
            Assert.Contains("<infNFSe Id=\"NFS" + chave + "\">", xml);
            Assert.Contains("<nNFSe>" + fx.Servidor.Servico<Sil>().Notas.Single(n => n.Chave == chave).Numero + "</nNFSe>", xml);

            // Replacing the first character of the key with 0 is expected to produce a key the
            // server does not know.
            Assert.False(emissor.NFSeConsultaNFBDPSSIL("3506003", Comum.Certificado, "0" + chave.Substring(1), 2, Comum.CNPJ, pasta, out enviado, out msg,
                out cStat, out retorno, out salvou, "", fx.Proxy, "", ""));
            Assert.Equal(-7, cStat);
            Assert.StartsWith("E1803", msg);
        }
    }
}
