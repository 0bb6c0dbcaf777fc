/*
 * Builds, signs, schema-validates and sends an NFS-e cancellation request, then reads the web
 * service reply into a cancellation timestamp and a pipe-separated message list. CancelarNFSe203
 * first trims the inputs and checks the licence. When no certificate is given it takes a subject
 * from the store, and it runs ValidaCancelarNFSe203 before any XML is built. Codes 3525904 and
 * 3518800 get a prefixed 2.04 body from GerarXmlCancel, signed on InfPedidoCancelamento alone,
 * while every other code is wrapped in CancelarNfseEnvio and signed through NFSe_Util.Util. The
 * schema is chosen from versaoXML, and TrataRetornoCancelarNFSe203 runs only after the service
 * call.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    /// <summary>
    /// Holds no state, so one instance can run any number of cancellations, and every result comes
    /// back through the out parameters of CancelarNFSe203.
    /// </summary>
    [ComVisible(false)]
    public class CancelaNFSe203
    {
        /// <summary>
        /// Returns false when a check, signature or schema validation stops the request before
        /// sending, with cStat and msgResultado giving the reason. Returns true once the service
        /// has been called, and cStat then tells the outcome: 53000 when a DataHora came back, -10
        /// when none did, -11 when the reply could not be parsed. Each string input is trimmed
        /// before any check, so none may be null.
        /// </summary>
        internal bool CancelarNFSe203(string cdMunicipio, string certificado, Int32 tpAmbiente, out String msgDados, out Int32 cStat, out String msgResultado,
                                String CNPJCPFPrestador, String IMPrestador, String nrNFSe, String cdCancelamento, String versaoXML, out String xmlRetWs, out String dhCancelamento,
                                out String listaMensagemRetorno, string proxy, string usuario, string senha, string cdLicenca)
        {
            // Every out parameter starts empty or zero, so each early return leaves defined
            // values.
            dhCancelamento = "";
            cStat = 0;
            msgDados = "";
            msgResultado = "";
            listaMensagemRetorno = "";
            xmlRetWs = "";

            // Tratamento dos dados
            certificado = certificado.Trim();
            // The length test in ValidaCancelarNFSe203 and the later Cnpj/Cpf choice both run on
            // the value this call returns, not on the raw input.
            CNPJCPFPrestador = Ferramentas.TrataDados.RetornaApenasNumeros(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            nrNFSe = nrNFSe.Trim();
            cdCancelamento = cdCancelamento.Trim();
            proxy = proxy.Trim();
            usuario = usuario.Trim();
            senha = senha.Trim();
            cdLicenca = cdLicenca.Trim();
            cdMunicipio = cdMunicipio.Trim();

            // The licence is checked before the certificate and the data, so a licence failure is
            // reported ahead of any other error, prefixed with the function name.
            if (!ValidaLicenca.ValidarLicenca(cdLicenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeCancelarNFSe_V2: " + msgResultado;
                return false;
            }

            // Verificar certificado
            if (String.IsNullOrEmpty(certificado))
            {
                // A cStat of -1 from the store lookup ends the request; otherwise the
                // certificate's Subject becomes the identifier passed to the signers and to the
                // service.
                X509Certificate2 X509Cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                    return false;
                certificado = X509Cert.Subject;
            }

            // Validar dados
            if (ValidaCancelarNFSe203("NFSeCancelarNFSe_V2:", tpAmbiente, cdMunicipio, cdCancelamento, CNPJCPFPrestador, ref cStat, ref msgResultado))
                return false;

            //Inicio do Assinar envio xml cancelar nfse
            String xmlCancelamento = "";
            if (cdMunicipio == "3550407")
            {//São Paulo
                // Id carries the note number, Cnpj holds the 11- or 14-digit value as it stands,
                // and InscricaoMunicipal is left out when IMPrestador is empty.
                xmlCancelamento = "<Pedido><InfPedidoCancelamento Id = \"" + nrNFSe.Trim() + "\">" +
                                  "<IdentificacaoNfse><Numero>" + nrNFSe + "</Numero><Cnpj>" + CNPJCPFPrestador + "</Cnpj>" +
                                      (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>" ) +
                                      "<CodigoMunicipio>" + cdMunicipio + "</CodigoMunicipio></IdentificacaoNfse>" +
                                  "<CodigoCancelamento>" + cdCancelamento + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>";
                msgDados = "<CancelarNfseEnvio>" + xmlCancelamento + "</CancelarNfseEnvio>";
            }
            if (cdMunicipio == "3525904" || cdMunicipio == "3518800")
            {
                // Paulinia
                // Indaiatuba
                //Pedido Cancelamento
                xmlCancelamento = GerarXmlCancel(cdMunicipio, nrNFSe, CNPJCPFPrestador, IMPrestador, cdCancelamento);

                // The root and Pedido use prefix p, the fragment from GerarXmlCancel uses p1, and
                // ds is declared for the signature; the p1 namespace must match the one searched
                // just below and the schema chosen later.
                msgDados = "<p:CancelarNfseEnvio xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:p=\"http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/cancelar-nfse-envio-v2_04.xsd \">" +
                           "<p:Pedido>" + xmlCancelamento + "</p:Pedido></p:CancelarNfseEnvio>";

                // Para o caso de Paulinia, a assinatura é diferente do padrão dos outros municípios.
                XDocument xDoc = XDocument.Load(new StringReader(msgDados));
                XNamespace nsTipos = "http://www.giss.com.br/tipos-v2_04.xsd";
                // Reads the Id that GerarXmlCancel set from nrNFSe. The lookup is qualified by the
                // p1 namespace, so an element in any other namespace yields null here.
                string sId = xDoc.Descendants(nsTipos + "InfPedidoCancelamento").FirstOrDefault()?.Attribute("Id")?.Value;
                // With no Id found, the body goes on unsigned to the schema check.
                if (!string.IsNullOrEmpty(sId))
                {
                    AssinaXML Assinar = new AssinaXML();
                    // The signature references only the InfPedidoCancelamento element with this
                    // Id. Any nonzero cStat from the signer clears msgDados and stops the request.
                    msgDados = Assinar.AssinarURINoEspecifico(msgDados, sId, certificado, "InfPedidoCancelamento", out cStat, out msgResultado);
                    if (cStat != 0)
                    {
                        msgDados = "";
                        return false;
                    }
                }
            }
            else
            {
                // The Cnpj or Cpf element is chosen by length. 14 digits give Cnpj and anything
                // else gives Cpf, which relies on ValidaCancelarNFSe203 having allowed only 11 or
                // 14. The São Paulo layout built above is kept and signed the same way.
                if (cdMunicipio != "3550407")
                {
                    xmlCancelamento = "<Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + nrNFSe + "</Numero>" +
                                      "<CpfCnpj>" + (CNPJCPFPrestador.Length == 14 ? "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>" : "<Cpf>" + CNPJCPFPrestador + "</Cpf>") + "</CpfCnpj>" +
                                      (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>") +
                                      "<CodigoMunicipio>" + cdMunicipio + "</CodigoMunicipio>" +
                                      "</IdentificacaoNfse><CodigoCancelamento>" + cdCancelamento + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>";
                    msgDados = "<CancelarNfseEnvio>" + xmlCancelamento + "</CancelarNfseEnvio>";
                }

                // Fim da montagem do XML de envio
                NFSe_Util.Util util = new NFSe_Util.Util();

                // Success here is cStat 5300, not the 0 used by the signer in the other branch;
                // any other value returns false with the signer's message.
                msgDados = util.Assinar(msgDados, "", "", certificado, out cStat, out msgResultado);
                if (cStat != 5300)
                    return false;
            }
            //Fim do Assinar  envio xml cancelar nfse

            //Determina caminho das validações do XML de envio
            String pathValidacao = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory).ToString();
            // arqXSD and ns together select the schema, and ns keeps the ABRASF namespace except
            // in the 2.04 case for codes 3525904 and 3518800.
            String arqXSD = "";
            String ns = "http://www.abrasf.org.br/nfse.xsd";
            // Example: "2.04" with code 3518800 takes cancelar-nfse-envio-v2_04.xsd with its own
            // namespace, while "2.04" with 3550407 falls through to v2.04_Padrao.xsd. Any value
            // other than "2.03" or "2.04" returns false with cStat -12, after signing but before
            // sending.
            switch (versaoXML)
            {
                case "2.03":
                    arqXSD = pathValidacao + "\\NFSe_Util\\NFSe_Schemas\\2.03\\nfse_v2-03-2016.xsd";
                    break;
                case "2.04":
                    if (cdMunicipio == "3525904" || cdMunicipio == "3518800")
                    {
                        // Paulinia
                        // Indaiatuba
                        // 2.04 e tipos-v2_04
                        arqXSD = pathValidacao + "\\NFSe_Util\\NFSe_Schemas\\2.04\\GissOnline\\cancelar-nfse-envio-v2_04.xsd";
                        ns = "http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd";
                        break;
                    }
                    arqXSD = pathValidacao + "\\NFSe_Util\\NFSe_Schemas\\2.04\\v2.04_Padrao.xsd";
                    break;
                default:
                    cStat = -12;
                    msgResultado = "Erro, versão informada não suportada.";
                    return false;
            }

            // Validation runs on the signed msgDados, so the signature element has to fit the
            // schema as well; a failure returns false and nothing is sent.
            if (!ManipulaXML.ValidaXMLSchema(arqXSD, ns, msgDados, out msgResultado, out cStat))
                return false;

            Servicos servico = new Servicos();
            // The cStat and msgResultado set by the service are always overwritten below, based
            // only on whether a cancellation timestamp came back or the reply could be read.
            xmlRetWs = servico.NFSeCancelaNFSe(cdMunicipio, msgDados, out msgResultado, out cStat, certificado, versaoXML, tpAmbiente, proxy, usuario, senha, cdLicenca);
            try
            {
                // xmlRetWs is passed by ref, so afterwards it holds the reply without its SOAP
                // envelope whenever an inner body was found.
                TrataRetornoCancelarNFSe203(ref xmlRetWs, out listaMensagemRetorno, out dhCancelamento);
            }
            catch (XmlException)
            {
                // A reply that is not XML can't be read.
                cStat = -11;
                msgResultado = "Erro ao tratar retorno do webservice.";
                // Returns true even here because the service was reached, so callers must read
                // cStat to see the outcome.
                return true;
            }
            // Success rests only on a DataHora inside Confirmacao; messages in
            // listaMensagemRetorno don't change cStat.
            if (dhCancelamento != "")
            {
                cStat = 53000;
                msgResultado = "Cancelamento executado com sucesso.";
            }
            else
            {
                cStat = -10;
                msgResultado = "Erro ao tentar cancelar NFS-e. Verifique se a NFS-e já não está cancelada.";
            }

            return true;
        }

        /// <summary>
        /// Returns true when the input is rejected, after setting cStat -5 and a message that
        /// starts with NOME_FUNCAO. Checks run in order and the first failure wins: code 3 or 5,
        /// any code other than 1, 2 or 4, an environment other than HomologacaoAssistida or
        /// Producao, an empty municipality code, then a CNPJ/CPF whose length is neither 11 nor 14.
        /// </summary>
        private bool ValidaCancelarNFSe203(string NOME_FUNCAO, int tpAmbiente, string cdMunicipio, String cdCancelamento, string CNPJCPFPrestador, ref int cStat, ref string msgResultado)
        {
            // Codes 3 and 5 get their own message before the general test, which would also reject
            // them.
            if (cdCancelamento == "3" || cdCancelamento == "5")
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "os códigos de cancelamento 3 e 5 são de uso restrito da Administração Tributária Municipal.";
                return true;
            }

            if (cdCancelamento != "1" && cdCancelamento != "2" && cdCancelamento != "4")
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de cancelamento \"" + cdCancelamento + "\" não é válido!";
                return true;
            }

            if (tpAmbiente != (Int32)EmissorNFSe.tpAmb.HomologacaoAssistida && tpAmbiente != (Int32)EmissorNFSe.tpAmb.Producao)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }

            if (String.IsNullOrEmpty(cdMunicipio))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código do município não foi informado.";
                return true;
            }

            // Example: a 14-digit value passes and later becomes Cnpj, an 11-digit value passes
            // and becomes Cpf, and 13 digits stop here.
            if (CNPJCPFPrestador.Length != 14 && CNPJCPFPrestador.Length != 11)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unwraps and reads a cancellation reply. XMLret is replaced by the unwrapped body only
        /// when one is found, and dhCancelamento and listaMsgRetorno stay empty unless the body
        /// holds them. LoadXml throws XmlException on a body that is not well formed, and the
        /// caller catches it.
        /// </summary>
        private void TrataRetornoCancelarNFSe203(ref string XMLret, out string listaMsgRetorno, out string dhCancelamento)
        {
            listaMsgRetorno = "";
            dhCancelamento = "";
            String xmlTraduzido = XMLret;
            if (XMLret.IndexOf("Envelope") > -1)
            {
                // The body is looked for under CancelarNfseResult first, and under
                // CancelarNfseResponse only when that gives an empty string.
                xmlTraduzido = ManipulaXML.RemoveEnvelope(XMLret, "CancelarNfseResult");
                if (xmlTraduzido == String.Empty)
                    xmlTraduzido = ManipulaXML.RemoveEnvelope(XMLret, "CancelarNfseResponse");
            }
            // An empty reply, or an envelope with no body, leaves the reply as it came and
            // nothing to read.
            if (xmlTraduzido == String.Empty)
                return;
            XMLret = xmlTraduzido;

            // Stripping the ns2, ns3 and ns4 prefixes lets the plain tag names below match
            // whichever of them the server used. Only the local copy changes, not XMLret.
            xmlTraduzido = xmlTraduzido.Replace("</ns2:", "</").Replace("<ns2:", "<");
            xmlTraduzido = xmlTraduzido.Replace("</ns3:", "</").Replace("<ns3:", "<");
            xmlTraduzido = xmlTraduzido.Replace("</ns4:", "</").Replace("<ns4:", "<");
            StringBuilder sMensagens = new StringBuilder();
            // Saco o que for de interesse
            dhCancelamento = ManipulaXML.BuscaConteudoTag(xmlTraduzido, "DataHora", "Confirmacao");
            
            // Monta a lista de retorno de Msg. - o formato consiste em separar os delimitadores por |
            // CODIGOMENSAGEM|DESCRICAO|CORRECAO - utilizado somente tag de Codigo, Mensagem e Correcao
            XmlDocument xmlLoad = new XmlDocument();
            xmlLoad.LoadXml(xmlTraduzido);
            // GetElementsByTagName matches the qualified name, which is why the prefixes had to go
            // first.
            XmlNodeList tOperation = xmlLoad.GetElementsByTagName("MensagemRetorno");
            sMensagens.Clear();
            foreach (XmlElement tMensagem in tOperation)
            {
                sMensagens.Append(ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Codigo", "MensagemRetorno")
                    + "|"
                    + ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Mensagem", "MensagemRetorno")
                    + "|"
                    + ManipulaXML.BuscaConteudoTag(tMensagem.OuterXml, "Correcao", "MensagemRetorno"));
                // Each message adds Codigo|Mensagem|Correcao, plus a pipe whenever there is more
                // than one message. Two messages give c1|m1|k1|c2|m2|k2|, and one gives c1|m1|k1.
                if (tOperation.Count > 1)
                    sMensagens.Append("|");
            }
            // With no MensagemRetorno the list stays empty rather than taking the builder's empty
            // text.
            if (tOperation.Count > 0)
                listaMsgRetorno = sMensagens.ToString();
        }

        /// <summary>
        /// Builds the p1-prefixed InfPedidoCancelamento with its Id set to nrNFSe. Cnpj is used for
        /// exactly 14 characters and Cpf otherwise, and InscricaoMunicipal only when IMPrestador is
        /// not null or empty. The p1 prefix is declared only by the wrapper the caller adds, so
        /// this fragment can't be parsed alone.
        /// </summary>
        private String GerarXmlCancel(string cdMunicipio, String nrNFSe, String CNPJPrestador, String IMPrestador, String cdCancelamento)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append("<p1:InfPedidoCancelamento Id=\"" + nrNFSe + "\"> ");
            xml.Append("<p1:IdentificacaoNfse>");
            xml.Append("<p1:Numero>" + nrNFSe.Trim() + "</p1:Numero>");
            xml.Append("<p1:CpfCnpj>");
            if (CNPJPrestador.Length == 14)
            {
                xml.Append("<p1:Cnpj>" + CNPJPrestador.Trim() + "</p1:Cnpj>");
            }
            else
            {
                xml.Append("<p1:Cpf>" + CNPJPrestador.Trim() + "</p1:Cpf>");
            }
            xml.Append("</p1:CpfCnpj>");
            if (!string.IsNullOrEmpty(IMPrestador))
            {
                xml.Append("<p1:InscricaoMunicipal>" + IMPrestador.Trim() + "</p1:InscricaoMunicipal>");
            }
            xml.Append("<p1:CodigoMunicipio>" + cdMunicipio.Trim() + "</p1:CodigoMunicipio>");
            xml.Append("</p1:IdentificacaoNfse>");
            xml.Append("<p1:CodigoCancelamento>" + cdCancelamento.Trim() + "</p1:CodigoCancelamento>");
            xml.Append("</p1:InfPedidoCancelamento>");
            return xml.ToString();
        }
    }
}
