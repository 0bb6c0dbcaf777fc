/*
 * Runs the São Paulo LoteNFe, São Pedro national DPS and SigissWeb REST jobs of EmissorNFSe
 * against the server shared by the Servidor collection, reached through fx.Proxy. Each test takes
 * a fresh RPS or DPS number from a static counter with Interlocked.Increment, builds the input
 * file and calls the job. It then looks up the outcome in the server's SaoPaulo, SaoPedro or
 * SigissWeb service. São Paulo batches are signed by NFSeGeraLoteRPSSPSP before NFSeEnviaLoteRPSSP
 * sends them. DPS files are signed in place by NFSeEnviaXMLDPS, and SigissWeb calls log in with
 * Comum.CNPJ and the password registered in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>São Paulo LoteNFe (3550308) and São Pedro's national NFS-e REST (3550407).</summary>
    [Collection("Servidor")]
    public class SaoPauloSaoPedroTests
    {
        /// <summary>
        /// Seeded from the clock so numbers differ between runs; tests take the next value with
        /// Interlocked.Increment, which keeps each one unique even if tests run at once.
        /// </summary>
        private static long sequencia = DateTime.Now.Ticks % 100000000L;
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public SaoPauloSaoPedroTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>An RPS whose Assinatura holds the 86-character string of valorAssinado, signed by the batch job.</summary>
        private string LoteSP(long numero, string valorAssinado)
        {
            // The 15-character value slot is what the two tests change: 000000000015000 agrees
            // with ValorServicos 150.00 and 000000000010000 does not. numero fills 12 digits, so
            // 42 becomes 000000000042.
            string rps = "<RPS><Assinatura>00004455A    " + numero.ToString("D12") + "20260110TNN" + valorAssinado + "000000000000000014012" + "99888777000166" +
                "</Assinatura><ChaveRPS><InscricaoPrestador>4455</InscricaoPrestador><SerieRPS>A</SerieRPS><NumeroRPS>" + numero + "</NumeroRPS></ChaveRPS>" +
                "<TipoRPS>RPS</TipoRPS><DataEmissao>2026-01-10</DataEmissao><StatusRPS>N</StatusRPS><TributacaoRPS>T</TributacaoRPS>" +
                "<ValorServicos>150.00</ValorServicos><ValorDeducoes>0.00</ValorDeducoes><CodigoServico>1401</CodigoServico>" +
                "<AliquotaServicos>0.05</AliquotaServicos><ISSRetido>false</ISSRetido><CPFCNPJTomador><CNPJ>99888777000166</CNPJ></CPFCNPJTomador>" +
                "<Discriminacao>Suporte técnico</Discriminacao></RPS>";
            string lote = Path.Combine(Comum.PastaTemp(), "lote-sp.xml");
            // The job signs the batch and writes it to lote; salvou must be true, because the send
            // reads that file.
            Assert.True(emissor.NFSeGeraLoteRPSSPSP(ref rps, 3550308, Comum.CNPJ, Comum.Certificado, lote, out string msg, out int cStat, out bool salvou));
            Assert.True(salvou, msg);
            return lote;
        }

        private string EnviaSP(string lote, out int cd, out string msg, out string chaves, out string erros, out bool sucesso, out string numLote)
        {
            // Environment 2 and layout version 2; cd reports the call itself, while sucesso
            // reports what the server said of the batch.
            return emissor.NFSeEnviaLoteRPSSP("3550308", Comum.Certificado, 2, "2", lote, out cd, out msg, Comum.CNPJ, out chaves,
                out string alertas, out erros, out sucesso, out numLote, fx.Proxy, "", "", "");
        }

        [Fact]
        public void EnviaLoteRPSSP_Homologacao_TesteDoLoteAceitoSemEmitir()
        {
            long numero = Interlocked.Increment(ref sequencia);
            string lote = LoteSP(numero, "000000000015000");

            string xml = EnviaSP(lote, out int cd, out string msg, out string chaves, out string erros, out bool sucesso, out string numLote);

            // In homologação the server only tests the batch: it answers success, returns no keys
            // and lot 0, and stores no note for the RPS.
            Assert.Equal(5000, cd);
            Assert.True(sucesso, xml);
            Assert.Equal("", erros);
            Assert.Equal("", chaves);
            Assert.Equal("0", numLote);
            Assert.Contains("RetornoEnvioLoteRPS", xml);
            Assert.DoesNotContain(fx.Servidor.Servico<SaoPaulo>().Notas, n => n.NumeroRPS == numero.ToString());
        }

        [Fact]
        public void EnviaLoteRPSSP_AssinaturaDoRpsNaoConfereComOsDados_ErroComAChaveDoRps()
        {
            long numero = Interlocked.Increment(ref sequencia);
            string lote = LoteSP(numero, "000000000010000");

            EnviaSP(lote, out int cd, out string msg, out string chaves, out string erros, out bool sucesso, out string numLote);

            // cd 5000 shows that the call went through; the refusal shows only in sucesso and
            // erros.
            Assert.Equal(5000, cd);
            Assert.False(sucesso);
            // erros is one XML error element; 1006 is the code the server gives here, and ChaveRPS
            // names the failing RPS by its number.
            XElement erro = XElement.Parse(erros);
            Assert.Equal("1006", erro.Element("Codigo").Value);
            Assert.Equal(numero.ToString(), erro.Element("ChaveRPS").Element("NumeroRPS").Value);
        }

        private static string Dps(long nDPS, bool comValores)
        {
            // The Id ends with nDPS in 15 digits, which the tests compare with chDPS; comValores
            // adds or leaves out the whole valores block.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\">" +
                "<infDPS Id=\"DPS355040721122233300018100001" + nDPS.ToString("D15") + "\"><tpAmb>2</tpAmb><dhEmi>2026-01-10T10:00:00-03:00</dhEmi>" +
                "<verAplic>1.0</verAplic><serie>1</serie><nDPS>" + nDPS + "</nDPS><dCompet>2026-01-10</dCompet><tpEmit>1</tpEmit><cLocEmi>3550407</cLocEmi>" +
                "<prest><CNPJ>" + Comum.CNPJ + "</CNPJ><regTrib><opSimpNac>1</opSimpNac><regEspTrib>0</regEspTrib></regTrib></prest>" +
                "<serv><locPrest><cLocPrestacao>3550407</cLocPrestacao></locPrest><cServ><cTribNac>010701</cTribNac><xDescServ>Suporte</xDescServ></cServ></serv>" +
                (comValores ? "<valores><vServPrest><vServ>150.00</vServ></vServPrest><trib><tribMun><tribISSQN>1</tribISSQN><tpRetISSQN>1</tpRetISSQN></tribMun></trib></valores>" : "") +
                "</infDPS></DPS>";
        }

        private bool EnviaDPS(string dps, string pasta, string saida, out int cd, out string msg, out string nfse, out bool salvou, out string retorno, out string chDPS, out string chNFSe, out string codAut)
        {
            string arquivo = Path.Combine(pasta, "dps.xml");
            // The DPS goes to dps.xml in pasta; the job writes its signature into this file, since
            // the test later finds SignatureValue there.
            File.WriteAllText(arquivo, dps);
            return emissor.NFSeEnviaXMLDPS("3550407", arquivo, Comum.Certificado, 2, saida, "", "1.00", out string dados, out msg, out cd,
                out nfse, out salvou, out retorno, out chDPS, out chNFSe, out string dh, out codAut, fx.Proxy, "", "");
        }

        [Fact]
        public void EnviaXMLDPS_EmiteEGravaChaveNFSe()
        {
            long n = Interlocked.Increment(ref sequencia);
            string pasta = Comum.PastaTemp();

            bool ok = EnviaDPS(Dps(n, true), pasta, pasta, out int cd, out string msg, out string nfse, out bool salvou, out string retorno, out string chDPS, out string chNFSe, out string codAut);

            Assert.True(ok, msg + retorno);
            Assert.Equal(0, cd);
            Assert.True(salvou);
            // chNFSe must match exactly one stored note, whose DPS Id and authenticity code the
            // outputs are compared with.
            var nota = fx.Servidor.Servico<SaoPedro>().Notas.Single(x => x.Chave == chNFSe);
            Assert.Equal("DPS355040721122233300018100001" + n.ToString("D15"), chDPS);
            Assert.Equal(nota.IdDps, chDPS);
            Assert.Equal(nota.CodAutenticidade, codAut);
            // The note is saved under the NFSe key plus -NFSe.xml, with the same text the job
            // returned.
            Assert.Equal(nfse, File.ReadAllText(Path.Combine(pasta, chNFSe + "-NFSe.xml")));
            Assert.Contains("<nNFSe>" + nota.Numero + "</nNFSe>", nfse);
            Assert.Contains("SignatureValue", File.ReadAllText(Path.Combine(pasta, "dps.xml")));

            // A save folder that does not exist: the note is issued, but not saved.
            n = Interlocked.Increment(ref sequencia);
            pasta = Comum.PastaTemp();
            // A fresh folder holds the input, and its nada subfolder, which does not exist, is
            // given as the save path.
            Assert.True(EnviaDPS(Dps(n, true), pasta, Path.Combine(pasta, "nada"), out cd, out msg, out nfse, out salvou, out retorno, out chDPS, out chNFSe, out codAut), msg);
            Assert.False(salvou);
            // Only dps.xml is in the folder, so no NFSe file was written beside it.
            Assert.Single(Directory.GetFiles(pasta));
        }

        [Fact]
        public void EnviaXMLDPS_SemValores_RecusadaComOsErrosDoServico()
        {
            long n = Interlocked.Increment(ref sequencia);
            string pasta = Comum.PastaTemp();

            bool ok = EnviaDPS(Dps(n, false), pasta, pasta, out int cd, out string msg, out string nfse, out bool salvou, out string retorno, out string chDPS, out string chNFSe, out string codAut);

            Assert.False(ok);
            // -7 marks a refusal by the service; chDPS is still filled from the DPS Id, while no
            // NFSe key comes back.
            Assert.Equal(-7, cd);
            Assert.EndsWith(n.ToString("D15"), chDPS);
            Assert.True(string.IsNullOrEmpty(chNFSe));
            // retorno carries the service's error list, here code E0002 naming vServ, the field
            // that the DPS without values leaves out.
            Assert.Contains("<codigo>E0002</codigo>", retorno);
            Assert.Contains("vServ", retorno);
            Assert.DoesNotContain(fx.Servidor.Servico<SaoPedro>().Notas, x => x.IdDps == chDPS);
            // Only the input dps.xml remains, because a refused DPS saves no NFSe file.
            Assert.Single(Directory.GetFiles(pasta));
        }
    }

    /// <summary>SigissWeb REST in homologação (wshml/wshml2), login = the provider's CNPJ registered on the stand-in.</summary>
    [Collection("Servidor")]
    public class SigissWebTests
    {
        private const int Municipio = 3503307;
        private const string Senha = "senha-sigiss";
        /// <summary>
        /// Seeded from the clock and taken through Interlocked.Increment, like the São Paulo
        /// counter.
        /// </summary>
        private static int rps = (int)(DateTime.Now.Ticks % 1000000L);
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public SigissWebTests(ServidorFixture fx)
        {
            this.fx = fx;
            // xUnit builds a new instance for each test, so this login is registered on the shared
            // server before every test.
            fx.Servidor.Servico<SigissWeb>().Cadastrar(Comum.CNPJ, Senha);
        }

        private bool EnviaRps(int numero, string senha, out string ret, out int cStat, string serie = "A")
        {
            string arquivo = Path.Combine(Comum.PastaTemp(), "rps.xml");
            // numero_rps and serie_rps come from the arguments; the tomador e-mail is the address
            // the send-to-tomador test later finds in Envios.
            File.WriteAllText(arquivo, "<notafiscal><numero_rps>" + numero + "</numero_rps><serie_rps>" + serie + "</serie_rps><cnpj_cpf_prestador>" + Comum.CNPJ +
                "</cnpj_cpf_prestador><cnpj_cpf_tomador>99888777000166</cnpj_cpf_tomador><email_tomador>tomador@exemplo.com.br</email_tomador>" +
                "<valor>150.00</valor><descricao>Suporte técnico</descricao></notafiscal>");
            // Environment 2; the login is the provider CNPJ with the given password, so a wrong
            // password is refused at login.
            return emissor.NFSeEnviarRPSSigissWeb(2, arquivo, Municipio, out ret, out cStat, Comum.CNPJ, senha, fx.Proxy, "", "", "");
        }

        private SigissWeb.Nota Emitida(string serie = "A")
        {
            int numero = Interlocked.Increment(ref rps);
            Assert.True(EnviaRps(numero, Senha, out string ret, out int cStat, serie), ret);
            // ret is XML whose numero_nf names the issued note.
            string nf = XElement.Parse(ret).Element("numero_nf").Value;
            // Number and login together must match one stored note, and the tests then read that
            // note's fields.
            return fx.Servidor.Servico<SigissWeb>().Notas.Single(n => n.Numero == nf && n.Login == Comum.CNPJ);
        }

        [Fact]
        public void EnviaRPS_EmiteEBuscaXMLPelaNotaEPeloRps()
        {
            SigissWeb.Nota nota = Emitida();
            string pasta = Comum.PastaTemp();

            // The note is fetched by its NFSe number and the RPS by its RPS number, each saved to
            // its own file.
            string xml = emissor.NFSeBuscarXMLNFSeSigissWeb(2, int.Parse(nota.Numero), "A", Municipio, out string msg, out int cStat,
                Path.Combine(pasta, "nf.xml"), out string msgGrav, out int cStatGrav, Comum.CNPJ, Senha, fx.Proxy, "", "", "");
            string xmlRps = emissor.NFSeBuscarXMLRPSSigissWeb(2, int.Parse(nota.NumeroRps), "A", Municipio, out string msgRps, out int cStatRps,
                Path.Combine(pasta, "rps.xml"), out msgGrav, out cStatGrav, Comum.CNPJ, Senha, fx.Proxy, "", "", "");

            // cStat holds the HTTP status, 200 on success.
            Assert.Equal(200, cStat);
            Assert.Equal(200, cStatRps);
            XElement nfse = XElement.Parse(File.ReadAllText(Path.Combine(pasta, "nf.xml")));
            Assert.Equal(nota.CodigoVerificacao, nfse.Element("codigo_verificacao").Value);
            Assert.Equal(nota.NumeroRps, nfse.Element("rps").Element("numero_rps").Value);
            // Both searches return the same note XML.
            Assert.Equal(xml, xmlRps);
            Assert.Equal(xmlRps, File.ReadAllText(Path.Combine(pasta, "rps.xml")));
        }

        [Fact]
        public void BuscaXML_SemCaminho_DevolveOXMLSemGravar()
        {
            SigissWeb.Nota nota = Emitida();

            // With a null path the XML still comes back, and both saving statuses stay 0.
            string xml = emissor.NFSeBuscarXMLNFSeSigissWeb(2, int.Parse(nota.Numero), "A", Municipio, out string msg, out int cStat,
                null, out string msgGrav, out int cStatGrav, Comum.CNPJ, Senha, fx.Proxy, "", "", "");
            string xmlRps = emissor.NFSeBuscarXMLRPSSigissWeb(2, int.Parse(nota.NumeroRps), "A", Municipio, out msg, out int cStatRps,
                null, out string msgGravRps, out int cStatGravRps, Comum.CNPJ, Senha, fx.Proxy, "", "", "");

            Assert.Equal(200, cStat);
            Assert.Equal(200, cStatRps);
            Assert.Contains("<codigo_verificacao>" + nota.CodigoVerificacao + "</codigo_verificacao>", xml);
            Assert.Equal(xml, xmlRps);
            Assert.Equal(new[] { 0, 0 }, new[] { cStatGrav, cStatGravRps });
        }

        [Fact]
        public void BuscaXMLNFSe_NotaInexistente_TituloDaPaginaDeErro()
        {
            string xml = emissor.NFSeBuscarXMLNFSeSigissWeb(2, 999999, "A", Municipio, out string msg, out int cStat,
                Path.Combine(Comum.PastaTemp(), "nf.xml"), out string msgGrav, out int cStatGrav, Comum.CNPJ, Senha, fx.Proxy, "", "", "");

            Assert.Equal("", xml);
            // A missing note gives 404 and empty XML, and msg holds the title of the error page
            // with its en dash.
            Assert.Equal(404, cStat);
            Assert.Equal("404 \u2013 Not Found", msg);
        }

        [Fact]
        public void BuscaPDFNFSe_DevolvePdfDaNota()
        {
            SigissWeb.Nota nota = Emitida();

            bool ok = emissor.NFSeBuscarPDFNFSeSigissWeb(2, int.Parse(nota.Numero), "A", Municipio, out string pdf, out int cStat,
                Comum.CNPJ, Senha, fx.Proxy, "", "", "");

            Assert.True(ok, pdf);
            Assert.Equal(200, cStat);
            // The PDF comes back as text, so its header, the text operators holding the number and
            // verification code, and the trailer with its final line break are checked as strings.
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("(NFS-e " + nota.Numero + " serie A) Tj", pdf);
            Assert.Contains("(Codigo de verificacao: " + nota.CodigoVerificacao + ")", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
        }

        [Fact]
        public void EnviaNFSeTomador_CancelaNFSe_NotaCanceladaNaoSeguePeloEmail()
        {
            SigissWeb.Nota nota = Emitida();
            int nf = int.Parse(nota.Numero);

            // With S the prestador gets a copy too, which Envios records as +prestador after the
            // tomador address.
            Assert.True(emissor.NFSeEnviarNFSeTomadoPrestadorSigissWeb(2, nf, "A", Municipio, "S", out string msg, out int cStat, Comum.CNPJ, Senha, fx.Proxy, "", "", ""), msg);
            Assert.Equal(new[] { "tomador@exemplo.com.br +prestador" }, nota.Envios);

            Assert.True(emissor.NFSeCancelarNFSeSigissWeb(2, nf, "A", Municipio, "erro de valor", out msg, out cStat, Comum.CNPJ, Senha, fx.Proxy, "", "", ""), msg);
            // nota was fetched before these calls, so these checks rely on the server changing
            // that same object.
            Assert.True(nota.Cancelada);
            Assert.Equal("erro de valor", nota.MotivoCancelamento);

            // A second cancel of a cancelled note is refused with 400.
            Assert.False(emissor.NFSeCancelarNFSeSigissWeb(2, nf, "A", Municipio, "erro de valor", out msg, out cStat, Comum.CNPJ, Senha, fx.Proxy, "", "", ""));
            Assert.Equal(400, cStat);
            // An e-mail for a cancelled note fails with a message naming cancelada, and Envios
            // keeps its single entry.
            Assert.False(emissor.NFSeEnviarNFSeTomadoPrestadorSigissWeb(2, nf, "A", Municipio, "N", out msg, out cStat, Comum.CNPJ, Senha, fx.Proxy, "", "", ""));
            Assert.Contains("cancelada", msg);
            Assert.Single(nota.Envios);
        }

        [Fact]
        public void CancelaNFSe_SerieEMotivoComBarraInterrogacaoECerquilha_SeguemInteiros()
        {
            // '/', '?' and '#' have meaning in a URL, so the serie and the reason must still reach
            // the server whole.
            SigissWeb.Nota nota = Emitida("A/1");

            Assert.True(emissor.NFSeCancelarNFSeSigissWeb(2, int.Parse(nota.Numero), "A/1", Municipio, "valor errado/2? #1", out string msg, out int cStat,
                Comum.CNPJ, Senha, fx.Proxy, "", "", ""), msg);
            Assert.True(nota.Cancelada);
            Assert.Equal("valor errado/2? #1", nota.MotivoCancelamento);
        }

        [Fact]
        public void EnviaRPS_SenhaErrada_LoginRecusado()
        {
            int numero = Interlocked.Increment(ref rps);

            // Login fails before the RPS is taken in, so the server stores no note with this RPS
            // number.
            bool ok = EnviaRps(numero, "senha-errada", out string ret, out int cStat);

            Assert.False(ok);
            Assert.Equal(401, cStat);
            Assert.Contains("HTTP Status 401", ret);
            Assert.DoesNotContain(fx.Servidor.Servico<SigissWeb>().Notas, n => n.NumeroRps == numero.ToString());
        }
    }
}
