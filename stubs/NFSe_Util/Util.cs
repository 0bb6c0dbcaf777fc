// Stand-in for NFSe_Util.dll, the outside NFS-e utility library that NFSeGarlerex calls and that
// can't be had here. Only the members the project calls, in the forms its callers use; every answer
// is computed from what the member receives (the certificate store, the schema folder, the URL file,
// the service's reply). The licence parameters are not looked at.
//
// Result codes: PegaNomeCertificado 5401 found by name, 5402 the one certificate with a private key
// (name written back), 5403 none/several/not found. Assinar 5300 signed, 5301 XML unreadable,
// 5302 element or id attribute missing, 5303 signing failed (5403 certificate). ValidaXML 5501 valid,
// 5502 invalid (qtdErros, one "Linha L, coluna C: mensagem#arquivo.xsd" a line in erros), 5503 XML
// unreadable, 5505 schema folder missing, 5506 no schema for the root element's namespace. geraLote*
// 5800 generated, 5801 the TXT doesn't fit (one "Linha N: texto - motivo" a line in erros), 5802 bad
// lot number (or Assinar's code). Services 5000 accepted, 5001 refused by the service (its messages),
// 5002 no answer / HTTP or SOAP fault, 5003 unreadable reply, 5203 municipality or service not in
// wsNFSE.xml, 5204 no wsNFSE.xml (or the certificate codes above).
//
// ValidaXML: every .xsd under <base dir>\NFSe_Util\NFSe_Schemas whose targetNamespace is the root
// element's namespace and that declares the root element is a candidate; the XML is valid when one
// candidate passes. Candidates are tried newest first (paths in descending ordinal order, so 2.04
// before 2.03); when none passes, the errors reported are the first candidate's.
//
// TXT layout of geraLoteRPS, geraLoteRPSSP2, geraLoteRPSDSF and geraLoteRPS_v2: one RPS per block of
// "campo=valor" lines, blocks separated by blank lines. campo is an XML name and becomes an element
// of that RPS, in the order given; every block needs Numero. Example:
//     Numero=1
//     Serie=A
//     Valor=100.00
//
//     Numero=2
//     ...
// The batch, signed as a whole (enveloped XML-DSig, Signature last in the root):
//     <LoteRps><Cabecalho><NumeroLote/><CodigoMunicipio/>[CNPJPrestador | CNPJRemetente and
//     RazaoSocialPrestador | TipoLote]<QuantidadeRps/></Cabecalho><Rps>...</Rps>...</LoteRps>
//
// Services: ABRASF 2.04 SOAP 1.1 to the municipality's address for the service in
// <base dir>\NFSE_Util\NFSE_URL\wsNFSE.xml, through the given proxy; the reply's outputXML is the
// ABRASF answer, returned as is. Lists: messages "Codigo|Mensagem|Correcao" joined by "|", NFS-e the
// inner XML of each CompNfse joined by "|".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace NFSe_Util
{
    public class Util
    {
        const string NS_ABRASF = "http://www.abrasf.org.br/nfse.xsd";
        const string NS_SERVICO = "http://nfse.abrasf.org.br";

        static string PastaBase
        {
            get { return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory); }
        }

        #region Certificado
        public int PegaNomeCertificado(ref string nome, out string msg)
        {
            nome = (nome ?? "").Trim();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                if (nome != "")
                {
                    X509Certificate2Collection achados = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, nome, false);
                    if (achados.Count == 0)
                    {
                        msg = "Certificado '" + nome + "' não encontrado no repositório do usuário.";
                        return 5403;
                    }
                    msg = "Certificado encontrado: " + achados[0].Subject;
                    return 5401;
                }

                List<X509Certificate2> comChave = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
                if (comChave.Count != 1)
                {
                    msg = comChave.Count == 0 ? "Nenhum certificado com chave privada no repositório do usuário."
                        : "Há " + comChave.Count + " certificados com chave privada no repositório do usuário: informe o nome.";
                    return 5403;
                }
                nome = comChave[0].Subject;
                msg = "Certificado selecionado: " + nome;
                return 5402;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>O certificado com chave privada cujo subject é o nome, ou null com o motivo.</summary>
        static X509Certificate2 PegarCertificado(string nome, out int cStat, out string msg)
        {
            cStat = 5403;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, (nome ?? "").Trim(), false)
                .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
            store.Close();
            msg = cert == null ? "Certificado '" + nome + "' com chave privada não encontrado no repositório do usuário." : "";
            return cert;
        }
        #endregion

        #region Assinatura
        /// <summary>SignedXml que acha o elemento referenciado pelo atributo de id informado.</summary>
        class SignedXmlId : SignedXml
        {
            readonly string atributo;
            internal SignedXmlId(XmlDocument doc, string atributo) : base(doc) { this.atributo = atributo; }

            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                return doc.SelectNodes("//*").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute(atributo) == id) ?? base.GetIdElement(doc, id);
            }
        }

        public string Assinar(string xml, string tag, string id, string certificado, out int cStat, out string msg)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                cStat = 5301;
                msg = "XML a assinar inválido: " + ex.Message;
                return xml;
            }

            X509Certificate2 cert = PegarCertificado(certificado, out cStat, out msg);
            if (cert == null) return xml;

            List<XmlElement> alvos = new List<XmlElement>();
            if (string.IsNullOrEmpty(tag))
            {
                alvos.Add(doc.DocumentElement);
            }
            else
            {
                alvos = doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList();
                if (alvos.Count == 0 || alvos.Any(e => string.IsNullOrEmpty(e.GetAttribute(id))))
                {
                    cStat = 5302;
                    msg = "Elemento '" + tag + "' com o atributo '" + id + "' não encontrado no XML.";
                    return xml;
                }
            }

            try
            {
                foreach (XmlElement alvo in alvos)
                {
                    SignedXmlId assinador = new SignedXmlId(doc, id ?? "");
                    assinador.SigningKey = cert.PrivateKey;
                    assinador.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    Reference referencia = new Reference(string.IsNullOrEmpty(tag) ? "" : "#" + alvo.GetAttribute(id));
                    referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                    referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    referencia.AddTransform(new XmlDsigC14NTransform());
                    assinador.AddReference(referencia);
                    KeyInfo keyInfo = new KeyInfo();
                    keyInfo.AddClause(new KeyInfoX509Data(cert));
                    assinador.KeyInfo = keyInfo;
                    assinador.ComputeSignature();

                    // A assinatura fica no pai do elemento assinado, ou no fim da raiz.
                    XmlNode destino = alvo.ParentNode is XmlElement ? alvo.ParentNode : alvo;
                    destino.AppendChild(doc.ImportNode(assinador.GetXml(), true));
                }
            }
            catch (Exception ex)
            {
                cStat = 5303;
                msg = "Falha ao assinar o XML: " + ex.Message;
                return xml;
            }

            cStat = 5300;
            msg = "XML assinado.";
            return doc.OuterXml;
        }
        #endregion

        #region Validação
        public int ValidaXML(string xml, string cdMunicipio, out string msg, out int qtdErros, out string erros)
        {
            qtdErros = 0;
            erros = "";
            string pasta = Path.Combine(PastaBase, "NFSe_Util", "NFSe_Schemas");
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                msg = "XML inválido: " + ex.Message;
                return 5503;
            }
            if (!Directory.Exists(pasta))
            {
                msg = "Pasta de schemas não encontrada: " + pasta;
                return 5505;
            }

            XmlQualifiedName raiz = new XmlQualifiedName(doc.DocumentElement.LocalName, doc.DocumentElement.NamespaceURI);
            List<string> primeirosErros = null;
            string primeiroSchema = "";
            foreach (string arquivo in Directory.GetFiles(pasta, "*.xsd", SearchOption.AllDirectories).OrderByDescending(a => a, StringComparer.Ordinal))
            {
                XmlSchemaSet schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
                try
                {
                    using (FileStream fs = File.OpenRead(arquivo))
                    using (XmlReader leitor = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }, new Uri(Path.GetFullPath(arquivo)).AbsoluteUri))
                    {
                        XmlSchema schema = XmlSchema.Read(leitor, null);
                        if ((schema.TargetNamespace ?? "") != raiz.Namespace) continue;
                        schemas.Add(schema);
                    }
                    schemas.Compile();
                }
                catch (Exception)
                {
                    continue;
                }
                if (!schemas.GlobalElements.Contains(raiz)) continue;

                List<string> lista = new List<string>();
                XmlReaderSettings config = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = schemas };
                config.ValidationEventHandler += (s, e) => lista.Add("Linha " + e.Exception?.LineNumber + ", coluna " + e.Exception?.LinePosition + ": " + e.Message + "#" + Path.GetFileName(arquivo));
                using (XmlReader leitor = XmlReader.Create(new StringReader(xml), config))
                {
                    try
                    {
                        while (leitor.Read()) { }
                    }
                    catch (XmlException ex)
                    {
                        lista.Add("Linha " + ex.LineNumber + ", coluna " + ex.LinePosition + ": " + ex.Message + "#" + Path.GetFileName(arquivo));
                    }
                }
                if (lista.Count == 0)
                {
                    msg = "XML válido pelo schema " + Path.GetFileName(arquivo) + ".";
                    return 5501;
                }
                if (primeirosErros == null)
                {
                    primeirosErros = lista;
                    primeiroSchema = Path.GetFileName(arquivo);
                }
            }

            if (primeirosErros == null)
            {
                msg = "Nenhum schema em " + pasta + " para o elemento " + raiz.Name + " do namespace '" + raiz.Namespace + "'.";
                return 5506;
            }
            qtdErros = primeirosErros.Count;
            erros = string.Join(Environment.NewLine, primeirosErros);
            msg = "XML inválido pelo schema " + primeiroSchema + ": " + qtdErros + " erro(s).";
            return 5502;
        }
        #endregion

        #region Lote a partir do TXT
        public string geraLoteRPS(string loteRPSTXT, string nrLote, string certificado, string cdMunicipio,
                                  out int cStat, out string msg, out string erros, string licenca)
        {
            return GerarLote(loteRPSTXT, nrLote, certificado, cdMunicipio, out cStat, out msg, out erros);
        }

        public string geraLoteRPSSP2(string loteRPSTXT, string nrLote, string CNPJPrestador, string certificado, string cdMunicipio,
                                     out int cStat, out string msg, out string erros, string licenca)
        {
            return GerarLote(loteRPSTXT, nrLote, certificado, cdMunicipio, out cStat, out msg, out erros, "CNPJPrestador", CNPJPrestador);
        }

        public string geraLoteRPSDSF(string loteRPSTXT, string nrLote, string CNPJRemetente, string razaoSocialPrestador, string certificado,
                                     string cdMunicipio, out int cStat, out string msg, out string erros, string licenca)
        {
            return GerarLote(loteRPSTXT, nrLote, certificado, cdMunicipio, out cStat, out msg, out erros,
                             "CNPJRemetente", CNPJRemetente, "RazaoSocialPrestador", razaoSocialPrestador);
        }

        public string geraLoteRPS_v2(string tipoLote, string loteRPSTXT, string nrLote, string certificado, string cdMunicipio,
                                     out int cStat, out string msg, out string erros, string licenca)
        {
            return GerarLote(loteRPSTXT, nrLote, certificado, cdMunicipio, out cStat, out msg, out erros, "TipoLote", tipoLote);
        }

        /// <summary>
        /// Monta o lote do TXT (leiaute no topo do arquivo) com os valores de cabeçalho em pares
        /// nome, valor, e o assina inteiro.
        /// </summary>
        string GerarLote(string loteRPSTXT, string nrLote, string certificado, string cdMunicipio,
                         out int cStat, out string msg, out string erros, params string[] cabecalho)
        {
            erros = "";
            nrLote = (nrLote ?? "").Trim();
            if (nrLote == "" || !nrLote.All(char.IsDigit))
            {
                cStat = 5802;
                msg = "Número do lote inválido: '" + nrLote + "'.";
                return "";
            }

            XmlDocument doc = new XmlDocument();
            XmlElement lote = doc.CreateElement("LoteRps");
            doc.AppendChild(lote);
            XmlElement cab = (XmlElement)lote.AppendChild(doc.CreateElement("Cabecalho"));
            cab.AppendChild(doc.CreateElement("NumeroLote")).InnerText = nrLote;
            cab.AppendChild(doc.CreateElement("CodigoMunicipio")).InnerText = (cdMunicipio ?? "").Trim();
            for (int i = 0; i + 1 < cabecalho.Length; i += 2)
            {
                cab.AppendChild(doc.CreateElement(cabecalho[i])).InnerText = cabecalho[i + 1] ?? "";
            }

            List<string> listaErros = new List<string>();
            XmlElement rps = null;
            int linhaBloco = 0;
            string[] linhas = (loteRPSTXT ?? "").Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n <= linhas.Length; n++)
            {
                string linha = n < linhas.Length ? linhas[n].TrimEnd('\r') : "";
                if (linha.Trim() == "")
                {
                    // Fim de bloco: o RPS precisa do Numero.
                    if (rps != null && rps["Numero"] == null)
                    {
                        listaErros.Add("Linha " + linhaBloco + ": " + linhas[linhaBloco - 1] + " - o RPS que começa aqui não tem Numero.");
                    }
                    rps = null;
                    continue;
                }
                if (rps == null)
                {
                    rps = (XmlElement)lote.AppendChild(doc.CreateElement("Rps"));
                    linhaBloco = n + 1;
                }
                int igual = linha.IndexOf('=');
                string campo = igual > 0 ? linha.Substring(0, igual).Trim() : "";
                try
                {
                    XmlConvert.VerifyNCName(campo);
                }
                catch (Exception)
                {
                    listaErros.Add("Linha " + (n + 1) + ": " + linha + " - esperado campo=valor, com campo um nome XML.");
                    continue;
                }
                rps.AppendChild(doc.CreateElement(campo)).InnerText = linha.Substring(igual + 1).Trim();
            }

            int qtdRps = lote.GetElementsByTagName("Rps").Count;
            if (qtdRps == 0)
            {
                listaErros.Add("Linha 1: " + linhas[0] + " - nenhum RPS no texto.");
            }
            if (listaErros.Count > 0)
            {
                cStat = 5801;
                erros = string.Join(Environment.NewLine, listaErros);
                msg = "O texto do lote não segue o leiaute: " + listaErros.Count + " erro(s).";
                return "";
            }
            cab.AppendChild(doc.CreateElement("QuantidadeRps")).InnerText = qtdRps.ToString();

            string xml = Assinar(doc.OuterXml, "", "", certificado, out cStat, out msg);
            if (cStat != 5300) return "";
            cStat = 5800;
            msg = "Lote " + nrLote + " gerado com " + qtdRps + " RPS.";
            return xml;
        }
        #endregion

        #region Serviços ABRASF
        public string EnviaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string envioLoteRPS,
                                   out int cStat, out string msg, string CNPJPrestador,
                                   out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno,
                                   string proxy, string usuario, string senha, string licenca)
        {
            string tx, rx;
            XmlDocument resposta = Requisitar(cdMunicipio, certificado, tpAmbiente, versao, "RecepcionarLoteRps", "LoteRps", ref envioLoteRPS,
                                              proxy, usuario, senha, out cStat, out msg, out tx, out rx);
            nrLote = Texto(resposta, "NumeroLote");
            dtRecebimento = Texto(resposta, "DataRecebimento");
            protocolo = Texto(resposta, "Protocolo");
            listaMensagemRetorno = Mensagens(resposta, "ListaMensagemRetorno");
            return Concluir(resposta, ref cStat, ref msg, listaMensagemRetorno);
        }

        public string EnviaLoteRPSSincrono_v2(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string msgDados,
                                              out int cStat, out string msg, string CNPJPrestador,
                                              out string nrLote, out string dtRecebimento, out string protocolo, out string listaNFSe,
                                              out string listaMensagemAlertaRetorno, out string listaMensagemRetorno, out string listaMensagemRetornoLote,
                                              out string soapMsgTx, out string soapMsgRx,
                                              string proxy, string usuario, string senha, string licenca)
        {
            XmlDocument resposta = Requisitar(cdMunicipio, certificado, tpAmbiente, versao, "RecepcionarLoteRpsSincrono", "LoteRps", ref msgDados,
                                              proxy, usuario, senha, out cStat, out msg, out soapMsgTx, out soapMsgRx);
            nrLote = Texto(resposta, "NumeroLote");
            dtRecebimento = Texto(resposta, "DataRecebimento");
            protocolo = Texto(resposta, "Protocolo");
            listaNFSe = ListaNFSe(resposta);
            listaMensagemAlertaRetorno = Mensagens(resposta, "ListaMensagemAlertaRetorno");
            listaMensagemRetorno = Mensagens(resposta, "ListaMensagemRetorno");
            listaMensagemRetornoLote = Mensagens(resposta, "ListaMensagemRetornoLote");
            return Concluir(resposta, ref cStat, ref msg, Mensagens(resposta, "ListaMensagemRetorno", "ListaMensagemRetornoLote"));
        }

        public string GerarNFSeEnvio_v2(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string envio,
                                        out int cStat, out string msg, out string listaNFSe, out string listaMensagemAlertaRetorno,
                                        out string listaMensagemRetorno, out string soapMsgTx, out string soapMsgRx,
                                        string proxy, string usuario, string senha, string licenca)
        {
            XmlDocument resposta = Requisitar(cdMunicipio, certificado, tpAmbiente, versao, "GerarNfse", "InfDeclaracaoPrestacaoServico", ref envio,
                                              proxy, usuario, senha, out cStat, out msg, out soapMsgTx, out soapMsgRx);
            listaNFSe = ListaNFSe(resposta);
            listaMensagemAlertaRetorno = Mensagens(resposta, "ListaMensagemAlertaRetorno");
            listaMensagemRetorno = Mensagens(resposta, "ListaMensagemRetorno");
            return Concluir(resposta, ref cStat, ref msg, listaMensagemRetorno);
        }

        public string ConsultaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string xmlEnvio,
                                      out int cStat, out string msg, string CNPJPrestador, string IMPrestador, string protocolo,
                                      out string listaMensagemRetorno, string proxy, string usuario, string senha, string licenca)
        {
            xmlEnvio = "<ConsultarLoteRpsEnvio xmlns=\"" + NS_ABRASF + "\">" + Prestador(CNPJPrestador, IMPrestador)
                     + "<Protocolo>" + SecurityElement.Escape((protocolo ?? "").Trim()) + "</Protocolo></ConsultarLoteRpsEnvio>";
            string tx, rx;
            XmlDocument resposta = Requisitar(cdMunicipio, certificado, tpAmbiente, versao, "ConsultarLoteRps", null, ref xmlEnvio,
                                              proxy, usuario, senha, out cStat, out msg, out tx, out rx);
            // Os erros do lote processado (ListaMensagemRetornoLote) também recusam a consulta.
            listaMensagemRetorno = Mensagens(resposta, "ListaMensagemRetorno", "ListaMensagemRetornoLote");
            return Concluir(resposta, ref cStat, ref msg, listaMensagemRetorno);
        }

        public string ConsultaNFSeRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string xmlEnvio,
                                      out int cStat, out string msg, string CNPJPrestador, string IMPrestador,
                                      string nrRPS, string serieRPS, string tpRPS,
                                      out string listaMensagemRetorno, string proxy, string usuario, string senha, string licenca)
        {
            xmlEnvio = "<ConsultarNfseRpsEnvio xmlns=\"" + NS_ABRASF + "\"><IdentificacaoRps><Numero>" + SecurityElement.Escape((nrRPS ?? "").Trim())
                     + "</Numero><Serie>" + SecurityElement.Escape((serieRPS ?? "").Trim()) + "</Serie><Tipo>" + SecurityElement.Escape((tpRPS ?? "").Trim())
                     + "</Tipo></IdentificacaoRps>" + Prestador(CNPJPrestador, IMPrestador) + "</ConsultarNfseRpsEnvio>";
            string tx, rx;
            XmlDocument resposta = Requisitar(cdMunicipio, certificado, tpAmbiente, versao, "ConsultarNfsePorRps", null, ref xmlEnvio,
                                              proxy, usuario, senha, out cStat, out msg, out tx, out rx);
            listaMensagemRetorno = Mensagens(resposta, "ListaMensagemRetorno");
            return Concluir(resposta, ref cStat, ref msg, listaMensagemRetorno);
        }

        static string Prestador(string CNPJ, string IM)
        {
            string doc = new string((CNPJ ?? "").Where(char.IsDigit).ToArray());
            IM = (IM ?? "").Trim();
            return "<Prestador><CpfCnpj>" + (doc.Length == 11 ? "<Cpf>" + doc + "</Cpf>" : "<Cnpj>" + doc + "</Cnpj>") + "</CpfCnpj>"
                 + (IM == "" ? "" : "<InscricaoMunicipal>" + SecurityElement.Escape(IM) + "</InscricaoMunicipal>") + "</Prestador>";
        }

        /// <summary>
        /// Assina o pedido quando ele pede assinatura (tagAssinar, pelo atributo Id, ou o documento
        /// todo quando a tag não tem Id) e ainda não a tem, envia o envelope ABRASF 2.04 ao endereço
        /// do serviço e devolve a resposta ABRASF (o conteúdo de outputXML), ou null com cStat e msg.
        /// </summary>
        XmlDocument Requisitar(string cdMunicipio, string certificado, int tpAmbiente, string versao, string operacao, string tagAssinar,
                               ref string dados, string proxy, string usuario, string senha,
                               out int cStat, out string msg, out string soapTx, out string soapRx)
        {
            soapTx = "";
            soapRx = "";
            string url, timeOut;
            bool validaCertificadoWS;
            cStat = PegarEndereco((cdMunicipio ?? "").Trim(), tpAmbiente, operacao, out url, out timeOut, out validaCertificadoWS, out msg);
            if (cStat != 0) return null;

            X509Certificate2 cert = PegarCertificado(certificado, out cStat, out msg);
            if (cert == null) return null;

            XmlDocument pedido = new XmlDocument();
            try
            {
                pedido.LoadXml(dados);
            }
            catch (Exception ex)
            {
                cStat = 5301;
                msg = "XML do pedido inválido: " + ex.Message;
                return null;
            }
            if (tagAssinar != null && pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count == 0)
            {
                XmlElement alvo = pedido.GetElementsByTagName(tagAssinar, "*").Cast<XmlElement>().FirstOrDefault();
                bool porId = alvo != null && alvo.GetAttribute("Id") != "";
                dados = Assinar(dados, porId ? tagAssinar : "", porId ? "Id" : "", certificado, out cStat, out msg);
                if (cStat != 5300) return null;
            }

            versao = (versao ?? "").Trim();
            string cabecalho = "<cabecalho xmlns=\"" + NS_ABRASF + "\" versao=\"" + versao + "\"><versaoDados>" + versao + "</versaoDados></cabecalho>";
            soapTx = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                   + "<" + operacao + "Request xmlns=\"" + NS_SERVICO + "\"><nfseCabecMsg>" + SecurityElement.Escape(cabecalho) + "</nfseCabecMsg>"
                   + "<nfseDadosMsg>" + SecurityElement.Escape(dados) + "</nfseDadosMsg></" + operacao + "Request></soap:Body></soap:Envelope>";

            try
            {
                HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(url);
                requisicao.Method = "POST";
                requisicao.ContentType = "text/xml; charset=utf-8";
                requisicao.Headers.Add("SOAPAction", "\"" + NS_SERVICO + "/" + operacao + "\"");
                requisicao.Timeout = int.Parse(timeOut);
                requisicao.ClientCertificates.Add(cert);
                if (!validaCertificadoWS) requisicao.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                if (!string.IsNullOrWhiteSpace(proxy))
                {
                    WebProxy webProxy = new WebProxy(proxy.Trim());
                    if (!string.IsNullOrWhiteSpace(usuario)) webProxy.Credentials = new NetworkCredential(usuario, senha);
                    requisicao.Proxy = webProxy;
                }
                byte[] corpo = Encoding.UTF8.GetBytes(soapTx);
                using (Stream s = requisicao.GetRequestStream())
                {
                    s.Write(corpo, 0, corpo.Length);
                }
                HttpWebResponse resposta;
                try
                {
                    resposta = (HttpWebResponse)requisicao.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    resposta = (HttpWebResponse)ex.Response;
                }
                using (resposta)
                using (StreamReader leitor = new StreamReader(resposta.GetResponseStream(), Encoding.UTF8))
                {
                    soapRx = leitor.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                cStat = 5002;
                msg = "Falha na comunicação com " + url + ": " + ex.Message;
                return null;
            }

            try
            {
                XmlDocument envelope = new XmlDocument();
                envelope.LoadXml(soapRx);
                XmlNode saida = envelope.GetElementsByTagName("outputXML", "*").Item(0);
                if (saida == null)
                {
                    cStat = 5002;
                    msg = "O serviço " + operacao + " não respondeu: " + envelope.DocumentElement.InnerText;
                    return null;
                }
                XmlDocument abrasf = new XmlDocument();
                abrasf.LoadXml(saida.InnerText);
                cStat = 5000;
                return abrasf;
            }
            catch (Exception ex)
            {
                cStat = 5003;
                msg = "Resposta do serviço " + operacao + " ilegível: " + ex.Message;
                return null;
            }
        }

        /// <summary>O endereço do serviço do município em wsNFSE.xml (0 quando achado).</summary>
        static int PegarEndereco(string cdMunicipio, int tpAmbiente, string servico, out string url, out string timeOut,
                                 out bool validaCertificadoWS, out string msg)
        {
            url = "";
            timeOut = "180000";
            validaCertificadoWS = true;
            string arquivo = Path.Combine(PastaBase, "NFSE_Util", "NFSE_URL", "wsNFSE.xml");
            if (!File.Exists(arquivo))
            {
                msg = "Arquivo de endereços não encontrado: " + arquivo;
                return 5204;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(arquivo));
            XmlElement mun = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.FirstChild != null && e.FirstChild.InnerText.Trim() == cdMunicipio);
            XmlElement ambiente = mun == null ? null : mun[tpAmbiente == 1 ? "producao" : "homologacao"];
            if (ambiente == null || ambiente[servico] == null || ambiente[servico].InnerText.Trim() == "")
            {
                msg = "Serviço " + servico + " do município '" + cdMunicipio + "' não encontrado em wsNFSE.xml para o ambiente " + tpAmbiente + ".";
                return 5203;
            }
            url = ambiente[servico].InnerText.Trim();
            if (mun["timeOut"] != null) timeOut = mun["timeOut"].InnerText.Trim();
            if (mun["validaCertificadoWS"] != null) validaCertificadoWS = mun["validaCertificadoWS"].InnerText.Trim().ToUpper() == "TRUE";
            msg = "";
            return 0;
        }

        /// <summary>O XML da resposta; com mensagens de erro do serviço cStat passa a 5001.</summary>
        static string Concluir(XmlDocument resposta, ref int cStat, ref string msg, string mensagensErro)
        {
            if (resposta == null) return "";
            if (mensagensErro != "")
            {
                cStat = 5001;
                msg = "O serviço recusou o pedido: " + mensagensErro;
            }
            else
            {
                msg = "Pedido processado pelo serviço.";
            }
            return resposta.OuterXml;
        }

        static string Texto(XmlDocument doc, string nome)
        {
            XmlNode achado = doc == null ? null : doc.GetElementsByTagName(nome, "*").Item(0);
            return achado == null ? "" : achado.InnerText;
        }

        /// <summary>"Codigo|Mensagem|Correcao" de cada MensagemRetorno das listas com esses nomes, unidos por "|".</summary>
        static string Mensagens(XmlDocument resposta, params string[] listas)
        {
            if (resposta == null) return "";
            return string.Join("|", listas.SelectMany(lista => resposta.GetElementsByTagName(lista, "*").Cast<XmlElement>())
                .SelectMany(l => l.GetElementsByTagName("MensagemRetorno", "*").Cast<XmlElement>())
                .Select(m => Filho(m, "Codigo") + "|" + Filho(m, "Mensagem") + "|" + Filho(m, "Correcao")));
        }

        static string Filho(XmlElement e, string nome)
        {
            XmlNode achado = e.GetElementsByTagName(nome, "*").Item(0);
            return achado == null ? "" : achado.InnerText;
        }

        static string ListaNFSe(XmlDocument resposta)
        {
            if (resposta == null) return "";
            return string.Join("|", resposta.GetElementsByTagName("CompNfse", "*").Cast<XmlElement>().Select(c => c.InnerXml));
        }
        #endregion
    }
}
