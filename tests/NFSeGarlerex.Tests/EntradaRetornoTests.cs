/*
 * Checks that EmissorNFSe's send, generate, cancel and SigissWeb jobs reject bad input before any
 * network call, each with its own return value, code and message. It also checks that production
 * mode asks for a licence key first. Every call is given a proxy that nothing answers, or the
 * fixture's proxy, so a call that got past its checks would end with a different result. Tests run
 * several independent calls on one emitter and gather the out codes and messages into arrays to
 * compare together at the end.
 */
using System.IO;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The checks each job makes on its input before any network.</summary>
    public class EntradaRetornoTests
    {
        // Nothing listens on port 9: a check that let a call through would fail there with another code.
        const string Proxy = "http://127.0.0.1:9";
        /// <summary>
        /// xUnit creates a new class instance for each test, so no emitter state carries between
        /// tests.
        /// </summary>
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        [Fact]
        public void ArquivoDeEntradaInexistente_EnviosParamAntesDaRede()
        {
            // nada is never created, so every job must stop at its file-existence check. m
            // collects the eight messages that are compared together below.
            string pasta = Comum.PastaTemp(), nada = Path.Combine(pasta, "nada.xml"), r = Path.Combine(pasta, "r.xml"), dados = "", c = Comum.Certificado;
            string[] m = new string[8];
            // Jobs that return a string give an empty string on this failure, and the bool jobs
            // give false.
            Assert.Equal("", emissor.NFSeEnviaLoteRPSv203("3550407", c, 2, "2.04", nada, r, out _, out m[0], Comum.CNPJ, out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaLoteRPSv203Sincrono("3550407", c, 2, "2.04", nada, out _, out _, out m[1], Comum.CNPJ, out _, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviaXMLNFB("3506003", c, 2, "1.00", nada, out _, out m[2], Comum.CNPJ, out _, out _, out _, out _, Proxy, "", "", ""));
            // The DPS job reports -5 for a missing file, while GeraNFSe_V2 below reports -1. cd is
            // reused for both.
            Assert.False(emissor.NFSeEnviaXMLDPS("3550407", nada, c, 2, pasta, "", "1.00", out _, out m[3], out int cd, out _, out _, out _, out _, out _, out _, out _, Proxy, "", ""));
            Assert.Equal(-5, cd);
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSP("3550308", c, 2, "1", nada, out _, out m[4], Comum.CNPJ, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeEnviaLoteRPS("3550407", c, 2, "2.04", nada, r, out _, out m[5], Comum.CNPJ, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", c, 2, "2.04", nada, r, ref dados, out _, out m[6], Comum.CNPJ, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeGeraNFSe_V2("3550407", c, 2, "2.04", nada, r, out cd, out m[7], out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal(-1, cd);
            // All eight messages end with the same phrase after their own prefix, and m[0] shows
            // that the prefix starts with the method name.
            Assert.All(m, msg => Assert.Contains(nada + ", não foi localizado. Verifique se o caminho é válido!", msg));
            Assert.StartsWith("NFSeEnviaLoteRPSv203: arquivo de entrada", m[0]);

            // SigissWeb words the same failure its own way and returns the text through ret.
            Assert.False(emissor.NFSeEnviarRPSSigissWeb(2, nada, 3503307, out string ret, out cd, Comum.CNPJ, "senha", Proxy, "", "", ""));
            Assert.Equal("NFSeEnviarRPSSigissWeb: arquivo '" + nada + "' não foi encontrado!", ret);
        }

        [Fact]
        public void ArquivoDeRespostaIgualAoDeEntrada_MesmoComOutraCaixa_Recusado()
        {
            // The input file exists, so the only ground for refusal is that the response path
            // equals the input path.
            string entrada = Path.Combine(Comum.PastaTemp(), "lote.xml"), dados = "";
            File.WriteAllText(entrada, "<EnviarLoteRpsEnvio/>");
            const string recusa = "o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";

            Assert.Equal("", emissor.NFSeEnviaLoteRPS("3550407", Comum.Certificado, 2, "2.04", entrada, entrada, out _, out string msg, Comum.CNPJ,
                out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("Erro: " + recusa, msg);
            Assert.Equal("", emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", Comum.Certificado, 2, "2.04", entrada, entrada, ref dados, out _, out msg, Comum.CNPJ,
                out _, out _, out _, out _, out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal("Erro: " + recusa, msg);
            // The response path differs from the input only in letter case and is still refused,
            // so the path comparison ignores case. GeraNFSe_V2 also prefixes its method name to
            // the message and sets cStat to -1.
            Assert.Equal("", emissor.NFSeGeraNFSe_V2("3550407", Comum.Certificado, 2, "2.04", entrada, Path.Combine(Path.GetDirectoryName(entrada), "LOTE.XML"), out int cStat, out msg,
                out _, out _, out _, out _, out _, Proxy, "", "", ""));
            Assert.Equal(-1, cStat);
            Assert.Equal("NFSeGeraNFSe_V2: Erro: " + recusa, msg);
        }

        [Fact]
        public void XMLJaAssinado_Menos4SemEnviar()
        {
            string pasta = Comum.PastaTemp(), entrada = Path.Combine(pasta, "assinado.xml"), c = Comum.Certificado;
            // An empty Signature element under the root is enough for all four jobs to treat the
            // file as signed and refuse it with -4.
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
            // enviado stays empty and the file text is unchanged, so nothing was sent or rewritten
            // before the refusal.
            Assert.Equal("", enviado);
            Assert.Equal(xml, File.ReadAllText(entrada));
        }

        /// <summary>
        /// Shared helper. It cancels with the given reason code, requires a false result, cStat -5
        /// and empty dados, and returns the message for the caller to compare.
        /// </summary>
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
            // Codes 3 and 5 share one message, while an unknown code such as 7 gets a message that
            // quotes it.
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
            // Each call breaks one input: a zero second argument, an empty series, an empty CNPJ,
            // an empty password, environment 3, an empty reason, and a blank or null file. The
            // expected codes run from 99 down to 93, with blank and null file names both giving
            // 93.
            int[] cStat = new int[8];

            Assert.False(emissor.NFSeBuscarPDFNFSeSigissWeb(2, 0, "A", mun, out _, out cStat[0], cnpj, "s", Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeBuscarXMLRPSSigissWeb(2, 1, "", mun, out _, out cStat[1], r, out _, out _, cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviarNFSeTomadoPrestadorSigissWeb(2, 1, "A", mun, "S", out _, out cStat[2], "", "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeCancelarNFSeSigissWeb(2, 1, "A", mun, "erro", out _, out cStat[3], cnpj, "", Proxy, "", "", ""));
            Assert.Equal("", emissor.NFSeBuscarXMLNFSeSigissWeb(3, 1, "A", mun, out _, out cStat[4], r, out _, out _, cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeCancelarNFSeSigissWeb(2, 1, "A", mun, "", out _, out cStat[5], cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviarRPSSigissWeb(2, " ", mun, out _, out cStat[6], cnpj, "s", Proxy, "", "", ""));
            Assert.False(emissor.NFSeEnviarRPSSigissWeb(2, null, mun, out _, out cStat[7], cnpj, "s", Proxy, "", "", ""));

            Assert.Equal(new[] { 99, 98, 97, 96, 95, 94, 93, 93 }, cStat);
        }
    }

    /// <summary>Production (tpAmbiente 1): the licence check, which the stand-in always refuses.</summary>
    [Collection("Servidor")]
    public class LicencaProducaoTests
    {
        /// <summary>
        /// Fixture shared through the Servidor collection; only its Proxy is used here.
        /// </summary>
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public LicencaProducaoTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Sends in production (tpAmbiente 1) with an input file that does not exist. Because the
        /// expected message is the licence one rather than the file one, the licence check must run
        /// before the file check.
        /// </summary>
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
            // A key of only a space counts as not given and yields -99.
            Assert.Equal("NFSeEnviaLoteRPSv203:  a chave da licença não foi informada.", EnviaV203(" ", out int cd));
            Assert.Equal(-99, cd);
            // A key that is given but refused also yields -99, with a message naming the key and
            // the CNPJ formatted with punctuation.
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
    }
}
