/*
 * Sends an NFS-e cancellation event (event code 101101) and reports the outcome through out
 * parameters and a bool. CancelarEvNFB first validates its inputs, then picks a certificate when
 * none is named. It builds an e101101 body holding a description, a reason code and a reason text,
 * and passes it to the inherited GerarEventoNFB. TrataRetornoCancelarEv then reads the Status from
 * the returned text. cStat tells the failures apart: -5 for bad input, -1 from the certificate
 * lookup, -6 for an empty reply and -7 for any non-success status.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos.NFB
{
    class CancelaEvNFB : GeraEventoNFB
    {
        internal bool CancelarEvNFB(string cdMunicipio, string certificado, string chaveNFSe, int tipoAmb, string versaoAplic, string dhEvent, string CNPJCPFAutor, string versaoXML, string motivoCancelamento, int codMotivo, string dirGravaXML, out string msgDados, out string msgResultado, out int cStat, out string retornoXMLWS, string licencaDll, string proxy, string usuarioProxy, string senhaProxy)
        {
            msgResultado = string.Empty;
            msgDados = string.Empty;
            retornoXMLWS = string.Empty;
            cStat = 0;

            // Trimming before validation means leading or trailing spaces cannot count toward the
            // 15-character minimum required for reason code 9. A null reason throws here.
            motivoCancelamento = motivoCancelamento.Trim();

            certificado = certificado.Trim();
            proxy = proxy.Trim();

            // The validator returns true when a field fails, so a true result here is the error
            // path and gets cStat -5.
            if (ValidarCancelarEv(cdMunicipio, chaveNFSe, tipoAmb, CNPJCPFAutor, versaoAplic, codMotivo, motivoCancelamento, out msgResultado))
            {
                cStat = -5;
                return false;
            }

            // An empty certificate name means a certificate is taken from the store. Only cStat -1
            // aborts. Otherwise the certificate's subject string becomes the identifier passed on
            // to the event builder.
            if (string.IsNullOrEmpty(certificado))
            {
                X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                    return false;
                certificado = cert.Subject;
            }

            string targetNSpc = "http://www.sped.fazenda.gov.br/nfse";
            XmlDocument XmlDoc = new XmlDocument();
            // Every element is created in the national NFS-e namespace. The children must go in
            // the order xDesc, cMotivo, xMotivo.
            XmlElement xeRoot = XmlDoc.CreateElement("e101101", targetNSpc);
            XmlDoc.AppendChild(xeRoot);

            XmlElement xeDesc = XmlDoc.CreateElement("xDesc", targetNSpc);
            xeDesc.InnerText = "Cancelamento de NFS-e";
            xeRoot.AppendChild(xeDesc);

            XmlElement xeCodMotivo = XmlDoc.CreateElement("cMotivo", targetNSpc);
            xeCodMotivo.InnerText = codMotivo.ToString();
            xeRoot.AppendChild(xeCodMotivo);

            XmlElement xeMotivo = XmlDoc.CreateElement("xMotivo", targetNSpc);
            xeMotivo.InnerText = motivoCancelamento;
            xeRoot.AppendChild(xeMotivo);

            // The body document is passed with the event code and the caller's identification
            // fields. The returned string is then handled as the web service reply, not as the
            // signed request.
            string xmlAssinadoMsg = GerarEventoNFB(cdMunicipio, "101101", certificado, chaveNFSe, tipoAmb, versaoAplic, dhEvent, CNPJCPFAutor, XmlDoc, versaoXML, dirGravaXML, out msgDados, out msgResultado, out cStat, out retornoXMLWS, licencaDll, proxy, usuarioProxy, senhaProxy);

            if (String.IsNullOrEmpty(xmlAssinadoMsg))
            {
                cStat = -6;
                msgResultado = "Webservice não respondeu.";
                return false;
            }

            string chaveAcesso = String.Empty;
            string nNFSe = String.Empty;

            // The reply string is narrowed in place to the content of its return tag. The access
            // key and NFS-e number read out of it are not used further here.
            TrataRetornoCancelarEv(ref xmlAssinadoMsg, out chaveAcesso, out nNFSe, out msgResultado, out cStat);
            xmlAssinadoMsg = xmlAssinadoMsg.Replace("\r\n", "");

            // Every non-zero code, including -9999 for an unrecognised status, becomes -7.
            // msgResultado still holds the service's error text or the raw reply.
            if (cStat != 0)
            {
                cStat = -7;
                return false;
            };

            return true;


        }

        /// <summary>
        /// Returns true on the first invalid field, with msgResultado set. Lengths are checked but
        /// digits are not: CNPJ is 14 chars, CPF 11, the municipality 7 and the key 50. A null
        /// cdMunicipio throws.
        /// </summary>
        private bool ValidarCancelarEv(string cdMunicipio, string chaveNFSe, int tipoAmb, string CNPJCPFAutor, string versaoAplic, int codMotivo, string motivoCancelamento, out string msgResultado)
        {
            msgResultado = String.Empty;
            if (cdMunicipio.Length != 7)
            {
                msgResultado = "Erro: código do município não é válido (" + cdMunicipio + ").";
                return true;
            }

            if (String.IsNullOrEmpty(chaveNFSe))
            {
                msgResultado = "Erro: chave da NFS-e não foi informada.";
                return true;
            }

            if (chaveNFSe.Length != 50)
            {
                msgResultado = "Erro: chave da NFS-e não é válida (" + chaveNFSe + ").";
                return true;
            }

            // Only the production and assisted-homologation values pass. Any other integer is
            // rejected.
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

            if (String.IsNullOrEmpty(versaoAplic))
            {
                msgResultado = "Erro: versão da aplicação não foi informada.";
                return true;
            }

            // Codes 1 and 2 accept any reason text, even an empty one. Code 9 also needs at least
            // 15 characters, so a trimmed reason of 13 characters fails.
            if ((codMotivo != 1) && (codMotivo != 2) && (codMotivo != 9))
            {
                msgResultado = string.Format("Erro: código do motivo não é válido ({0}).", codMotivo);
                return true;
            }

            if ((codMotivo == 9) && (motivoCancelamento.Length < 15))
            {
                msgResultado = "Erro: o motivo de cancelamento deve ter ao menos 15 dígito. (" + motivoCancelamento + ").";
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the Status inside Retorno. PROCESSADO_COM_SUCESSO gives 0 and captures chaveAcesso
        /// and nNFSe. ERRO gives -7 with MensagemErro. Any other value gives -9999, with the whole
        /// narrowed reply as the message. Because Xml is passed by ref, the caller sees only the
        /// return-tag content afterwards.
        /// </summary>
        private void TrataRetornoCancelarEv(ref string Xml, out string chaveAcesso, out string nNFSe, out string msgResultado, out int cdResultado)
        {
            chaveAcesso = String.Empty;
            nNFSe = String.Empty;
            msgResultado = String.Empty;
            cdResultado = 0;

            Xml = ManipulaXML.BuscaConteudoTag(Xml, "return", "ns2:NotaFiscalNacionalCancelarResponse");

            string status = ManipulaXML.BuscaConteudoTag(Xml, "Status", "Retorno");
            if (status == "PROCESSADO_COM_SUCESSO")
            {
                msgResultado = "NFSe gerada com sucesso.";
                chaveAcesso = ManipulaXML.BuscaConteudoTag(Xml, "chaveAcesso", "Retorno");
                nNFSe = ManipulaXML.BuscaConteudoTag(Xml, "nNFSe", "Retorno");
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
