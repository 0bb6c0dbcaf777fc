/*
 * Queries the web service about a submitted RPS batch by protocol number, and turns the reply into
 * a status code, a message list and, on success, the NFS-e number and verification code.
 * ConsultarLoteRPS203 trims inputs, takes a store certificate when none is given, and checks the
 * licence before ValidaConsultarLoteRPS203. It then builds one of three request bodies by
 * municipality code. After Servicos.ConsultarRPS answers, TrataRetornoConsultarLoteRPS203 unwraps
 * the reply and extracts the batch situation and messages, and that situation decides cStat. The
 * Util instance in the NFSe field signs only the default layout.
 */
using NFSeGarlerex.Ferramentas;
using NFSe_Util;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    /// <summary>
    /// Holds only the Util signer, created with each instance; nothing else carries over between
    /// calls.
    /// </summary>
    class ConsultaLoteRPS203
    {
        Util NFSe = new Util();

        /// <summary>
        /// Returns false when a check, signature, schema validation or an empty service reply stops
        /// the query, and true once a reply was read. cStat then holds -1001, -1002, -1003 or 5000
        /// by situation, or keeps what the service set when the situation is unknown. For situation
        /// 4, xmlResposta is replaced by the unwrapped reply body.
        /// </summary>
        internal bool ConsultarLoteRPS203(string cdMunicipio, string certificado, Int32 tpAmbiente, out String xmlEnviadoWs, out Int32 cStat, out String msgResultado,
                                         String CNPJCPFPrestador, String IMPrestador, String protocolo, out String listaMensagemRetorno, out String situacaoRPS,
                                         out String nrNFSe, out String CodVerificacao, String versaoXML, out String xmlResposta, string proxy, string usuario, string senha, string licenca)
        {
            String listaNFSe = "";

            xmlEnviadoWs = "";
            msgResultado = "";
            CodVerificacao = "";
            listaMensagemRetorno = "";
            nrNFSe = "";
            cStat = 0;
            situacaoRPS = "";
            xmlResposta = "";

            // Tratamento dos dados
            certificado = certificado.Trim();
            // This flow uses TratarCNPJCPF, and here the certificate lookup runs before the
            // licence check.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            protocolo = protocolo.Trim();
            licenca = licenca.Trim();

            //Verificar certificado
            if (String.IsNullOrEmpty(certificado))
            {
                // A cStat of -1 from the store lookup ends the query; otherwise the certificate's
                // Subject is used as the identifier from here on.
                System.Security.Cryptography.X509Certificates.X509Certificate2 X509Cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                    return false;
                certificado = X509Cert.Subject;
            }

            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeConsultaLoteRPS_V2: " + msgResultado;
                return false;
            }
            // Validar dados
            if (ValidaConsultarLoteRPS203("NFSeConsultaLoteRPS_V2:", tpAmbiente, CNPJCPFPrestador, IMPrestador, protocolo, ref msgResultado, ref cStat, versaoXML))
                return false;

            //Inicio do Assinar envio xml recepcionar lote rps
            if (cdMunicipio == "3550407")
            {
                //São Paulo
                xmlEnviadoWs = "<ConsultarLoteRpsEnvio>" +
                               "<Prestador>" +
                                   (CNPJCPFPrestador == "" ? "" : "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>") + //tcNumerica
                                   (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>") + //tsNumerica
                               "</Prestador>" +
                               "<Protocolo>" + protocolo + "</Protocolo>" +
                               "</ConsultarLoteRpsEnvio>";
            }
            else if (cdMunicipio == "3525904" || cdMunicipio == "3518800")
            {
                //CONSULTA BÁSICA
                xmlEnviadoWs = "<p:ConsultarLoteRpsEnvio xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:p=\"http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/consultar-lote-rps-envio-v2_04.xsd \">" +
                               "<p:Prestador>" +
                               "<p1:CpfCnpj>" +
                               (CNPJCPFPrestador.Length == 14 ? "<p1:Cnpj>" + CNPJCPFPrestador + "</p1:Cnpj>" : "<p1:Cpf>" + CNPJCPFPrestador + "</p1:Cpf>") +
                               "</p1:CpfCnpj>" +
                               (IMPrestador == "" ? "" : "<p1:InscricaoMunicipal>" + IMPrestador + "</p1:InscricaoMunicipal>") +
                               "</p:Prestador>" +
                               "<p:Protocolo>" + protocolo + "</p:Protocolo>" +
                               "</p:ConsultarLoteRpsEnvio>";
                // Monta XML Assinado
                Assinatura Assinar = new Assinatura();
                // Signed with Assinatura, where success is cStat 0, and then checked against its
                // own schema before sending. This is the only branch that validates against a
                // schema.
                xmlEnviadoWs = Assinar.Assinar(xmlEnviadoWs, "", "", certificado, out cStat, out msgResultado);
                if (cStat != 0)
                    return false;
                // Fim da montagem do XML de envio

                String pathValidacao = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory).ToString();
                // Paulinia
                // Indaiatuba
                // 2.04 e tipos-v2_04
                if (!ManipulaXML.ValidaXMLSchema(pathValidacao + "\\NFSe_Util\\NFSe_Schemas\\2.04\\GissOnline\\consultar-lote-rps-envio-v2_04.xsd",
                                                 "http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd", xmlEnviadoWs, out msgResultado, out cStat))
                {
                    return false;
                }
            }
            else
            {
                // The default body declares the ABRASF namespace and wraps Cnpj or Cpf in CpfCnpj,
                // chosen by length as in the prefixed branch. The 3550407 body instead puts Cnpj
                // directly under Prestador.
                xmlEnviadoWs = "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Prestador>" +
                                   (CNPJCPFPrestador == "" ? "" : "<CpfCnpj>" + (CNPJCPFPrestador.Length == 14 ? "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>" : "<Cpf>" + CNPJCPFPrestador + "</Cpf>") + "</CpfCnpj>") +
                                   (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>") +
                               "</Prestador>" +
                               "<Protocolo>" + protocolo + "</Protocolo>" +
                               "</ConsultarLoteRpsEnvio>";

                // Code 3530805 is sent unsigned; every other code in this branch must get 5300
                // back from the signer.
                if (cdMunicipio != "3530805")
                {
                    xmlEnviadoWs = NFSe.Assinar(xmlEnviadoWs, "", "", certificado, out cStat, out msgResultado);
                    if (cStat != 5300)
                        return false;
                }
            }
            //Fim do Assinar  envio xml recepcionar lote rps

            Servicos servico = new Servicos();
            // An empty reply means the service failed, and cStat and msgResultado stay as the
            // service set them.
            xmlResposta = servico.ConsultarRPS(cdMunicipio, certificado, tpAmbiente, xmlEnviadoWs, versaoXML, out cStat, out msgResultado, proxy, usuario, senha, licenca);
            //Se não retornar uma string, então uma Exception aconteceu
            if (xmlResposta == "")
                return false;

            // listaNFSe receives the unwrapped body, which case 4 hands back as xmlResposta.
            TrataRetornoConsultarLoteRPS203(xmlResposta, out listaNFSe, out listaMensagemRetorno, out situacaoRPS);
            // Example: SituacaoLoteRps 3 gives cStat -1003, while 4 gives 5000 and reads
            // CodigoVerificacao and Numero from InfNfse. An empty or other value keeps the
            // service's cStat with the message "Situação desconhecida.".
            switch (situacaoRPS)
            {
                case "1":
                    cStat = -1001;
                    msgResultado = "RPS Não Recebido.";
                    break;
                case "2":
                    cStat = -1002;
                    msgResultado = "RPS Não Processado.";
                    break;
                case "3":
                    cStat = -1003;
                    msgResultado = "RPS Processado com Erro.";
                    break;
                case "4":
                    xmlResposta = listaNFSe;
                    cStat = 5000;
                    msgResultado = "RPS Processado com Sucesso.";
                    CodVerificacao = ManipulaXML.BuscaConteudoTag(listaNFSe, "CodigoVerificacao", "InfNfse");
                    nrNFSe = ManipulaXML.BuscaConteudoTag(listaNFSe, "Numero", "InfNfse");
                    break;
                default:
                    msgResultado = "Situação desconhecida.";
                    break;
            }

            return true;
        }
        /// <summary>
        /// Returns true to reject, with cStat -5 and a message starting with NOME_FUNCAO. Checks
        /// run in order: environment, both CNPJ/CPF and IM empty, CNPJ/CPF length other than 11 or
        /// 14, empty protocol, then empty version.
        /// </summary>
        private bool ValidaConsultarLoteRPS203(string NOME_FUNCAO, Int32 tpAmbiente, String CNPJCPFPrestador, String IMPrestador, String Protocolo, ref String msgResultado, ref Int32 cStat, String versaoXML)
        {
            if (tpAmbiente != (Int32)EmissorNFSe.tpAmb.HomologacaoAssistida && tpAmbiente != (Int32)EmissorNFSe.tpAmb.Producao)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida (" + tpAmbiente + ").";
                return true;
            }

            if (String.IsNullOrEmpty(CNPJCPFPrestador) && String.IsNullOrEmpty(IMPrestador))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " é obrigatório informar o CNPJ/CPF do prestado ou a inscrição municipal.";
                return true;
            }

            if (CNPJCPFPrestador.Length != 14 && CNPJCPFPrestador.Length != 11)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            if (String.IsNullOrEmpty(Protocolo))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " parâmetro 'sProtocolo' não foi informado.";
                return true;
            }

            if (String.IsNullOrEmpty(versaoXML))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sVersao' não foi informado.";
                return true;
            }

            return false;
        }
        /// <summary>
        /// Unwraps the reply and fills situacaoRPS and the message list. listaNFSe is the unwrapped
        /// body, or the raw reply when it contains no Envelope. Each message list is built from
        /// pipe-joined Codigo|Mensagem pairs, and the lists found are joined to one another with
        /// one more pipe.
        /// </summary>
        private void TrataRetornoConsultarLoteRPS203(String XMLret, out String listaNFSe, out String listaMensagemRetorno, out string situacaoRPS)
        {
            listaMensagemRetorno = "";
            situacaoRPS = String.Empty;
            String xmlTraduzido = String.Empty;
            if (XMLret.IndexOf("Envelope") > -1)
            {
                // The ns2 prefix is stripped both before and after unwrapping, so neither the
                // result-element search nor the later tag searches meet it.
                XMLret = XMLret.Replace("</ns2:", "</").Replace("<ns2:", "<");
                xmlTraduzido = ManipulaXML.RemoveEnvelope(XMLret, "ConsultarLoteRpsResult");
                if (xmlTraduzido == String.Empty)
                    xmlTraduzido = ManipulaXML.RemoveEnvelope(XMLret, "ConsultarLoteRpsResponse");
                XMLret = xmlTraduzido;
                XMLret = XMLret.Replace("</ns2:", "</").Replace("<ns2:", "<");
            }
            listaNFSe = XMLret; //Necessario uma vez que NFSe aceita multipla NFSe
            // An envelope with no body (a SOAP fault) leaves nothing to read.
            if (XMLret == String.Empty)
                return;

            StringBuilder bufMsg = new StringBuilder();
            // Saco o que for de interesse
            try
            {
                // SituacaoLoteRps is tried first, and Situacao only when that is empty, both
                // inside ConsultarLoteRpsResposta.
                situacaoRPS = ManipulaXML.BuscaConteudoTag(XMLret, "SituacaoLoteRps", "ConsultarLoteRpsResposta");
                if (String.IsNullOrEmpty(situacaoRPS))
                    situacaoRPS = ManipulaXML.BuscaConteudoTag(XMLret, "Situacao", "ConsultarLoteRpsResposta");
            }
            catch
            {
                // If either lookup throws, the whole body plus a trailing pipe becomes the message
                // list and the situation stays empty.
                listaMensagemRetorno = XMLret + "|";
                return;
            }

            //Aqui podem existir respostas (multiplas NFSe) ou retorno de que há falhas, neste caso deve ser retornado quais as Rejeições
            XmlDocument docXML = new XmlDocument();
            // The three blocks below read ListaMensagemAlertaRetorno, ListaMensagemRetorno and
            // ListaMensagemRetornoLote in that order, each with the same logic.
            docXML.LoadXml(XMLret);
            XmlNodeList tOperation;
            //Mensagens de Erro
            tOperation = null;
            tOperation = docXML.GetElementsByTagName("ListaMensagemAlertaRetorno"); //XML Errado
            bufMsg.Clear();
            foreach (XmlElement tMensagem in tOperation)
            {
                // Each list element gives one Codigo|Mensagem pair taken from inside
                // MensagemRetorno; Correcao is not read here, unlike in the cancellation reply.
                bufMsg.Append(ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Codigo", "MensagemRetorno") +
                "|" +
                ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Mensagem", "MensagemRetorno"));
                if (tOperation.Count > 1)
                    bufMsg.Append("|");
            }
            if (tOperation.Count > 0)
            {
                // Example: alerts giving a1|b1 followed by a ListaMensagemRetorno giving c2|d2 end
                // as a1|b1|c2|d2.
                if (listaMensagemRetorno.Length > 0)
                    listaMensagemRetorno += "|" + bufMsg.ToString();
                else
                    listaMensagemRetorno = bufMsg.ToString();
            }

            //Mensagens de Erro
            tOperation = null;
            tOperation = docXML.GetElementsByTagName("ListaMensagemRetorno"); //XML Errado
            bufMsg.Clear();
            foreach (XmlElement tMensagem in tOperation)
            {
                bufMsg.Append(ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Codigo", "MensagemRetorno") +
                "|" +
                ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Mensagem", "MensagemRetorno"));
                if (tOperation.Count > 1)
                    bufMsg.Append("|");
            }
            if (tOperation.Count > 0)
            {
                if (listaMensagemRetorno.Length > 0)
                    listaMensagemRetorno += "|" + bufMsg.ToString();
                else
                    listaMensagemRetorno = bufMsg.ToString();
            }

            //Tag ListaMensagemRetornoLote
            tOperation = null;
            // Batch-level messages are appended last, after any alert and return messages.
            tOperation = docXML.GetElementsByTagName("ListaMensagemRetornoLote"); //XML Errado
            bufMsg.Clear();
            foreach (XmlElement tMensagem in tOperation)
            {
                bufMsg.Append(ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Codigo", "MensagemRetorno") +
                "|" +
                ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Mensagem", "MensagemRetorno"));
                if (tOperation.Count > 1)
                    bufMsg.Append("|");
            }
            if (tOperation.Count > 0)
            {
                if (listaMensagemRetorno.Length > 0)
                    listaMensagemRetorno += "|" + bufMsg.ToString();
                else
                    listaMensagemRetorno = bufMsg.ToString();
            }
        }
    }
}
