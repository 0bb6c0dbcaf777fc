/*
 * Builds a period query for NFS-e received by a taxpayer, signs it, sends it to the LoteNFe web
 * service, and splits the reply into notes, alerts and errors. Dates are rewritten as yyyy-MM-dd,
 * a certificate is taken from the store, and the licence is checked before the parameters are
 * validated. GerarXmlPedidoConsulta builds the request, nfse.Assinar signs it with the
 * certificate's subject, and TrataRetorno parses the response. The boolean from TrataRetorno
 * becomes the method's result. Each earlier step that fails returns false with a message in
 * retMsgResultado.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using NFSeGarlerex.br.gov.sp.prefeitura.nfe;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos
{
    internal class ConsultaNFSeRecebidasSaoPaulo
    {
        /// <summary>
        /// Helper used here only to sign the request XML.
        /// </summary>
        NFSe_Util.Util nfse = new NFSe_Util.Util();
        internal bool ConsultarNFSeRecebidasSP(string versaoXml, string cnpjCpfRemetente,
                                                    string cnpjCpfTomadorEmissor,
                                                    string inscrMunicTomadorPrestador,
                                                    string dtInicio, string dtFim, int pagina,
                                                    string licenca,
                                                    out int cStat, out string retNFes,
                                                    out string retAlertas, out string retErros,
                                                    out string retMsgResultado)
        {
            // Passed by ref to the certificate lookup, which may write to it, and not read again
            // afterwards.
            string retAssinarCert = "";
            retNFes = "";
            retAlertas = "";
            retErros = "";
            cStat = 0;
            retMsgResultado = "";
            versaoXml = versaoXml.Trim();
            // Both document numbers go through RetornaApenasNumeros. Their length later decides
            // between the CPF and CNPJ tags.
            cnpjCpfRemetente = TrataDados.RetornaApenasNumeros(cnpjCpfRemetente);
            cnpjCpfTomadorEmissor = TrataDados.RetornaApenasNumeros(cnpjCpfTomadorEmissor);
            inscrMunicTomadorPrestador = inscrMunicTomadorPrestador.Trim();
            dtInicio = dtInicio.Trim();
            // Convert.ToDateTime uses the current culture and throws on unparsable text. The date
            // is rewritten as yyyy-MM-dd, dropping any time part; an empty date stays empty for
            // the parameter check.
            DateTime dtTemp;
            if (!String.IsNullOrEmpty(dtInicio))
            {
                dtTemp = Convert.ToDateTime(dtInicio);
                dtInicio = string.Format("{0:yyyy-MM-dd}", dtTemp);
            }
            dtFim = dtFim.Trim();
            if (!String.IsNullOrEmpty(dtFim))
            {
                dtTemp = Convert.ToDateTime(dtFim);
                dtFim = string.Format("{0:yyyy-MM-dd}", dtTemp);
            }
            licenca = licenca.Trim();

            // The certificate comes from the store lookup, not from a parameter. A null result
            // stops with that lookup's message and cStat.
            X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out retMsgResultado, out cStat, ref retAssinarCert);

            if (cert == null)
            {
                retMsgResultado = "ConsultarNFSeRecebidasSP: " + retMsgResultado;
                return false;
            }

            //Validação da Duplicação da Licença
            if (!ValidaLicenca.ValidarLicenca(licenca, 1, ValidaLicenca.Produto.NFSeLibrary, out retMsgResultado, out cStat, true, cnpjCpfTomadorEmissor))
            {
                // The licence check ran with environment 1, the flag true and the tomador's
                // document number. Its failure keeps the check's cStat and adds the function
                // prefix to the message.
                retMsgResultado = "ConsultarNFSeRecebidasSP:  " + retMsgResultado;
                return false;
            }

            // A page number of 0 or below is sent as page 1, and larger values pass through
            // unchanged.
            if (pagina < 1)
            {
                pagina = 1;
            }

            //Validar os parametros
            if (ValidarConsultarNFSeRecebidasSP(ref retMsgResultado, versaoXml, cnpjCpfRemetente,
                                                             cnpjCpfTomadorEmissor,
                                                             dtInicio, dtFim,
                                                       "ConsultarNFSeRecebidasSP: "))
            {
                // Validation returns true when a required value is empty. The inscription is not
                // required, because an empty one only drops the Inscricao element from the
                // request.
                return false;
            }

            //Cria o Xml de pedido da consulta
            XDocument pedidoConsultaNFe = GerarXmlPedidoConsulta(versaoXml, cnpjCpfRemetente,
                                            cnpjCpfTomadorEmissor, inscrMunicTomadorPrestador,
                                            dtInicio, dtFim, pagina);

            //Assinar o Xml do pedido
            String xmlPedidosAssinado = nfse.Assinar(pedidoConsultaNFe.ToString(), "", "", cert.Subject, out cStat, out retMsgResultado);
            // Only status 5300 from Assinar continues. Any other status returns false with
            // Assinar's cStat and message.
            if (cStat != 5300)
            {
                return false;
            }

            //Cria a classe de Serviço Web
            LoteNFe lotenfe = new LoteNFe();

            //Adiciona o Certificado na requisição HTTP
            lotenfe.ClientCertificates.Add(cert);

            // This sets TLS 1.2 on ServicePointManager, which is process-wide, so it also applies
            // to other HTTP connections the process opens after this point.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // The signed request is sent with the store certificate attached as the client
            // certificate, and the raw reply string goes straight to TrataRetorno.
            string xmlRetorno = lotenfe.ConsultaNFeRecebidas(1, xmlPedidosAssinado);
            bool retTrataRetorno = TrataRetorno(xmlRetorno, out retNFes, out retAlertas, out retErros);

            // cStat is set to -1 in both outcomes, so the return value and retMsgResultado carry
            // the result.
            if (retTrataRetorno)
            {
                cStat = -1;
                retMsgResultado = "Consulta realizada com sucesso.";
                return retTrataRetorno;
            }

            cStat = -1;
            retMsgResultado = "Falha ao realizar a consulta.";
            return retTrataRetorno;
        }
        /// <summary>
        /// Builds the PedidoConsultaNFePeriodo document. Each document number becomes a CPF tag
        /// when it has exactly 11 digits and a CNPJ tag otherwise, so 11 digits give CPF and 14
        /// give CNPJ. The two branches differ only in the Inscricao element, which sits between
        /// CPFCNPJ and dtInicio when inscrMunicTomadorPrestador is not empty.
        /// </summary>
        private XDocument GerarXmlPedidoConsulta(string versaoXml, string cnpjCpfRemetente,
                                                 string cnpjCpfTomadorEmissor,
                                                 string inscrMunicTomadorPrestador,
                                                 string dtInicio, string dtFim, int pagina)
        {
            XNamespace pedidoNameSpace = "http://www.prefeitura.sp.gov.br/nfe";
            XNamespace instance = "http://www.w3.org/2001/XMLSchema-instance";

            XDocument pedidoConsulta = null;
            if (String.IsNullOrEmpty(inscrMunicTomadorPrestador))
            {
                pedidoConsulta = new XDocument(
                        new XElement(pedidoNameSpace + "PedidoConsultaNFePeriodo",
                        new XAttribute(XNamespace.Xmlns + "xsi", "http://www.prefeitura.sp.gov.br/nfe"),
                        new XAttribute(XNamespace.Xmlns + "xsd", instance),
                        new XAttribute("xmlns", "http://www.prefeitura.sp.gov.br/nfe"),
                        new XElement("Cabecalho",
                                    new XAttribute("Versao", versaoXml),
                                    new XElement("CPFCNPJRemetente", new XElement(cnpjCpfRemetente.Length == 11 ? "CPF" : "CNPJ", cnpjCpfRemetente)),
                                    new XElement("CPFCNPJ", new XElement(cnpjCpfTomadorEmissor.Length == 11 ? "CPF" : "CNPJ", cnpjCpfTomadorEmissor)),
                                    new XElement("dtInicio", dtInicio),
                                    new XElement("dtFim", dtFim),
                                    new XElement("NumeroPagina", pagina)))
                       );
            }
            else
            {
                pedidoConsulta = new XDocument(
                        new XElement(pedidoNameSpace + "PedidoConsultaNFePeriodo",
                        new XAttribute(XNamespace.Xmlns + "xsi", "http://www.prefeitura.sp.gov.br/nfe"),
                        new XAttribute(XNamespace.Xmlns + "xsd", instance),
                        new XAttribute("xmlns", "http://www.prefeitura.sp.gov.br/nfe"),
                        new XElement("Cabecalho",
                                            new XAttribute("Versao", versaoXml),
                                            new XElement("CPFCNPJRemetente", new XElement(cnpjCpfRemetente.Length == 11 ? "CPF" : "CNPJ", cnpjCpfRemetente)),
                                            new XElement("CPFCNPJ", new XElement(cnpjCpfTomadorEmissor.Length == 11 ? "CPF" : "CNPJ", cnpjCpfTomadorEmissor)),
                                            new XElement("Inscricao", inscrMunicTomadorPrestador),
                                            new XElement("dtInicio", dtInicio),
                                            new XElement("dtFim", dtFim),
                                            new XElement("NumeroPagina", pagina)))
                       );
            }

            return pedidoConsulta;
        }
        /// <summary>
        /// Walks the children of the reply's root element. The text of Cabecalho is parsed as the
        /// result, and the outer XML of every NFe, Erro and Alerta element is appended to its own
        /// string. Without a Cabecalho the result stays false. LoadXml throws on a reply that is
        /// not XML, and Boolean.Parse throws when the text is not true or false.
        /// </summary>
        private bool TrataRetorno(string xmlret, out string retNFes, out string retAlertas, out string retErros)
        {
            retNFes = "";
            retAlertas = "";
            retErros = "";
            bool result = false;
            XmlDocument loadedDocument = new XmlDocument();

            loadedDocument.LoadXml(xmlret);
            foreach (XmlElement xmlRetItem in loadedDocument.DocumentElement.ChildNodes)
            {
                if (xmlRetItem.Name == "Cabecalho")
                {
                    result = Boolean.Parse(xmlRetItem.InnerText);
                }
                else if (xmlRetItem.Name == "NFe")
                {
                    // Several notes are joined back to back with no wrapper, so retNFes is a run
                    // of NFe fragments, not one XML document.
                    retNFes += xmlRetItem.OuterXml;
                }
                else if (xmlRetItem.Name == "Erro")
                {
                    retErros += xmlRetItem.OuterXml;
                }
                else if (xmlRetItem.Name == "Alerta")
                {
                    retAlertas += xmlRetItem.OuterXml;
                }
            }

            return result;
        }
        /// <summary>
        /// Returns true at the first empty value, checked in the order version, sender, tomador,
        /// start date, end date, and names that parameter in msgResultado. The two dates are not
        /// compared with each other.
        /// </summary>
        private bool ValidarConsultarNFSeRecebidasSP(ref string msgResultado, string versaoXml, string cnpjCpfRemetente,
                                                        string cnpjCpfTomadorEmissor,
                                                        string dtInicio, string dtFim, string NOME_FUNCAO)
        {
            if (String.IsNullOrEmpty(versaoXml))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'sVersao' é obrigatório.";
                return true;
            }
            if (String.IsNullOrEmpty(cnpjCpfRemetente))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'sCnpjCpfRemetente' é obrigatório.";
                return true;
            }
            if (String.IsNullOrEmpty(cnpjCpfTomadorEmissor))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'sCnpjCpfTomadorEmissor' é obrigatório.";
                return true;
            }
            if (String.IsNullOrEmpty(dtInicio))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'sDtInicio' é obrigatório.";
                return true;
            }
            if (String.IsNullOrEmpty(dtFim))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'dDtFim' é obrigatório.";
                return true;
            }

            return false;
        }
    }
}
