using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NFSeGarlerex.Servicos.ABRASF2_03;
using NFSeGarlerex.Servicos.NFB;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The checks each job makes on its input before any network, and the reply parsing the stand-in can't lead to.</summary>
    public class EntradaRetornoTests
    {
        // Nothing listens on port 9: a check that let a call through would fail there with another code.
        const string Proxy = "http://127.0.0.1:9";
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        [Fact]
        public void ArquivoDeEntradaInexistente_EnviosParamAntesDaRede()
        {
            string pasta = Comum.PastaTemp(), nada = Path.Combine(pasta, "nada.xml"), r = Path.Combine(pasta, "r.xml"), dados = "", c = Comum.Certificado;
            string[] m = new string[8];
            Assert.Equal("", emissor.NFSeEnviaLoteRPSv203("3550407", c, 2, "2.04", nada, r, out _, out m[0], Comum.CNPJ, out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaLoteRPSv203Sincrono("3550407", c, 2, "2.04", nada, out _, out _, out m[1], Comum.CNPJ, out _, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaXMLNFB("3506003", c, 2, "1.00", nada, out _, out m[2], Comum.CNPJ, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaXMLDPS("3550407", nada, c, 2, pasta, "", "1.00", out _, out m[3], out int cd, out _, out _, out _, out _, out _, out _, out _, Proxy, "", ""));
            Assert.Equal(-5, cd);
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSP("3550308", c, 2, "1", nada, out _, out m[4], Comum.CNPJ, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeEnviaLoteRPS("3550407", c, 2, "2.04", nada, r, out _, out m[5], Comum.CNPJ, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", c, 2, "2.04", nada, r, ref dados, out _, out m[6], Comum.CNPJ, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeGeraNFSe_V2("3550407", c, 2, "2.04", nada, r, out cd, out m[7], out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal(-1, cd);
            Assert.All(m, msg => Assert.Contains(nada + ", não foi localizado. Verifique se o caminho é válido!", msg));
            Assert.StartsWith("NFSeEnviaLoteRPSv203: arquivo de entrada", m[0]);

            Assert.False(emissor.NFSeEnviarRPSSigissWeb(2, nada, 3503307, out string ret, out cd, Comum.CNPJ, "senha", Proxy, "", "", ""));
            Assert.Equal("NFSeEnviarRPSSigissWeb: arquivo '" + nada + "' não foi encontrado!", ret);
        }

        [Fact]
        public void ArquivoDeRespostaIgualAoDeEntrada_MesmoComOutraCaixa_Recusado()
        {
            string entrada = Path.Combine(Comum.PastaTemp(), "lote.xml"), dados = "";
            File.WriteAllText(entrada, "<EnviarLoteRpsEnvio/>");
            const string recusa = "o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";

            Assert.Equal("", emissor.NFSeEnviaLoteRPS("3550407", Comum.Certificado, 2, "2.04", entrada, entrada, out _, out string msg, Comum.CNPJ,
                out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("Erro: " + recusa, msg);
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", Comum.Certificado, 2, "2.04", entrada, entrada, ref dados, out _, out msg, Comum.CNPJ,
                out _, out _, out _, out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("Erro: " + recusa, msg);
            Assert.Equal("", emissor.NFSeGeraNFSe_V2("3550407", Comum.Certificado, 2, "2.04", entrada, Path.Combine(Path.GetDirectoryName(entrada), "LOTE.XML"), out int cStat, out msg,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal(-1, cStat);
            Assert.Equal("NFSeGeraNFSe_V2: Erro: " + recusa, msg);
        }

        [Fact]
        public void XMLJaAssinado_Menos4SemEnviar()
        {
            string pasta = Comum.PastaTemp(), entrada = Path.Combine(pasta, "assinado.xml"), c = Comum.Certificado;
            string xml = "<EnviarLoteRpsEnvio><prest><CNPJ>" + Comum.CNPJ + "</CNPJ></prest><Signature/></EnviarLoteRpsEnvio>";
            File.WriteAllText(entrada, xml);
            int[] cd = new int[4];
            string[] m = new string[4];

            Assert.Equal("", emissor.NFSeEnviaLoteRPSv203("3550407", c, 2, "2.04", entrada, Path.Combine(pasta, "r.xml"), out cd[0], out m[0], Comum.CNPJ,
                out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaLoteRPSv203Sincrono("3550407", c, 2, "2.04", entrada, out _, out cd[1], out m[1], Comum.CNPJ, out _, out _, out _,
                out _, out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaXMLNFB("3506003", c, 2, "1.00", entrada, out cd[2], out m[2], Comum.CNPJ, out _, out _, out string enviado, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaXMLDPS("3550407", entrada, c, 2, pasta, "", "1.00", out _, out m[3], out cd[3], out _, out _, out _, out _, out _, out _, out _, Proxy, "", ""));

            Assert.Equal(new[] { -4, -4, -4, -4 }, cd);
            Assert.All(m, msg => Assert.Equal("O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio", msg));
            Assert.Equal("", enviado);
            Assert.Equal(xml, File.ReadAllText(entrada));
        }

        private string RecusaCancelamento(string codigo)
        {
            Assert.False(emissor.NFSeCancelarNFSe_V2("3550407", Comum.Certificado, 2, out string dados, out int cStat, out string msg, Comum.CNPJ, "12345",
                "10", codigo, "2.03", out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal(-5, cStat);
            Assert.Equal("", dados);
            return msg;
        }

        [Fact]
        public void CancelaNFSe203_CodigosDeUsoRestritoEDesconhecido_Menos5()
        {
            const string restrito = "NFSeCancelarNFSe_V2:os códigos de cancelamento 3 e 5 são de uso restrito da Administração Tributária Municipal.";
            Assert.Equal(restrito, RecusaCancelamento("3"));
            Assert.Equal(restrito, RecusaCancelamento("5"));
            Assert.Equal("NFSeCancelarNFSe_V2: o código de cancelamento \"7\" não é válido!", RecusaCancelamento("7"));
        }

        [Fact]
        public void SigissWeb_EntradaInvalida_CodigosDe99a93()
        {
            const int mun = 3503307;
            string r = Path.Combine(Comum.PastaTemp(), "r.xml"), cnpj = Comum.CNPJ;
            int[] cStat = new int[7];

            Assert.False(emissor.NFSeBuscarPDFNFSeSigissWeb(2, 0, "A", mun, out _, out cStat[0], cnpj, "s", Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeBuscarXMLRPSSigissWeb(2, 1, "", mun, out _, out cStat[1], r, out _, out _, cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviarNFSeTomadoPrestadorSigissWeb(2, 1, "A", mun, "S", out _, out cStat[2], "", "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeCancelarNFSeSigissWeb(2, 1, "A", mun, "erro", out _, out cStat[3], cnpj, "", Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeBuscarXMLNFSeSigissWeb(3, 1, "A", mun, out _, out cStat[4], r, out _, out _, cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeCancelarNFSeSigissWeb(2, 1, "A", mun, "", out _, out cStat[5], cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviarRPSSigissWeb(2, " ", mun, out _, out cStat[6], cnpj, "s", Proxy, "", "", ""));

            Assert.Equal(new[] { 99, 98, 97, 96, 95, 94, 93 }, cStat);
        }

        /// <summary>Calls a job's private reply parser; the out and ref values come back in args.</summary>
        private static object[] Trata(object servico, string metodo, params object[] args)
        {
            servico.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(servico, args);
            return args;
        }

        private static string Msg(string codigo, string mensagem, string extra)
        {
            return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + extra + "</MensagemRetorno>";
        }

        [Fact]
        public void TrataRetorno_ListasDeMensagens_BarraFinalSoComVarias_SituacaoDesconhecida()
        {
            string duas = "<ListaMensagemRetorno>" + Msg("E1", "m1", "<Correcao>c1</Correcao><ContextoTecnico>t1</ContextoTecnico>") +
                Msg("E2", "m2", "<Correcao>c2</Correcao><ContextoTecnico>t2</ContextoTecnico>") + "</ListaMensagemRetorno>";
            object[] a = Trata(new EnviaLoteRPSv203(), "TrataRetornoRPSv203Assin", "<EnviarLoteRpsResposta>" + duas + "</EnviarLoteRpsResposta>", null, null, null, null);
            Assert.Equal("E1|m1|c1|t1|E2|m2|c2|t2|", a[1]);

            string envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><CancelarNfseResponse><CancelarNfseResult>{0}</CancelarNfseResult></CancelarNfseResponse></s:Body></s:Envelope>";
            a = Trata(new CancelaNFSe203(), "TrataRetornoCancelarNFSe203", string.Format(envelope, System.Security.SecurityElement.Escape(
                "<CancelarNfseResposta>" + duas + "</CancelarNfseResposta>")), null, null);
            Assert.Equal("E1|m1|c1|E2|m2|c2|", a[1]);
            a = Trata(new CancelaNFSe203(), "TrataRetornoCancelarNFSe203", string.Format(envelope, System.Security.SecurityElement.Escape(
                "<CancelarNfseResposta><ListaMensagemRetorno>" + Msg("E1", "m1", "<Correcao>c1</Correcao>") + "</ListaMensagemRetorno></CancelarNfseResposta>")), null, null);
            Assert.Equal("E1|m1|c1", a[1]);

            // One pair per list, lists joined by "|"; an unknown Situacao comes back as is, and the job then says "Situação desconhecida.".
            a = Trata(new ConsultaLoteRPS203(), "TrataRetornoConsultarLoteRPS203", "<ConsultarLoteRpsResposta><Situacao>9</Situacao><ListaMensagemAlertaRetorno>" +
                Msg("A1", "mA", "") + "</ListaMensagemAlertaRetorno><ListaMensagemRetorno>" + Msg("E1", "m1", "") + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>", null, null, null);
            Assert.Equal("A1|mA|E1|m1", a[2]);
            Assert.Equal("9", a[3]);
        }

        [Fact]
        public void TrataRetornoSIL_StatusDesconhecido_DevolveORetornoBruto()
        {
            const string retorno = "<Retorno><Status>EM_PROCESSAMENTO</Status><Protocolo>77</Protocolo></Retorno>";
            string resposta = "<ns2:NotaFiscalNacional{0}Response xmlns:ns2=\"http://webservices.sil.com/\"><return>" +
                System.Security.SecurityElement.Escape(retorno) + "</return></ns2:NotaFiscalNacional{0}Response>";

            object[][] lidos =
            {
                Trata(new EnviaXMLNFB(), "TrataRetornoEnviarXMLNFB", string.Format(resposta, "Gerar"), null, null, null, null),
                Trata(new CancelaEvNFB(), "TrataRetornoCancelarEv", string.Format(resposta, "Cancelar"), null, null, null, null),
                Trata(new ConsultaNFBDPSSIL(), "TrataRetornoConsultaNFBDPSSIL", string.Format(resposta, "Consultar"), null, null, null),
            };

            foreach (object[] a in lidos)
            {
                Assert.Equal(retorno, a[0]);
                Assert.Equal(retorno, a[a.Length - 2]);
                Assert.Equal(-9999, a[a.Length - 1]);
            }
        }
    }

    /// <summary>Production (tpAmbiente 1): the licence check, which the stand-in always refuses, and a job that skips it.</summary>
    [Collection("Servidor")]
    public class LicencaProducaoTests
    {
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public LicencaProducaoTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        private string EnviaV203(string licenca, out int cd)
        {
            string nada = Path.Combine(Comum.PastaTemp(), "nada.xml");
            Assert.Equal("", emissor.NFSeEnviaLoteRPSv203("3550407", Comum.Certificado, 1, "2.04", nada, nada + ".r", out cd, out string msg, Comum.CNPJ,
                out _, out _, out _, out _, out _, out _, fx.Proxy, "", "", licenca));
            return msg;
        }

        [Fact]
        public void Producao_EnvioParaNaLicenca_ChaveAusenteOuRecusada()
        {
            Assert.Equal("NFSeEnviaLoteRPSv203:  a chave da licença não foi informada.", EnviaV203(" ", out int cd));
            Assert.Equal(-99, cd);
            string msg = EnviaV203("ABC-123", out cd);
            Assert.Equal(-99, cd);
            Assert.StartsWith("NFSeEnviaLoteRPSv203:  falha na validação da chave.", msg);
            Assert.Contains("A chave informada (ABC-123) está expirada ou não é válida para o CNPJ/CPF informado (11.222.333/0001-81)", msg);

            // For the emulator municipalities the licence is asked as in production whatever tpAmbiente says.
            string nada = Path.Combine(Comum.PastaTemp(), "nada.xml");
            Assert.Equal("", emissor.NFSeEnviaLoteRPS("3102605", Comum.Certificado, 2, "2.04", nada, nada + ".r", out cd, out msg, Comum.CNPJ,
                out _, out _, out _, out _, fx.Proxy, "", "", ""));
            Assert.Equal("NFSeEnviaLoteRPS:  a chave da licença não foi informada.", msg);
        }

        [Fact]
        public void EnviaLoteRPSSP_Producao_SemConsultaDaLicenca_EmiteAsNotas()
        {
            long numero = DateTime.Now.Ticks % 100000000L + 7;
            string rps = "<RPS><Assinatura>00004455A    " + numero.ToString("D12") + "20260110TNN000000000015000000000000000000014012" + "99888777000166" +
                "</Assinatura><ChaveRPS><InscricaoPrestador>4455</InscricaoPrestador><SerieRPS>A</SerieRPS><NumeroRPS>" + numero + "</NumeroRPS></ChaveRPS>" +
                "<TipoRPS>RPS</TipoRPS><DataEmissao>2026-01-10</DataEmissao><StatusRPS>N</StatusRPS><TributacaoRPS>T</TributacaoRPS>" +
                "<ValorServicos>150.00</ValorServicos><ValorDeducoes>0.00</ValorDeducoes><CodigoServico>1401</CodigoServico>" +
                "<AliquotaServicos>0.05</AliquotaServicos><ISSRetido>false</ISSRetido><CPFCNPJTomador><CNPJ>99888777000166</CNPJ></CPFCNPJTomador>" +
                "<Discriminacao>Suporte</Discriminacao></RPS>";
            string lote = Path.Combine(Comum.PastaTemp(), "lote-sp.xml");
            Assert.True(emissor.NFSeGeraLoteRPSSPSP(ref rps, 3550308, Comum.CNPJ, Comum.Certificado, lote, out string msg, out int cStat, out bool salvou) && salvou, msg);

            string xml = emissor.NFSeEnviaLoteRPSSP("3550308", Comum.Certificado, 1, "2", lote, out int cd, out msg, Comum.CNPJ, out string chaves,
                out _, out string erros, out bool sucesso, out string numLote, fx.Proxy, "", "", "");

            Assert.Equal(5000, cd);
            Assert.True(sucesso, xml);
            Assert.Equal("", erros);
            var nota = fx.Servidor.Servico<SaoPaulo>().Notas.Single(n => n.NumeroRPS == numero.ToString());
            Assert.Equal(nota.NumeroLote, numLote);
            Assert.StartsWith("<ChaveNFeRPS", chaves);
            Assert.Contains("<NumeroNFe>" + nota.NumeroNFe + "</NumeroNFe><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>", chaves);
            Assert.Contains("<NumeroRPS>" + numero + "</NumeroRPS>", chaves);
        }
    }
}
