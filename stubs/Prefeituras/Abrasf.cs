// Stand-in for the ABRASF 2.0x NFS-e SOAP services of the municipalities the library names:
// tempuri Services.svc (3550407), GISS (3518800, 3525904), SMARAPD (3533403), Mogi Mirim
// (3530805, 3522604) and the ABRASF 2.04 standard envelope (nfseCabecMsg/nfseDadosMsg, sent by
// NFSe_Util). Batches get a protocol, RPS become numbered NFS-e with a verification code, queries
// find them and cancellations are checked, all kept in memory per host. Batches and cancellations
// whose signatures are missing or do not verify get E160.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Prefeituras
{
    public class Abrasf : IServico
    {
        public static readonly XNamespace NsAbrasf = "http://www.abrasf.org.br/nfse.xsd";
        public static readonly XNamespace NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        public class Nota
        {
            public string Host, Numero, CodigoVerificacao, Cnpj, InscricaoMunicipal;
            public string RpsNumero, RpsSerie, RpsTipo, CodigoMunicipio, CodigoCancelamento;
            public DateTime DataEmissao, DataCancelamento;
            public bool Cancelada;
            public XElement Declaracao;
        }

        public class Lote
        {
            public string Host, Protocolo, NumeroLote, Cnpj;
            public DateTime DataRecebimento;
            public List<Nota> Notas = new List<Nota>();
            public List<string[]> Erros = new List<string[]>();
        }

        public readonly List<Nota> Notas = new List<Nota>();
        public readonly List<Lote> Lotes = new List<Lote>();

        /// <summary>Root element of each request the service answers, and the reply it builds.</summary>
        private static readonly string[] Envios =
        {
            "EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio", "GerarNfseEnvio", "ConsultarLoteRpsEnvio",
            "ConsultarNfseRpsEnvio", "ConsultarNfseServicoPrestadoEnvio", "CancelarNfseEnvio"
        };

        public Resposta Tratar(Pedido pedido)
        {
            XElement operacao = OperacaoSoap(pedido, "cabecalho");
            if (operacao == null) return null;
            string nomeOperacao = operacao.Name.LocalName;

            XElement dados = operacao.Descendants().FirstOrDefault(e => e.Name.LocalName == "xmlEnvio" || e.Name.LocalName == "nfseDadosMsg");
            if (dados == null) return null;

            XElement envio;
            string texto = dados.Value.Trim();
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                envio = XElement.Parse(texto);
                doc.LoadXml(texto);
            }
            catch (Exception ex)
            {
                return Falha("XML de envio inválido: " + ex.Message);
            }
            if (!Envios.Contains(envio.Name.LocalName)) return null;

            // SOAP 1.1 dispatch: a SOAPAction that names another operation than the body's is
            // refused, and a namespace that is a service's own address (Mogi Mirim's) is unknown to
            // every other host.
            string acao = pedido.Cabecalho("SOAPAction").Trim('"');
            acao = acao.Substring(acao.LastIndexOf('/') + 1);
            if (acao != "" && !nomeOperacao.StartsWith(acao, StringComparison.OrdinalIgnoreCase) && !acao.StartsWith(nomeOperacao, StringComparison.OrdinalIgnoreCase))
                return Falha("SOAPAction " + acao + " não corresponde à operação " + nomeOperacao + ".");
            Uri endereco;
            if (Uri.TryCreate(operacao.Name.NamespaceName, UriKind.Absolute, out endereco) && endereco.AbsolutePath != "/" && endereco.Host != pedido.Host)
                return Falha("Operação " + nomeOperacao + " desconhecida no namespace " + operacao.Name.NamespaceName + ".");

            XElement resposta;
            string nomeEnvio = envio.Name.LocalName;
            // Batches and cancellations are refused unless they are signed and every signature verifies,
            // as received or, for an unqualified (tempuri) body, in the ABRASF namespace it was signed in.
            bool recusado = (nomeEnvio.StartsWith("EnviarLoteRps") || nomeEnvio == "CancelarNfseEnvio") && Assinaturas.Conferir(doc) == null;
            if (recusado && envio.Name.Namespace == XNamespace.None)
            {
                doc.LoadXml(texto.Insert(texto.IndexOf("<" + nomeEnvio) + nomeEnvio.Length + 1, " xmlns=\"" + NsAbrasf.NamespaceName + "\""));
                recusado = Assinaturas.Conferir(doc) == null;
            }
            if (recusado)
                resposta = Elemento(nomeEnvio.Replace("Envio", "Resposta"), ListaMensagens("ListaMensagemRetorno", new List<string[]> {
                    Mensagem("E160", "Assinatura digital ausente ou inválida.", "Assine o XML com o certificado do prestador.") }));
            else switch (nomeEnvio)
            {
                case "EnviarLoteRpsEnvio": resposta = RecepcionarLote(pedido.Host, envio); break;
                case "EnviarLoteRpsSincronoEnvio": resposta = RecepcionarLoteSincrono(pedido.Host, envio); break;
                case "GerarNfseEnvio": resposta = GerarNfse(pedido.Host, envio); break;
                case "ConsultarLoteRpsEnvio": resposta = ConsultarLote(pedido.Host, envio); break;
                case "ConsultarNfseRpsEnvio": resposta = ConsultarPorRps(pedido.Host, envio); break;
                case "ConsultarNfseServicoPrestadoEnvio": resposta = ConsultarServicoPrestado(pedido.Host, envio); break;
                default: resposta = Cancelar(pedido.Host, envio); break;
            }

            // GISS answers with its elements prefixed ns2.
            if (pedido.Host.EndsWith("giss.com.br")) resposta.Add(new XAttribute(XNamespace.Xmlns + "ns2", NsAbrasf.NamespaceName));

            // 2.04 form: {Op}Request answered by {Op}Response/outputXML; tempuri form: {Op}
            // answered by {Op}Response/{Op}Result. Either holds the reply as escaped text.
            XNamespace ns = operacao.Name.Namespace;
            string conteudo = resposta.ToString(SaveOptions.DisableFormatting);
            XElement corpo;
            if (nomeOperacao.EndsWith("Request"))
            {
                string nomeBase = nomeOperacao.Substring(0, nomeOperacao.Length - "Request".Length);
                corpo = new XElement(ns + (nomeBase + "Response"), new XElement(ns + "outputXML", conteudo));
            }
            else
            {
                corpo = new XElement(ns + (nomeOperacao + "Response"), new XElement(ns + (nomeOperacao + "Result"), conteudo));
            }
            return RespostaSoap(200, corpo);
        }

        #region Operações

        private XElement RecepcionarLote(string host, XElement envio)
        {
            Lote lote;
            XElement recusa = ReceberLote(host, envio, "EnviarLoteRpsResposta", "ListaMensagemRetorno", out lote);
            if (recusa != null) return recusa;

            return Elemento("EnviarLoteRpsResposta",
                Elemento("NumeroLote", lote.NumeroLote),
                Elemento("DataRecebimento", Data(lote.DataRecebimento)),
                Elemento("Protocolo", lote.Protocolo));
        }

        private XElement RecepcionarLoteSincrono(string host, XElement envio)
        {
            Lote lote;
            XElement recusa = ReceberLote(host, envio, "EnviarLoteRpsSincronoResposta", "ListaMensagemRetornoLote", out lote);
            if (recusa != null) return recusa;
            if (lote.Erros.Count > 0) return Elemento("EnviarLoteRpsSincronoResposta", ListaMensagens("ListaMensagemRetorno", lote.Erros));

            return Elemento("EnviarLoteRpsSincronoResposta",
                Elemento("NumeroLote", lote.NumeroLote),
                Elemento("DataRecebimento", Data(lote.DataRecebimento)),
                Elemento("Protocolo", lote.Protocolo),
                Elemento("ListaNfse", lote.Notas.Select(CompNfse)));
        }

        /// <summary>
        /// Checks the batch and, when it fits, keeps it with its protocol and issues its RPS on
        /// receipt (a query of the protocol finds the NFS-e or the lot's errors). A batch that
        /// doesn't fit gets the reply raiz with its errors in listaErros, and lote stays null.
        /// </summary>
        private XElement ReceberLote(string host, XElement envio, string raiz, string listaErros, out Lote lote)
        {
            lote = null;
            var erros = new List<string[]>();
            XElement loteRps = Filho(envio, "LoteRps");
            string numeroLote = Texto(loteRps, "NumeroLote");
            string cnpj = CpfCnpj(loteRps);
            var declaracoes = envio.Descendants().Where(e => e.Name.LocalName == "InfDeclaracaoPrestacaoServico").ToList();

            ConferirLote(host, loteRps, numeroLote, cnpj, declaracoes.Count, erros);
            if (erros.Count > 0) return Elemento(raiz, ListaMensagens(listaErros, erros));

            lote = NovoLote(host, numeroLote, cnpj);
            lote.Notas = Emitir(host, declaracoes, lote.Erros);
            Lotes.Add(lote);
            return null;
        }

        private XElement GerarNfse(string host, XElement envio)
        {
            var erros = new List<string[]>();
            var declaracoes = envio.Descendants().Where(e => e.Name.LocalName == "InfDeclaracaoPrestacaoServico").ToList();
            if (declaracoes.Count != 1)
            {
                erros.Add(Mensagem("E69", "GerarNfseEnvio deve conter um RPS (recebidos " + declaracoes.Count + ").", "Envie um RPS por chamada."));
                return Elemento("GerarNfseResposta", ListaMensagens("ListaMensagemRetorno", erros));
            }
            var notas = Emitir(host, declaracoes, erros);
            if (erros.Count > 0) return Elemento("GerarNfseResposta", ListaMensagens("ListaMensagemRetorno", erros));
            return Elemento("GerarNfseResposta", Elemento("ListaNfse", notas.Select(CompNfse)));
        }

        private XElement ConsultarLote(string host, XElement envio)
        {
            string protocolo = Texto(envio, "Protocolo");
            string cnpj = CpfCnpj(Filho(envio, "Prestador"));
            var lote = Lotes.FirstOrDefault(l => l.Host == host && l.Protocolo == protocolo && (cnpj == "" || l.Cnpj == cnpj));
            if (lote == null)
            {
                // Situacao 1: nothing was received under this protocol for this provider.
                return Elemento("ConsultarLoteRpsResposta",
                    Elemento("Situacao", "1"),
                    ListaMensagens("ListaMensagemRetorno", new List<string[]> { Mensagem("E86", "Número do protocolo de recebimento (" + protocolo + ") não encontrado para o prestador " + cnpj + ".", "Informe o protocolo devolvido no envio do lote.") }));
            }
            // Batches are issued on receipt, so a query never gets Situacao 2 (received but not
            // yet processed). The ABRASF asynchronous services can return that code before the
            // batch is processed.
            if (lote.Erros.Count > 0)
            {
                return Elemento("ConsultarLoteRpsResposta",
                    Elemento("Situacao", "3"),
                    ListaMensagens("ListaMensagemRetornoLote", lote.Erros));
            }
            return Elemento("ConsultarLoteRpsResposta",
                Elemento("Situacao", "4"),
                Elemento("ListaNfse", lote.Notas.Select(CompNfse)));
        }

        private XElement ConsultarPorRps(string host, XElement envio)
        {
            XElement ident = Filho(envio, "IdentificacaoRps");
            string cnpj = CpfCnpj(Filho(envio, "Prestador"));
            string numero = Texto(ident, "Numero"), serie = Texto(ident, "Serie"), tipo = Texto(ident, "Tipo");
            var nota = Notas.FirstOrDefault(n => n.Host == host && n.Cnpj == cnpj && n.RpsNumero == numero && n.RpsSerie == serie && n.RpsTipo == tipo);
            if (nota == null)
            {
                return Elemento("ConsultarNfseRpsResposta", ListaMensagens("ListaMensagemRetorno", new List<string[]> {
                    Mensagem("E92", "RPS " + numero + " série " + serie + " tipo " + tipo + " não encontrado para o prestador " + cnpj + ".", "Confira a identificação do RPS.") }));
            }
            return Elemento("ConsultarNfseRpsResposta", CompNfse(nota));
        }

        /// <summary>
        /// Only the provider and NumeroNfse filter the result here. The ABRASF request's emission
        /// or competence period, Tomador, Intermediario and Pagina are ignored, although the
        /// standard query narrows the result by them.
        /// </summary>
        private XElement ConsultarServicoPrestado(string host, XElement envio)
        {
            string cnpj = CpfCnpj(Filho(envio, "Prestador"));
            string numero = Texto(envio, "NumeroNfse");
            var notas = Notas.Where(n => n.Host == host && n.Cnpj == cnpj && (numero == "" || n.Numero == numero)).ToList();
            if (notas.Count == 0)
            {
                return Elemento("ConsultarNfseServicoPrestadoResposta", ListaMensagens("ListaMensagemRetorno", new List<string[]> {
                    Mensagem("E87", "Nenhuma NFS-e encontrada para o prestador " + cnpj + (numero == "" ? "" : " com o número " + numero) + ".", "Confira o prestador e o número da NFS-e.") }));
            }
            // ProximaPagina is always empty and every match comes back in one list. The standard
            // service pages its results.
            return Elemento("ConsultarNfseServicoPrestadoResposta",
                Elemento("ListaNfse", notas.Select(CompNfse), Elemento("ProximaPagina", "")));
        }

        private XElement Cancelar(string host, XElement envio)
        {
            XElement inf = envio.Descendants().FirstOrDefault(e => e.Name.LocalName == "InfPedidoCancelamento");
            XElement ident = Filho(inf, "IdentificacaoNfse");
            string numero = Texto(ident, "Numero");
            string cnpj = CpfCnpj(ident);
            string codigo = Texto(inf, "CodigoCancelamento");
            var nota = Notas.FirstOrDefault(n => n.Host == host && n.Numero == numero && n.Cnpj == cnpj);

            string[] erro = null;
            if (nota == null)
                erro = Mensagem("E78", "NFS-e " + numero + " não encontrada para o prestador " + cnpj + ".", "Confira o número da NFS-e e o CNPJ/CPF do prestador.");
            else if (nota.Cancelada)
                erro = Mensagem("E79", "NFS-e " + numero + " já está cancelada (" + Data(nota.DataCancelamento) + ").", "Nenhuma ação é necessária.");
            else if (codigo != "1" && codigo != "2" && codigo != "4")
                erro = Mensagem("E77", "Código de cancelamento inválido (" + codigo + ").", "Informe 1, 2 ou 4.");
            if (erro != null)
                return Elemento("CancelarNfseResposta", ListaMensagens("ListaMensagemRetorno", new List<string[]> { erro }));

            nota.Cancelada = true;
            nota.CodigoCancelamento = codigo;
            nota.DataCancelamento = DateTime.Now;
            return Elemento("CancelarNfseResposta", Elemento("RetCancelamento", NfseCancelamento(nota)));
        }

        #endregion

        #region Emissão

        private void ConferirLote(string host, XElement loteRps, string numeroLote, string cnpj, int qtdRps, List<string[]> erros)
        {
            if (loteRps == null)
            {
                erros.Add(Mensagem("E3", "Elemento LoteRps não encontrado.", "Gere o lote novamente."));
                return;
            }
            string quantidade = Texto(loteRps, "QuantidadeRps");
            int numero;
            if (!int.TryParse(quantidade, NumberStyles.None, CultureInfo.InvariantCulture, out numero) || numero != qtdRps)
                erros.Add(Mensagem("E69", "QuantidadeRps (" + quantidade + ") difere do número de RPS do lote (" + qtdRps + ").", "Informe a quantidade de RPS do lote."));
            if (Lotes.Any(l => l.Host == host && l.Cnpj == cnpj && l.NumeroLote == numeroLote))
                erros.Add(Mensagem("E71", "Lote " + numeroLote + " já foi recebido para o prestador " + cnpj + ".", "Envie o lote com outro número."));
        }

        private Lote NovoLote(string host, string numeroLote, string cnpj)
        {
            var agora = DateTime.Now;
            // The protocol is yyyyMMdd followed by the count of batches from every host plus one,
            // in seven digits. For example, the fourth batch received gets sequence 0000004.
            // Municipal services assign protocols in their own form, which a client cannot derive.
            int seq = Lotes.Count + 1;
            return new Lote { Host = host, NumeroLote = numeroLote, Cnpj = cnpj, DataRecebimento = agora, Protocolo = agora.ToString("yyyyMMdd") + seq.ToString("D7") };
        }

        /// <summary>Issues one NFS-e per RPS, or none when any RPS is refused (erros filled).</summary>
        private List<Nota> Emitir(string host, List<XElement> declaracoes, List<string[]> erros)
        {
            var novas = new List<Nota>();
            foreach (var inf in declaracoes)
            {
                XElement ident = inf.Descendants().FirstOrDefault(e => e.Name.LocalName == "IdentificacaoRps");
                XElement prestador = Filho(inf, "Prestador");
                var nota = new Nota
                {
                    Host = host,
                    RpsNumero = Texto(ident, "Numero"),
                    RpsSerie = Texto(ident, "Serie"),
                    RpsTipo = Texto(ident, "Tipo"),
                    Cnpj = CpfCnpj(prestador),
                    InscricaoMunicipal = Texto(prestador, "InscricaoMunicipal"),
                    CodigoMunicipio = Texto(Filho(inf, "Servico"), "CodigoMunicipio"),
                    Declaracao = inf
                };
                if (ident == null || nota.RpsNumero == "")
                    erros.Add(Mensagem("E11", "RPS sem identificação (número, série e tipo).", "Informe IdentificacaoRps."));
                else if (nota.Cnpj == "")
                    erros.Add(Mensagem("E46", "RPS " + nota.RpsNumero + " sem CNPJ/CPF do prestador.", "Informe Prestador/CpfCnpj."));
                else if (Notas.Concat(novas).Any(n => n.Host == host && n.Cnpj == nota.Cnpj && n.RpsNumero == nota.RpsNumero && n.RpsSerie == nota.RpsSerie && n.RpsTipo == nota.RpsTipo))
                    erros.Add(Mensagem("E10", "RPS " + nota.RpsNumero + " série " + nota.RpsSerie + " já foi informado para o prestador " + nota.Cnpj + ".", "Envie o RPS com outro número."));
                novas.Add(nota);
            }
            if (erros.Count > 0) return new List<Nota>();

            foreach (var nota in novas)
            {
                nota.DataEmissao = DateTime.Now;
                // NFS-e numbers here are one shared sequence per host. They start at 1 and count
                // the notes of every provider on that host, so two providers on one host never
                // share a number. The municipalities number each provider's NFS-e separately.
                nota.Numero = (Notas.Count(n => n.Host == host) + 1).ToString();
                nota.CodigoVerificacao = CodigoVerificacao(host + "|" + nota.Cnpj + "|" + nota.Numero + "|" + nota.RpsNumero + "|" + nota.DataEmissao.Ticks);
                Notas.Add(nota);
            }
            return novas;
        }

        /// <summary>
        /// The verification code here is the first five bytes of a SHA-1 hash of the seed, written
        /// as ten uppercase hex digits. The municipal systems assign their own codes, which cannot
        /// be derived like this.
        /// </summary>
        private static string CodigoVerificacao(string semente)
        {
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(semente));
                return BitConverter.ToString(h, 0, 5).Replace("-", "");
            }
        }

        private XElement CompNfse(Nota nota)
        {
            XElement valores = Filho(Filho(nota.Declaracao, "Servico"), "Valores");
            decimal servicos = Valor(valores, "ValorServicos");
            decimal baseCalculo = servicos - Valor(valores, "ValorDeducoes") - Valor(valores, "DescontoIncondicionado");
            decimal aliquota = Valor(valores, "Aliquota");
            decimal iss = Math.Round(baseCalculo * aliquota / 100m, 2);
            decimal liquido = servicos - Valor(valores, "ValorPis") - Valor(valores, "ValorCofins") - Valor(valores, "ValorInss")
                - Valor(valores, "ValorIr") - Valor(valores, "ValorCsll") - Valor(valores, "OutrasRetencoes")
                - Valor(valores, "DescontoIncondicionado") - Valor(valores, "DescontoCondicionado")
                - (Texto(Filho(nota.Declaracao, "Servico"), "IssRetido") == "1" ? iss : 0m);

            var comp = Elemento("CompNfse",
                Elemento("Nfse", new XAttribute("versao", "2.03"),
                    Elemento("InfNfse", new XAttribute("Id", "NFSe" + nota.Numero),
                        Elemento("Numero", nota.Numero),
                        Elemento("CodigoVerificacao", nota.CodigoVerificacao),
                        Elemento("DataEmissao", Data(nota.DataEmissao)),
                        Elemento("ValoresNfse",
                            Elemento("BaseCalculo", Dinheiro(baseCalculo)),
                            aliquota > 0 ? Elemento("Aliquota", Dinheiro(aliquota)) : null,
                            aliquota > 0 ? Elemento("ValorIss", Dinheiro(iss)) : null,
                            Elemento("ValorLiquidoNfse", Dinheiro(liquido))),
                        Elemento("OrgaoGerador", Elemento("CodigoMunicipio", nota.CodigoMunicipio), Elemento("Uf", "SP")),
                        Elemento("DeclaracaoPrestacaoServico", NoNamespaceAbrasf(nota.Declaracao)))));
            if (nota.Cancelada) comp.Add(NfseCancelamento(nota));
            return comp;
        }

        private XElement NfseCancelamento(Nota nota)
        {
            return Elemento("NfseCancelamento",
                Elemento("Confirmacao",
                    Elemento("Pedido",
                        Elemento("InfPedidoCancelamento",
                            Elemento("IdentificacaoNfse",
                                Elemento("Numero", nota.Numero),
                                Elemento("CpfCnpj", Elemento(nota.Cnpj.Length == 14 ? "Cnpj" : "Cpf", nota.Cnpj)),
                                nota.InscricaoMunicipal == "" ? null : Elemento("InscricaoMunicipal", nota.InscricaoMunicipal),
                                Elemento("CodigoMunicipio", nota.CodigoMunicipio)),
                            Elemento("CodigoCancelamento", nota.CodigoCancelamento))),
                    Elemento("DataHora", Data(nota.DataCancelamento))));
        }

        #endregion

        #region Auxiliares (also used by the SIL service)

        /// <summary>
        /// The SOAP body's operation element (the first body child not named ignorar), or null
        /// when the request is not a SOAP envelope.
        /// </summary>
        internal static XElement OperacaoSoap(Pedido pedido, string ignorar)
        {
            if (pedido.Metodo != "POST") return null;
            string texto = pedido.Texto.Trim();
            if (texto.IndexOf("Envelope", StringComparison.Ordinal) < 0) return null;
            try
            {
                XElement envelope = XElement.Parse(texto);
                XElement body = envelope.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
                return body?.Elements().FirstOrDefault(e => e.Name.LocalName != ignorar);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static Resposta RespostaSoap(int status, XElement conteudo)
        {
            var envelope = new XElement(NsSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", NsSoap.NamespaceName),
                new XElement(NsSoap + "Body", conteudo));
            return Resposta.Texto(status, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
        }

        internal static Resposta Falha(string motivo)
        {
            return RespostaSoap(500, new XElement(NsSoap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", motivo)));
        }

        internal static XElement Filho(XElement pai, string nome)
        {
            return pai?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);
        }

        internal static string Texto(XElement pai, string nome)
        {
            XElement e = Filho(pai, nome);
            return e == null ? "" : e.Value.Trim();
        }

        private static string CpfCnpj(XElement pai)
        {
            string cnpj = Texto(pai, "Cnpj");
            return cnpj != "" ? cnpj : Texto(pai, "Cpf");
        }

        private static decimal Valor(XElement pai, string nome)
        {
            decimal v;
            return decimal.TryParse(Texto(pai, nome), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        private static string Dinheiro(decimal v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static string Data(DateTime d)
        {
            return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static XElement Elemento(string nome, params object[] conteudo)
        {
            return new XElement(NsAbrasf + nome, conteudo);
        }

        private static string[] Mensagem(string codigo, string mensagem, string correcao)
        {
            return new[] { codigo, mensagem, correcao };
        }

        private static XElement ListaMensagens(string lista, List<string[]> mensagens)
        {
            return Elemento(lista, mensagens.Select(m => Elemento("MensagemRetorno",
                Elemento("Codigo", m[0]), Elemento("Mensagem", m[1]), Elemento("Correcao", m[2]))));
        }

        /// <summary>A copy of a received element with every element moved to the ABRASF namespace (GISS prefixes, unqualified tempuri bodies).</summary>
        private static XElement NoNamespaceAbrasf(XElement origem)
        {
            return new XElement(NsAbrasf + origem.Name.LocalName,
                origem.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None),
                origem.Nodes().Select(n => n is XElement ? (object)NoNamespaceAbrasf((XElement)n) : n is XText ? new XText(((XText)n).Value) : null));
        }

        #endregion
    }
}
