/*
 * Queries one NFS-e by access key from a SOAP service configured only for municipality code
 * 3506003. The NFS-e XML that comes back is then written to disk. The steps run in this order:
 * normalise, check the licence, validate, choose a certificate, build and sign a ConsultarNFE
 * document, wrap it in a SOAP envelope, send it, parse the reply and save the file. cStat is -5
 * for bad input or an unsupported municipality, -6 for an empty reply and -7 for a service error.
 * cStat is 0 on success, and salvouXML separately reports whether the file was written.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using NFSeGarlerex.Ferramentas;
using NFSeGarlerex.Servicos.ABRASF2_03;

namespace NFSeGarlerex.Servicos.NFB
{
    class ConsultaNFBDPSSIL
    {
        internal bool ConsultarNFBDPSSIL(string cdMunicipio, string certificado, string chaveNFSe, int tipoAmb, string CNPJCPFAutor, string DirGravaXML, out string msgDados, out string msgResultado, out int cStat, out string retornoXMLWS, out bool salvouXML, string licencaDll, string proxy, string usuarioProxy, string senhaProxy)
        {
            msgResultado = String.Empty;
            msgDados = String.Empty;
            retornoXMLWS = String.Empty;
            cStat = -1;
            salvouXML = false;
            string nNFSe = String.Empty;
            string url = String.Empty;
            string operacao = String.Empty;

            certificado = certificado.Trim();
            proxy = proxy.Trim();
            DirGravaXML = DirGravaXML.Trim();
            CNPJCPFAutor = TrataDados.TratarCNPJCPF(CNPJCPFAutor);

            // Unlike the cancellation-request flow, the licence is checked here before the inputs
            // are validated.
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tipoAmb, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFAutor))
                return false;            

            if (ValidarConsultaNFBDPSSIL(cdMunicipio, chaveNFSe, tipoAmb, CNPJCPFAutor, DirGravaXML, out msgResultado))
            {
                cStat = -5;
                return false;
            }

            // When a certificate name is passed in, cert stays null and is handed to SendRequest
            // that way. Only the empty-name path loads a certificate object.
            X509Certificate2 cert = null;
            if (String.IsNullOrEmpty(certificado))
            {
                cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                    return false;
                certificado = cert.Subject;
            }

            // These elements have no namespace. chaveAcesso and the empty DPS element are children
            // of the root, not of consul.
            XmlDocument XmlDosDados = new XmlDocument();
            XmlElement xeRoot = XmlDosDados.CreateElement("ConsultarNFE");
            XmlDosDados.AppendChild(xeRoot);

            XmlElement xeConsul = XmlDosDados.CreateElement("consul");

            XmlElement xeconsulCNPJ = XmlDosDados.CreateElement("CNPJ");
            xeconsulCNPJ.InnerText = CNPJCPFAutor;
            xeConsul.AppendChild(xeconsulCNPJ);
            xeRoot.AppendChild(xeConsul);

            XmlElement xeconsulchaveAcesso = XmlDosDados.CreateElement("chaveAcesso");
            xeconsulchaveAcesso.InnerText = chaveNFSe;
            xeRoot.AppendChild(xeconsulchaveAcesso);

            XmlElement xeconsulDPS = XmlDosDados.CreateElement("DPS");
            xeconsulDPS.InnerText = "";
            xeRoot.AppendChild(xeconsulDPS);


            AssinaXML _assinar = new AssinaXML();

            // msgDados receives the signed XML produced from the whole document. Any non-zero
            // cStat from signing stops the query.
            msgDados = _assinar.AssinarURINoEspecifico(XmlDosDados.OuterXml, "", certificado, "", out cStat, out msgResultado);

            if (cStat != 0)
                return false;

            // The signed XML is placed inside CDATA so the envelope carries it as text and does
            // not parse it as part of the SOAP body.
            StringBuilder sb = new StringBuilder();
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:web=\"http://webservices.sil.com/\">");
            sb.AppendLine("<soapenv:Header/>");
            sb.AppendLine("<soapenv:Body>");
            sb.AppendLine("<web:NotaFiscalNacionalConsultar>");
            sb.AppendLine("<xml><![CDATA[" + msgDados + "]]></xml>");
            sb.AppendLine("</web:NotaFiscalNacionalConsultar>");
            sb.AppendLine("</soapenv:Body>");
            sb.AppendLine("</soapenv:Envelope>");

            // Only this municipality code sets url and operacao. Any other code stops here with -5.
            if (cdMunicipio == "3506003")
            {
                operacao = "NotaFiscalNacionalConsultar";
                // The environment chooses between a homologation URL and a production URL. Any
                // other value is rejected with -5 here as well.
                if (tipoAmb == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                    url = "https://homologacao.siltecnologia.com.br/tbbauru/services/NotaFiscalNacional";
                else if (tipoAmb == (int)EmissorNFSe.tpAmb.Producao)
                    url = "https://tributario.bauru.sp.gov.br/services/NotaFiscalNacional";
                else
                {
                    cStat = -5;
                    msgResultado = "parâmetro iTpAmbiente inválido.";
                    return false;
                }
            }
            else
            {
                cStat = -5;
                msgResultado = "Erro: código do município não é válido (" + cdMunicipio + ").";
                return false;
            }

            // This assignment changes the protocol for every ServicePointManager connection in the
            // process, not only for this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            Requisicao requisicao = new Requisicao();

            retornoXMLWS = requisicao.SendRequest(url, operacao, cert, sb.ToString(), out msgResultado, out cStat,proxy, usuarioProxy, senhaProxy);

            if (String.IsNullOrEmpty(retornoXMLWS))
            {
                cStat = -6;
                msgResultado = "Webservice não respondeu.";
                return false;
            }


            string chaveAcesso = String.Empty;

            // On success, the reply is replaced in place by the NFS-e XML taken from the Retorno
            // element. That XML is what gets saved.
            TrataRetornoConsultaNFBDPSSIL(ref retornoXMLWS, out chaveAcesso, out msgResultado, out cStat);
            retornoXMLWS = retornoXMLWS.Replace("\r\n", "");

            if (cStat != 0)
            {
                cStat = -7;
                return false;
            }

            // Every "NFS" substring is removed from the Id, so an Id of "NFS" followed by the key
            // leaves only the key for the file name.
            chaveAcesso = chaveAcesso.Replace("NFS", "");

            // A backslash is inserted only when missing. A directory of C:\xml produces
            // C:\xml\<key>-NFSe.xml. The write's message replaces msgResultado.
            salvouXML = ManipulaArquivo.gravarArquivo(out msgResultado, retornoXMLWS, DirGravaXML + (DirGravaXML.EndsWith("\\") ? "" : "\\") + chaveAcesso + "-NFSe.xml");

            // Success is reported even if the file write failed. The caller checks salvouXML to
            // see whether the file exists.
            cStat = 0;
            return true;
        }
        /// <summary>
        /// Returns true on the first failure. Unlike the cancellation request, an existing output
        /// directory is required here. cdMunicipio is not trimmed, so a code with surrounding
        /// spaces fails the 7-character check, and a null code throws.
        /// </summary>
        private bool ValidarConsultaNFBDPSSIL(string cdMunicipio, string chaveNFSe, int tipoAmb, string CNPJCPFAutor, string pathGravaXML, out string msgResultado)
        {
            msgResultado = String.Empty;
            if ((String.IsNullOrEmpty(pathGravaXML)) || (!System.IO.Directory.Exists(pathGravaXML)))
            {
                msgResultado = "Erro: local onde será salvo o XML não é válido (" + pathGravaXML + ").";
                return true;
            }

            if (cdMunicipio.Length != 7)
            {
                msgResultado = "Erro: código do município não é válido (" + cdMunicipio + ").";
                return true;
            }

            if (String.IsNullOrEmpty(chaveNFSe))
            {
                msgResultado = "Erro: a chave da NFS-e não foi informada.";
                return true;
            }

            if ((tipoAmb != (int)EmissorNFSe.tpAmb.Producao) && (tipoAmb != (int)EmissorNFSe.tpAmb.HomologacaoAssistida))
            {
                msgResultado = String.Format("Erro: ambiente informado não é válido ({0}).", tipoAmb);
                return true;
            }

            if ((String.IsNullOrEmpty(CNPJCPFAutor)) || ((CNPJCPFAutor.Length != 14) && (CNPJCPFAutor.Length != 11)))
            {
                msgResultado = "Erro: CNPJ/CPF do autor do evento não é válido (" + CNPJCPFAutor + ").";
                return true;
            }
            return false;
        }


        /// <summary>
        /// PROCESSADO_COM_SUCESSO narrows Xml to the XML tag inside Retorno and reads the Id
        /// attribute of infNFSe as the key. ERRO gives -7 with MensagemErro, and any other status
        /// gives -9999 with the narrowed reply as the message.
        /// </summary>
        private void TrataRetornoConsultaNFBDPSSIL(ref string Xml, out string _chaveAcesso, out string msgResultado, out int cdResultado)
        {
            _chaveAcesso = String.Empty;
            msgResultado = String.Empty;
            cdResultado = 0;

            Xml = ManipulaXML.BuscaConteudoTag(Xml, "return", "ns2:NotaFiscalNacionalConsultarResponse");

            string status = ManipulaXML.BuscaConteudoTag(Xml, "Status", "Retorno");
            if (status == "PROCESSADO_COM_SUCESSO")
            {
                msgResultado = "NFSe consultada com sucesso.";
                Xml = ManipulaXML.BuscaConteudoTag(Xml, "XML", "Retorno");
                _chaveAcesso = ManipulaXML.BuscaConteudoAtributo(Xml, "infNFSe", "NFSe", "Id");
                cdResultado = 0;                
            }
            else if (status == "ERRO")
            {
                msgResultado = ManipulaXML.BuscaConteudoTag(Xml, "MensagemErro", "Retorno");
                cdResultado = -7;
            }
            else
            {
                msgResultado = Xml;
                cdResultado = -9999;
            }
        }

    }
}
