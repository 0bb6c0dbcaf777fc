using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>ABRASF 2.03/2.04 jobs against the stand-in: GISS (3518800), SMARAPD (3533403), tempuri (3550407), Mogi Mirim (3530805).</summary>
    [Collection("Servidor")]
    public class AbrasfTests
    {
        /// <summary>
        /// Static and bumped only through Interlocked, so it survives xUnit making a new instance
        /// per test and no two tests draw the same number. The server remembers every lot and RPS
        /// for the whole run, so reusing a number would trip the duplicate-lot and duplicate-RPS
        /// refusals that two tests provoke on purpose.
        /// </summary>
        private static int numero = 100;
        private readonly ServidorFixture fx;
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        public AbrasfTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// The server creates each service once, so this Abrasf holds the lots and notes of every
        /// test run so far; the lookups below filter by number, protocol or host for that reason.
        /// </summary>
        private Abrasf Servico { get { return fx.Servidor.Servico<Abrasf>(); } }

        /// <summary>
        /// InscricaoMunicipal 12345 is the same value the queries and cancellations below pass, so
        /// they name the provider that emitted the notes.
        /// </summary>
        private const string Prestador = "<~Prestador><~CpfCnpj><~Cnpj>" + Comum.CNPJ + "</~Cnpj></~CpfCnpj><~InscricaoMunicipal>12345</~InscricaoMunicipal></~Prestador>";

        /// <summary>One RPS (series A), each tag written with ~ where its prefix goes.</summary>
        private static string Declaracao(int rps, string municipio)
        {
            // Example: rps 101 and municipio 3533403 give Id="rps101", Numero 101, series A, type
            // 1, a service of 200.00 at 2.00%, and CodigoMunicipio 3533403.
            return "<~InfDeclaracaoPrestacaoServico Id=\"rps" + rps + "\"><~Rps><~IdentificacaoRps><~Numero>" + rps + "</~Numero><~Serie>A</~Serie><~Tipo>1</~Tipo></~IdentificacaoRps>" +
                "<~DataEmissao>2026-01-10</~DataEmissao><~Status>1</~Status></~Rps><~Competencia>2026-01-10</~Competencia>" +
                "<~Servico><~Valores><~ValorServicos>200.00</~ValorServicos><~Aliquota>2.00</~Aliquota></~Valores><~IssRetido>2</~IssRetido>" +
                "<~ItemListaServico>01.07</~ItemListaServico><~Discriminacao>Suporte</~Discriminacao><~CodigoMunicipio>" + municipio + "</~CodigoMunicipio>" +
                "<~ExigibilidadeISS>1</~ExigibilidadeISS></~Servico>" + Prestador + "<~OptanteSimplesNacional>2</~OptanteSimplesNacional>" +
                "<~IncentivoFiscal>2</~IncentivoFiscal></~InfDeclaracaoPrestacaoServico>";
        }

        /// <summary>An unsigned EnviarLoteRpsEnvio with the RPS rps, rps + 1...; p is the prefix of the GISS types ("" for the ABRASF namespace).</summary>
        private static string Lote(int n, int rps, string municipio, string p, int quantidade = 1)
        {
            // With p empty, the ABRASF namespace is the default and the tags stay unprefixed;
            // otherwise the root is p: in the GISS send namespace and p1 names the GISS types
            // namespace, so callers pass "p1:" for the inner tags.
            string raiz = p == "" ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps"
                : "<p:EnviarLoteRpsEnvio xmlns:p=\"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\"><p:LoteRps";
            // Holds quantidade consecutive RPS starting at rps, and QuantidadeRps is taken from
            // the same argument, so the two agree unless a caller edits the text afterwards.
            string corpo = "<~NumeroLote>" + n + "</~NumeroLote>" + Prestador + "<~QuantidadeRps>" + quantidade + "</~QuantidadeRps><~ListaRps>" +
                string.Concat(Enumerable.Range(rps, quantidade).Select(r => "<~Rps>" + Declaracao(r, municipio) + "</~Rps>")) + "</~ListaRps>";
            // Example: Lote(105, 105, "3518800", "p1:") gives <p:LoteRps Id="lote105"
            // versao="2.04"> with <p1:NumeroLote>105</p1:NumeroLote> and one <p1:Rps> for RPS 105
            // inside.
            return raiz + " Id=\"lote" + n + "\" versao=\"2.04\">" + corpo.Replace("</~", "</" + p).Replace("<~", "<" + p) +
                (p == "" ? "</LoteRps></EnviarLoteRpsEnvio>" : "</p:LoteRps></p:EnviarLoteRpsEnvio>");
        }

        /// <summary>
        /// Each call writes to a fresh temp folder: the lot goes to lote.xml, and the reply path
        /// resposta.xml is handed back so tests can check whether the emitter wrote it. Only the
        /// return message, the code, the protocol and the message list reach the caller; the other
        /// outputs are dropped.
        /// </summary>
        private string EnviaLoteAssincrono(string lote, out int cd, out string protocolo, out string mensagens, out string arquivo, out string resposta, string municipio = "3518800")
        {
            string pasta = Comum.PastaTemp();
            arquivo = Path.Combine(pasta, "lote.xml");
            resposta = Path.Combine(pasta, "resposta.xml");
            File.WriteAllText(arquivo, lote);
            emissor.NFSeEnviaLoteRPSv203(municipio, Comum.Certificado, 2, "2.04", arquivo, resposta, out cd, out string msg, Comum.CNPJ,
                out string nrLote, out string dt, out protocolo, out mensagens, out string msgGrav, out int cGrav, fx.Proxy, "", "", "");
            return msg;
        }

        /// <summary>
        /// Returns the call's own bool. A refused batch still returns true and reports the refusal
        /// in cd and mensagensLote. retorno is the file where the reply is saved.
        /// </summary>
        private bool EnviaSincrono(string municipio, string versao, string arquivo, string retorno, out int cd, out string msg,
            out string nrNFSe, out string prot, out string notas, out string mensagensLote)
        {
            return emissor.NFSeEnviaLoteRPSv203Sincrono(municipio, Comum.Certificado, 2, versao, arquivo, out string dados, out cd, out msg, Comum.CNPJ,
                out nrNFSe, out string dt, out prot, out notas, out string msgs, out string alertas, out mensagensLote, out string env,
                out string receb, out int cdGrav, fx.Proxy, "", "", "", retorno);
        }

        /// <summary>One RPS in a batch written by NFSeGeraLoteRPSv2 and sent by NFSeEnviaLoteRPSv203Sincrono, as a caller does.</summary>
        private Abrasf.Nota Emitida(string municipio, string versao)
        {
            // The number comes from the shared counter, so the same call can be repeated in one
            // test and give a separate RPS every time.
            string pasta = Comum.PastaTemp(), rps = Path.Combine(pasta, "rps.xml"), lote = Path.Combine(pasta, "l.xml"), certificado = Comum.Certificado;
            int numeroRps = Interlocked.Increment(ref numero);
            // Removing ~ leaves unprefixed tags. Only InfDeclaracaoPrestacaoServico has an Id
            // attribute, so the second Replace puts the ABRASF default namespace on that element
            // alone.
            File.WriteAllText(rps, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Declaracao(numeroRps, municipio).Replace("~", "").Replace(" Id=", " xmlns=\"http://www.abrasf.org.br/nfse.xsd\" Id="));
            // The last argument drops the dot, so "2.04" becomes "204". numeroRps doubles as the
            // lot number.
            Assert.True(emissor.NFSeGeraLoteRPSv2(municipio, rps, "SIL", ref certificado, lote, numeroRps.ToString(), out string xml, out string msg,
                out int cd, out string msgGrav, out int cdGrav, versao.Replace(".", "")), msg);

            Assert.True(EnviaSincrono(municipio, versao, lote, Path.Combine(pasta, "r.xml"), out cd, out msg, out string nr, out string prot,
                out string notas, out string lista), msg);
            Assert.Equal(0, cd);
            // Single fails unless the server holds exactly one note with both the returned NFS-e
            // number and this RPS number, which ties the reply to the note that was really
            // emitted.
            return Servico.Notas.Single(x => x.Numero == nr && x.RpsNumero == numeroRps.ToString());
        }

        [Fact]
        public void EnviaLoteAssincrono_ConsultaDoProtocoloDevolveANota()
        {
            int n = Interlocked.Increment(ref numero);
            string msg = EnviaLoteAssincrono(Lote(n, n, "3518800", "p1:"), out int cd, out string protocolo, out string mensagens, out string arquivo, out string resposta);

            // 5000 is the code this async send gives on acceptance; refusals give negative codes,
            // as the next test shows.
            Assert.Equal(5000, cd);
            var lote = Servico.Lotes.Single(l => l.NumeroLote == n.ToString());
            Assert.Equal(lote.Protocolo, protocolo);
            Assert.Contains(lote.Protocolo, File.ReadAllText(resposta));

            // Asks for the lot by the protocol just received; the returned number and verification
            // code must match the lot's single note on the server.
            bool ok = emissor.NFSeConsultaLoteRPS_V2("3518800", Comum.Certificado, 2, out string enviado, out int cStat, out msg, Comum.CNPJ, "12345",
                protocolo, out mensagens, out string situacao, out string nrNFSe, out string codVerif, "2.04", out string xml, fx.Proxy, "", "", "");

            Assert.True(ok, msg);
            Assert.Equal(5000, cStat);
            Assert.Equal(lote.Notas.Single().Numero, nrNFSe);
            Assert.Equal(lote.Notas.Single().CodigoVerificacao, codVerif);

            // A 2.04 batch outside GISS is signed too; São Pedro's query names the provider by its Cnpj alone.
            n = Interlocked.Increment(ref numero);
            // Same flow on municipality 3550407 with the unprefixed ABRASF lot. The query then
            // goes out as 2.03 even though the lot was sent as 2.04.
            msg = EnviaLoteAssincrono(Lote(n, n, "3550407", ""), out cd, out protocolo, out mensagens, out arquivo, out resposta, "3550407");
            Assert.True(cd == 5000, msg + " " + mensagens);
            Assert.True(emissor.NFSeConsultaLoteRPS_V2("3550407", Comum.Certificado, 2, out enviado, out cStat, out msg, Comum.CNPJ, "12345",
                protocolo, out mensagens, out situacao, out nrNFSe, out codVerif, "2.03", out xml, fx.Proxy, "", "", ""), msg);
            // Here the provider is identified by a bare Cnpj directly inside Prestador, with no
            // CpfCnpj wrapper.
            Assert.Contains("<Prestador><Cnpj>" + Comum.CNPJ + "</Cnpj>", enviado);
            Assert.Equal(5000, cStat);
            Assert.Equal(Servico.Lotes.Single(l => l.Protocolo == protocolo).Notas.Single().Numero, nrNFSe);
        }

        [Fact]
        public void EnviaLoteAssincrono_NumeroDeLoteRepetidoEQuantidadeErrada_RecusadoComAsDuasMensagens()
        {
            int n = Interlocked.Increment(ref numero);
            EnviaLoteAssincrono(Lote(n, n, "3518800", "p1:"), out int cd, out string protocolo, out string mensagens, out string arquivo, out string resposta);
            Assert.Equal(5000, cd);

            // Reuses lot number n but moves the RPS up by 5000, so the only faults are the
            // repeated lot number and a QuantidadeRps of 2 for one RPS. The Replace matches the
            // prefixed tag as well, since "QuantidadeRps>1<" sits inside
            // <p1:QuantidadeRps>1</p1:QuantidadeRps>.
            string msg = EnviaLoteAssincrono(Lote(n, n + 5000, "3518800", "p1:").Replace("QuantidadeRps>1<", "QuantidadeRps>2<"), out cd, out protocolo, out mensagens, out arquivo, out resposta);

            Assert.Equal(-7, cd);
            Assert.Equal("", protocolo);
            // Codigo|Mensagem|Correcao|ContextoTecnico each, and a "|" after each one when there are several.
            Assert.Matches(@"^E69\|[^|]+\|[^|]+\|\|E71\|[^|]+\|[^|]+\|\|$", mensagens);
            // A refused lot leaves no reply file behind.
            Assert.False(File.Exists(resposta));
        }

        [Fact]
        public void ConsultaLote_ProtocoloDesconhecido_RpsNaoRecebido()
        {
            // Protocol 999000 was never issued and the municipal registration is empty. The call
            // still returns true, and the refusal shows only as cStat -1001 with an E86 message
            // that quotes the protocol.
            bool ok = emissor.NFSeConsultaLoteRPS_V2("3530805", Comum.Certificado, 2, out string enviado, out int cStat, out string msg,
                Comum.CNPJ, "", "999000", out string mensagens, out string situacao, out string nrNFSe, out string codVerif,
                "2.04", out string resposta, fx.Proxy, "", "", "");

            Assert.True(ok, msg);
            Assert.Equal(-1001, cStat);
            Assert.StartsWith("E86|", mensagens);
            Assert.Contains("999000", mensagens);
        }

        [Fact]
        public void EnviaLoteSincrono_EmiteGravaRespostaEAssinaEntrada_RpsRepetidoRecusado()
        {
            string pasta = Comum.PastaTemp(), arquivo = Path.Combine(pasta, "lote.xml"), retorno = Path.Combine(pasta, "ret.xml");
            // Reserves two numbers at once. Example: with numero at 110, Add returns 112, so rps
            // is 111 and the lot numbered 111 carries RPS 111 and 112.
            int rps = Interlocked.Add(ref numero, 2) - 1;
            File.WriteAllText(arquivo, Lote(rps, rps, "3533403", "", 2));

            bool ok = EnviaSincrono("3533403", "2.04", arquivo, retorno, out int cd, out string msg, out string nrNFSe, out string prot, out string notas, out string lista);

            Assert.True(ok, msg);
            Assert.Equal(0, cd);
            // The host filter keeps notes emitted to other municipalities out of the count.
            var emitidas = Servico.Notas.Where(x => x.Host == "tributacao.smarapd.com.br" && (x.RpsNumero == rps.ToString() || x.RpsNumero == (rps + 1).ToString())).ToList();
            Assert.Equal(2, emitidas.Count);
            // With two notes, nrNFSe and prot report the first one, while notas carries one
            // |-separated entry per note.
            Assert.Equal(emitidas[0].Numero, nrNFSe);
            Assert.Equal(emitidas[0].CodigoVerificacao, prot);
            Assert.Equal(2, notas.Split('|').Count(n => n.Contains("<CodigoVerificacao>")));
            Assert.Contains("<CodigoVerificacao>" + emitidas[1].CodigoVerificacao + "</CodigoVerificacao>", File.ReadAllText(retorno));
            // The send rewrites the input file in place: it goes in as EnviarLoteRpsEnvio and
            // comes out as a signed EnviarLoteRpsSincronoEnvio.
            string assinado = File.ReadAllText(arquivo);
            Assert.Contains("<EnviarLoteRpsSincronoEnvio", assinado);
            Assert.Contains("SignatureValue", assinado);
            // After the call, the process-wide TLS setting must not allow SSL 3.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));

            // SMARAPD's lot query: its own action and namespace.
            string protocolo = Servico.Lotes.Single(l => l.Notas.Contains(emitidas[0])).Protocolo;
            // The protocol comes from the server's lot holding the first note, since the
            // synchronous reply is not asserted to return one.
            Assert.True(emissor.NFSeConsultaLoteRPS_V2("3533403", Comum.Certificado, 2, out string enviado, out int cStat, out msg, Comum.CNPJ, "12345",
                protocolo, out string mensagens, out string situacao, out nrNFSe, out string codVerif, "2.04", out string xml, fx.Proxy, "", "", ""), msg);
            Assert.Equal(5000, cStat);
            Assert.Equal(emitidas[0].Numero, nrNFSe);

            // A new lot number with the same two RPS, so the only fault is the repeated RPS; the
            // refusal shows as -7 with E10 first in the message list.
            File.WriteAllText(arquivo, Lote(Interlocked.Increment(ref numero), rps, "3533403", "", 2));
            Assert.True(EnviaSincrono("3533403", "2.04", arquivo, retorno, out cd, out msg, out nrNFSe, out prot, out notas, out lista));
            Assert.Equal(-7, cd);
            Assert.StartsWith("E10|", lista);
        }

        [Fact]
        public void ConsultaNfseRps_AchaANotaDoRps_RpsDesconhecidoRecusado()
        {
            var nota = Emitida("3533403", "2.04");

            // Looks the note up by RPS number, series A and type 1, as Declaracao wrote them.
            // Success gives 5000 and an empty message list.
            Assert.True(emissor.NFSeConsultarNfseRps_V2("3533403", Comum.Certificado, 2, out string enviado, out int cStat, out string msg, Comum.CNPJ, "12345",
                int.Parse(nota.RpsNumero), "A", 1, out string lista, out string situacao, out string nrNFSe, out string codVerif, "2.04", out string xml, fx.Proxy, "", "", ""), msg);
            Assert.Equal(5000, cStat);
            Assert.Equal(nota.Numero, nrNFSe);
            Assert.Equal(nota.CodigoVerificacao, codVerif);
            Assert.Equal("", lista);

            // Same number under series B, which was never sent: no NFS-e number comes back and E92
            // leads the list.
            emissor.NFSeConsultarNfseRps_V2("3533403", Comum.Certificado, 2, out enviado, out cStat, out msg, Comum.CNPJ, "12345",
                int.Parse(nota.RpsNumero), "B", 1, out lista, out situacao, out nrNFSe, out codVerif, "2.04", out xml, fx.Proxy, "", "", "");
            Assert.NotEqual(5000, cStat);
            Assert.Equal("", nrNFSe);
            Assert.StartsWith("E92|", lista);
        }

        [Fact]
        public void ConsultaNfseServicoPrestado_DevolveANota_NumeroDesconhecidoRecusado()
        {
            var nota = Emitida("3550407", "2.03");

            // The reply must hold Numero immediately followed by CodigoVerificacao for the emitted
            // note.
            Assert.True(emissor.NFSeConsultaNfseServicoPrestado203("3550407", Comum.Certificado, 2, out string enviado, out int cStat, out string msg, Comum.CNPJ, "",
                out string lista, out string nfse, out string dhCanc, nota.Numero, out string codVerif, "2.03", out string xml, fx.Proxy, "", "", ""), msg);
            Assert.Contains("<Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>", nfse);
            Assert.Equal(nota.CodigoVerificacao, codVerif);
            Assert.Equal("", lista);

            // Wrapping the number in 9s makes one the server never issued (5 becomes 959). The
            // call still returns true, with an empty nfse and E87.
            Assert.True(emissor.NFSeConsultaNfseServicoPrestado203("3550407", Comum.Certificado, 2, out enviado, out cStat, out msg, Comum.CNPJ, "",
                out lista, out nfse, out dhCanc, "9" + nota.Numero + "9", out codVerif, "2.03", out xml, fx.Proxy, "", "", ""), msg);
            Assert.Equal("", nfse);
            Assert.StartsWith("E87|", lista);
        }

        [Fact]
        public void CancelaNFSe_CancelaUmaVez_SegundoPedidoRecusado()
        {
            int n = Interlocked.Increment(ref numero);
            EnviaLoteAssincrono(Lote(n, n, "3518800", "p1:"), out int cd, out string protocolo, out string mensagens, out string arquivo, out string resposta);
            var nota = Servico.Lotes.Single(l => l.Protocolo == protocolo).Notas.Single();

            // 53000 is the code for an accepted cancellation. The dhCanc returned must equal the
            // server's cancellation time formatted to the second.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3518800", Comum.Certificado, 2, out string dados, out int cStat, out string msg, Comum.CNPJ, "12345",
                nota.Numero, "1", "2.04", out string xml, out string dhCanc, out string lista, fx.Proxy, "", "", ""), msg);
            Assert.Equal(53000, cStat);
            Assert.True(nota.Cancelada);
            Assert.Equal(nota.DataCancelamento.ToString("yyyy-MM-ddTHH:mm:ss"), dhCanc);

            // Cancelling the same note again is refused with -10 and E79, and the call still
            // returns true.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3518800", Comum.Certificado, 2, out dados, out cStat, out msg, Comum.CNPJ, "12345",
                nota.Numero, "1", "2.04", out xml, out dhCanc, out lista, fx.Proxy, "", "", ""));
            Assert.Equal(-10, cStat);
            Assert.StartsWith("E79|", lista);

            // Outside GISS the unqualified CancelarNfseEnvio is signed as it is sent.
            var outra = Emitida("3533403", "2.04");
            // The number comes from the server note, so the cancel targets exactly the SMARAPD
            // note that Emitida created.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3533403", Comum.Certificado, 2, out dados, out cStat, out msg, Comum.CNPJ, "12345",
                outra.Numero, "1", "2.04", out xml, out dhCanc, out lista, fx.Proxy, "", "", ""), msg);
            Assert.Equal(53000, cStat);
            Assert.True(outra.Cancelada);

            // The cancelled note is still found by its RPS and by its number.
            Assert.True(emissor.NFSeConsultarNfseRps_V2("3533403", Comum.Certificado, 2, out string enviado, out cStat, out msg, Comum.CNPJ, "12345",
                int.Parse(outra.RpsNumero), "A", 1, out lista, out string situacao, out string nrNFSe, out string codVerif, "2.04", out xml, fx.Proxy, "", "", ""), msg);
            Assert.Equal(5000, cStat);
            Assert.Equal(outra.Numero, nrNFSe);
            Assert.Equal(outra.CodigoVerificacao, codVerif);

            var prestada = Emitida("3550407", "2.03");
            // The 2.03 cancel for 3550407: dados holds the signed request, whose
            // InfPedidoCancelamento Id is the NFS-e number and whose IdentificacaoNfse has a bare
            // Cnpj.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3550407", Comum.Certificado, 2, out dados, out cStat, out msg, Comum.CNPJ, "12345",
                prestada.Numero, "1", "2.03", out xml, out dhCanc, out lista, fx.Proxy, "", "", ""), msg);
            Assert.Contains("<InfPedidoCancelamento Id=\"" + prestada.Numero + "\"><IdentificacaoNfse><Numero>" + prestada.Numero + "</Numero><Cnpj>", dados);
            Assert.Contains("SignatureValue", dados);
            Assert.Equal(53000, cStat);
            Assert.True(emissor.NFSeConsultaNfseServicoPrestado203("3550407", Comum.Certificado, 2, out enviado, out cStat, out msg, Comum.CNPJ, "",
                out lista, out string nfse, out string dhConsulta, prestada.Numero, out codVerif, "2.03", out xml, fx.Proxy, "", "", ""), msg);
            // The prestado query reports the cancellation time in its date output, matching the
            // server's record to the second.
            Assert.Equal(prestada.DataCancelamento.ToString("yyyy-MM-ddTHH:mm:ss"), dhConsulta);
            Assert.Contains("<Numero>" + prestada.Numero + "</Numero>", nfse);
            Assert.Equal(prestada.CodigoVerificacao, codVerif);
        }

        [Fact]
        public void RespostaVaziaOuQueNaoEXml_CodigoDeErroSemExcecao()
        {
            // No service for the municipality: an empty reply.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3506003", Comum.Certificado, 2, out string dados, out int cStat, out string msg, Comum.CNPJ, "12345",
                "1", "1", "2.03", out string xml, out string dhCanc, out string lista, fx.Proxy, "", "", ""), msg);
            // Each case here must yield a negative code while the call itself returns true and
            // throws nothing: -10 for this cancel and -8 for the RPS query below.
            Assert.Equal(-10, cStat);
            Assert.True(emissor.NFSeConsultarNfseRps_V2("3550407", Comum.Certificado, 2, out dados, out cStat, out msg, Comum.CNPJ, "12345",
                1, "A", 1, out lista, out string situacao, out string nrNFSe, out string codVerif, "2.04", out xml, fx.Proxy, "", "", ""), msg);
            Assert.Equal(-8, cStat);

            // A service that answers with a page instead of XML.
            string pagina = "<html><body>Servico indisponivel<br></body></html>";
            // Through the fake proxy, the reply is an HTML page rather than XML. That gives -11,
            // and the raw page comes back in xml unchanged.
            Assert.True(emissor.NFSeCancelarNFSe_V2("3550407", Comum.Certificado, 2, out dados, out cStat, out msg, Comum.CNPJ, "12345",
                "1", "1", "2.03", out xml, out dhCanc, out lista, ProxyQueResponde(pagina), "", "", ""), msg);
            Assert.Equal(-11, cStat);
            Assert.Equal(pagina, xml);

            int n = Interlocked.Increment(ref numero);
            string pasta = Comum.PastaTemp(), arquivo = Path.Combine(pasta, "lote.xml");
            File.WriteAllText(arquivo, Lote(n, n, "3550407", ""));
            // The async send fed the same page returns an empty message and cd -11.
            Assert.Equal("", emissor.NFSeEnviaLoteRPSv203("3550407", Comum.Certificado, 2, "2.04", arquivo, Path.Combine(pasta, "r.xml"), out int cd, out msg, Comum.CNPJ,
                out string nrLote, out string dt, out string protocolo, out lista, out string msgGrav, out int cGrav, ProxyQueResponde(pagina), "", "", ""));
            Assert.Equal(-11, cd);
        }

        /// <summary>A proxy that answers every request with the same HTML page, as a broken service does.</summary>
        private static string ProxyQueResponde(string pagina)
        {
            // Port 0 lets the OS pick a free loopback port, which the returned proxy URL carries.
            // The listener is never stopped and its thread is a background thread, so it ends with
            // the test process.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (var cliente = escuta.AcceptTcpClient())
                    using (var fluxo = cliente.GetStream())
                    {
                        var leitor = new StreamReader(fluxo, Encoding.UTF8);
                        int tamanho = 0;
                        // Reads header lines up to the blank line, keeping the last
                        // Content-Length, then reads that many chars as the body so the request is
                        // fully consumed before answering.
                        for (string linha = leitor.ReadLine(); linha != ""; linha = leitor.ReadLine())
                            if (linha.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) tamanho = int.Parse(linha.Substring(15));
                        leitor.ReadBlock(new char[tamanho], 0, tamanho);
                        // Content-Length uses the char count of the page, which equals its UTF-8
                        // byte count only because the page is plain ASCII. Connection: close plus
                        // disposing the client ends each exchange after one reply.
                        byte[] resposta = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + pagina.Length + "\r\nConnection: close\r\n\r\n" + pagina);
                        fluxo.Write(resposta, 0, resposta.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)escuta.LocalEndpoint).Port;
        }
    }
}
