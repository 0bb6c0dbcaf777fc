/*
 * Runs EmissorNFSe's batch, certificate and schema jobs in NFSeUtilTests with no server. It then
 * runs the ABRASF 2.04 send and query jobs in NFSeUtilServidorTests against the server that
 * ServidorFixture shares across the Servidor collection. The offline tests build input in memory
 * or in a temp file, then check the returned status and XML, including signatures through
 * SignedXml. The server tests write request files with Arquivo, Lote and Rps and call a job
 * through fx.Proxy. They then look up the same lot or note in the server's Abrasf service to
 * compare protocol, numbers and verification codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The jobs that go through NFSe_Util, with no server: TXT batches, certificate name, validation.</summary>
    public class NFSeUtilTests
    {
        /// <summary>
        /// Two records are split by a blank line, the first with \n line ends and the second with
        /// \r\n, so both endings must parse; the test expects two Rps and 50.00 as the second
        /// Valor.
        /// </summary>
        const string TXT = "Numero=1\nSerie=A\nValor=100.00\n\nNumero=2\r\nSerie=A\r\nValor=50.00\r\n";

        static bool GerarLote(string job, string txt, out string xml, out int cStat, out string erros)
        {
            var emissor = new EmissorNFSe();
            string cert = Comum.Certificado, msg;
            // The "15" argument becomes NumeroLote in every layout, as the theory checks with
            // <NumeroLote>15<.
            switch (job)
            {
                case "SP": return emissor.NFSeGeraLoteRPS("3522604", ref cert, txt, out xml, "15", out cStat, out msg, out erros, "");
                // SP2 gets the provider CNPJ with punctuation, and the expected XML holds it as
                // digits only.
                case "SP2": return emissor.NFSeGeraLoteRPSSP2("3550407", ref cert, txt, out xml, "15", out cStat, out msg, "11.222.333/0001-81", out erros, "");
                case "DSF": return emissor.NFSeGeraLoteRPSDSF("3550407", cert, txt, out xml, "15", Comum.CNPJ, "EMPRESA TESTE", out cStat, out msg, out erros, "");
                // Any job name not listed, including v2, goes to the v2 generator, whose last
                // argument ENVIO ends up in TipoLote.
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
            // 5800 is the success status that all four generators return here.
            Assert.Equal(5800, cStat);
            Assert.Contains("<NumeroLote>15<", xml);
            Assert.Contains(valor, xml);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(2, doc.GetElementsByTagName("Rps").Count);
            // GetElementsByTagName lists nodes in document order, so index 1 is the Valor of the
            // second TXT record.
            Assert.Equal("50.00", doc.GetElementsByTagName("Valor")[1].InnerText);
            var assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // CheckSignature with no argument uses the key carried in the signature itself, and
            // passes only if the signed content still matches the values in the lot.
            Assert.True(assinatura.CheckSignature());
        }

        [Fact]
        public void PegaNomeCertificado_PeloNome_Acha()
        {
            // Spaces on both sides check that the lookup trims; on success 5401 comes back and
            // nome holds the name without them.
            string nome = " " + Comum.Certificado + " ";

            int cStat = new EmissorNFSe().NFSePegaNomeCertificado(ref nome, out string msg);

            Assert.Equal(5401, cStat);
            Assert.Equal(Comum.Certificado, nome);
        }

        static bool Validar(string xml, out int cStat, out string erros, out int qtdErros)
        {
            // NFSeValidaXML reads from a path, so the XML is first written to validar.xml in the
            // folder from Comum.PastaTemp.
            string arquivo = Path.Combine(Comum.PastaTemp(), "validar.xml");
            File.WriteAllText(arquivo, xml);
            return new EmissorNFSe().NFSeValidaXML(arquivo, "3550407", out cStat, out string msg, out erros, out qtdErros);
        }

        /// <summary>
        /// {0} fills NumeroLote and {1} QuantidadeRps; no schema is passed to the validator, so it
        /// must choose one from the abrasf namespace.
        /// </summary>
        const string LOTE = "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps><NumeroLote>{0}</NumeroLote>"
                          + "<Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj></CpfCnpj></Prestador>"
                          + "<QuantidadeRps>{1}</QuantidadeRps><ListaRps><Rps/></ListaRps></LoteRps></EnviarLoteRpsEnvio>";

        [Fact]
        public void ValidaXML_PeloSchemaDoNamespace_ValidoEInvalido()
        {
            Assert.True(Validar(string.Format(LOTE, "1", "1"), out int cStat, out string erros, out int qtdErros));
            Assert.Equal(5501, cStat);
            Assert.Equal(0, qtdErros);

            // A1 is not numeric; the error text must name it, and the status only has to differ
            // from 5501.
            Assert.False(Validar(string.Format(LOTE, "A1", "0"), out cStat, out erros, out qtdErros));
            Assert.NotEqual(5501, cStat);
            Assert.True(qtdErros > 0);
            Assert.Contains("A1", erros);
        }

        [Fact]
        public void ValidaXML_NamespaceSemSchema_5506()
        {
            // urn:sem-schema has no schema, which yields true with 5506 rather than a failure.
            bool ok = Validar("<Lote xmlns=\"urn:sem-schema\"><Numero>1</Numero></Lote>", out int cStat, out string erros, out int qtdErros);

            Assert.True(ok);
            Assert.Equal(5506, cStat);
        }
    }

    /// <summary>The NFSe_Util services through the stand-in server (ABRASF 2.04 envelope).</summary>
    [Collection("Servidor")]
    public class NFSeUtilServidorTests
    {
        readonly ServidorFixture fx;
        /// <summary>
        /// Random is not thread-safe, so Numero locks on it; it is static, so every instance draws
        /// from one sequence.
        /// </summary>
        static readonly Random sorteio = new Random();

        public NFSeUtilServidorTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        static string Numero()
        {
            // Numbers from 100000 to 999999998 keep each test's lot and RPS apart on the shared
            // server, where Single needs exactly one match.
            lock (sorteio) return sorteio.Next(100000, 999999999).ToString();
        }

        static string Rps(string nrRps)
        {
            // One ABRASF RPS whose Id is rps plus its number; InscricaoMunicipal 12345 is the
            // value the queries below send.
            return "<Rps><InfDeclaracaoPrestacaoServico Id=\"rps" + nrRps + "\"><Rps><IdentificacaoRps><Numero>" + nrRps + "</Numero><Serie>A</Serie><Tipo>1</Tipo>"
                + "</IdentificacaoRps><DataEmissao>2026-01-10</DataEmissao><Status>1</Status></Rps><Competencia>2026-01-10</Competencia><Servico><Valores>"
                + "<ValorServicos>100.00</ValorServicos></Valores><IssRetido>2</IssRetido><ItemListaServico>01.01</ItemListaServico><Discriminacao>Teste</Discriminacao>"
                + "<CodigoMunicipio>3550407</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico><Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj>"
                + "</CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador><OptanteSimplesNacional>2</OptanteSimplesNacional>"
                + "<IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></Rps>";
        }

        static string Arquivo(string pasta, string envio, string conteudo)
        {
            string arquivo = Path.Combine(pasta, envio + ".xml");
            // The root element and the file name both take the request name, so a second call with
            // the same envio in one folder overwrites the first file.
            File.WriteAllText(arquivo, "<" + envio + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + conteudo + "</" + envio + ">");
            return arquivo;
        }

        static string Lote(string nrLote, string nrRps)
        {
            // A lot holding one RPS, matching QuantidadeRps 1; the lot Id and NumeroLote share the
            // same number.
            return "<LoteRps Id=\"lote" + nrLote + "\" versao=\"2.04\"><NumeroLote>" + nrLote + "</NumeroLote><Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ
                + "</Cnpj></CpfCnpj></Prestador><QuantidadeRps>1</QuantidadeRps><ListaRps>" + Rps(nrRps) + "</ListaRps></LoteRps>";
        }

        [Fact]
        public void EnviaLote_ConsultaPorProtocoloEPorRpsPeloEmulador()
        {
            var emissor = new EmissorNFSe();
            string pasta = Comum.PastaTemp(), nrLote = Numero(), nrRps = Numero(), saida = Path.Combine(pasta, "saida.xml");

            string xml = emissor.NFSeEnviaLoteRPS("3550407", Comum.Certificado, 2, "2.04", Arquivo(pasta, "EnviarLoteRpsEnvio", Lote(nrLote, nrRps)), saida,
                out int cStat, out string msg, Comum.CNPJ, out string lote, out string dtRecebimento, out string protocolo, out string mensagens, fx.Proxy, "", "", "");

            Assert.True(cStat == 5000, msg);
            Assert.Equal(nrLote, lote);
            // The lot the server stored supplies the protocol, reception time and notes that the
            // job's outputs are compared with.
            Abrasf.Lote guardado = fx.Servidor.Servico<Abrasf>().Lotes.Single(l => l.NumeroLote == nrLote);
            Assert.Equal(guardado.Protocolo, protocolo);
            // Only the text down to seconds is compared, so the returned date may carry more
            // around it.
            Assert.Contains(guardado.DataRecebimento.ToString("yyyy-MM-ddTHH:mm:ss"), dtRecebimento);

            // 3102605 is swapped for the emulator 2222222, served at 3550407's address.
            string enviado = "";
            // enviado comes back holding the request that was sent, which must carry the protocol
            // from the send.
            bool ok = emissor.NFSeConsultaLoteRPS("3102605", Comum.Certificado, 2, "2.04", ref enviado, out string resposta, out cStat, out msg,
                Comum.CNPJ, "12345", protocolo, out mensagens, fx.Proxy, "", "", "");

            Assert.True(ok, msg);
            Assert.Contains("<Protocolo>" + protocolo + "</Protocolo>", enviado);
            Assert.Contains("<CodigoVerificacao>" + guardado.Notas[0].CodigoVerificacao + "</CodigoVerificacao>", resposta);

            // The empty x.xml from Arquivo is the input file; the RPS number, serie A and type 1
            // identify the note.
            ok = emissor.NFSeConsultaNFSeRPS("3102605", Comum.Certificado, 2, "2.04", ref enviado, Arquivo(pasta, "x", ""), saida, out cStat, out msg,
                out resposta, Comum.CNPJ, "12345", nrRps, "A", "1", out mensagens, fx.Proxy, "", "", "");

            Assert.True(ok, msg);
            Assert.Contains("<Numero>" + nrRps + "</Numero>", enviado);
            Assert.Contains("<Numero>" + guardado.Notas[0].Numero + "</Numero>", resposta);
        }

        [Fact]
        public void EnviaLoteSincrono_EmiteNFSe_ReenvioRecusado()
        {
            var emissor = new EmissorNFSe();
            string pasta = Comum.PastaTemp(), nrLote = Numero(), dados = "";
            string entrada = Arquivo(pasta, "EnviarLoteRpsSincronoEnvio", Lote(nrLote, Numero()));

            string xml = emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", Comum.Certificado, 2, "2.04", entrada, Path.Combine(pasta, "saida.xml"), ref dados,
                out int cStat, out string msg, Comum.CNPJ, out string lote, out string dtRecebimento, out string protocolo, out string listaNFSe,
                out string mensagens, out string alertas, out string mensagensLote, out string soapTx, out string soapRx, fx.Proxy, "", "", "");

            Assert.True(cStat == 5000, msg);
            Assert.Equal(nrLote, lote);
            Abrasf.Lote guardado = fx.Servidor.Servico<Abrasf>().Lotes.Single(l => l.NumeroLote == nrLote);
            Assert.Contains("<Numero>" + guardado.Notas[0].Numero + "</Numero>", listaNFSe);
            // dados comes back by ref with the signed request, and soapTx and soapRx hold the
            // envelopes sent and received.
            Assert.Contains("Signature", dados);
            Assert.Contains("RecepcionarLoteRpsSincronoRequest", soapTx);
            Assert.Contains(protocolo, soapRx);

            // The same file is sent again, so its lot number repeats.
            xml = emissor.NFSeEnviaLoteRPSSincrono_V2("3550407", Comum.Certificado, 2, "2.04", entrada, Path.Combine(pasta, "saida.xml"), ref dados,
                out cStat, out msg, Comum.CNPJ, out lote, out dtRecebimento, out protocolo, out listaNFSe,
                out mensagens, out alertas, out mensagensLote, out soapTx, out soapRx, fx.Proxy, "", "", "");

            // A refused resend returns an empty string, and the server's message list begins with
            // its code followed by |.
            Assert.Equal("", xml);
            Assert.NotEqual(5000, cStat);
            Assert.StartsWith("E71|", mensagensLote);
        }

        [Fact]
        public void GeraNFSe_EmiteEGravaResposta()
        {
            string pasta = Comum.PastaTemp(), nrRps = Numero(), saida = Path.Combine(pasta, "saida.xml");

            // GerarNfseEnvio carries a bare RPS with no lot, so the note is found by its RPS
            // number.
            string xml = new EmissorNFSe().NFSeGeraNFSe_V2("3550407", Comum.Certificado, 2, "2.04", Arquivo(pasta, "GerarNfseEnvio", Rps(nrRps)), saida,
                out int cStat, out string msg, out string listaNFSe, out string alertas, out string mensagens, out string soapTx, out string soapRx, fx.Proxy, "", "", "");

            Assert.True(cStat == 5000, msg);
            Abrasf.Nota nota = fx.Servidor.Servico<Abrasf>().Notas.Single(n => n.RpsNumero == nrRps);
            Assert.Contains("<CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>", listaNFSe);
            Assert.Contains("GerarNfseRequest", soapTx);
            // The XML returned is the same text written to saida.
            Assert.Equal(xml, File.ReadAllText(saida));
        }
    }
}
