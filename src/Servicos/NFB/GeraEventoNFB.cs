/*
 * Builds an NFS-e event request as an XmlDocument, signs it, and for Bauru (3506003) only sends it
 * through the ABRASF 2.03 cancellation call. GerarEventoNFB runs a license check, a certificate
 * lookup, the input checks in ValidaGerarEvento and a default event time. It then picks one of two
 * layouts by municipality: Bauru gets an evento root wrapping infEvento and the pedRegEvento
 * request, and other municipalities get a bare pedRegEvento root. The caller supplies the
 * event-specific part as xmlEspecifico, whose root element is copied into infPedReg. Each early
 * failure returns an empty string, with a message in msgResultado.
 */
using NFSeGarlerex.Ferramentas;
using NFSeGarlerex.Servicos.ABRASF2_03;
using System;
using System.IO;
using System.Xml;

namespace NFSeGarlerex.Servicos.NFB
{
    class GeraEventoNFB
    {
        /// <summary>
        /// Returns the web service reply only for Bauru. Any other municipality gets an empty
        /// string even after signing succeeds, with the signed XML left in msgDados and cStat as
        /// set by signing.
        /// </summary>
        protected string GerarEventoNFB(string cdMunicipio, string codEventEspecif, string certificado, string chaveNFSe, int tipoAmb, string versaoAplic, string dhEvent, string CNPJCPFAutor, XmlDocument xmlEspecifico, string versaoXML, string dirGravaXML, out string msgDados, out string msgResultado, out int cStat, out string retornoXMLWS, string licencaDll,string proxy, string usuarioProxy, string senhaProxy)
        {
            msgResultado = string.Empty;
            msgDados = string.Empty;
            retornoXMLWS = string.Empty;
            cStat = 0;

            certificado = certificado.Trim();
            proxy = proxy.Trim();
            CNPJCPFAutor = CNPJCPFAutor.Trim();
            versaoXML = versaoXML.Trim();
            dirGravaXML = dirGravaXML.Trim();
            versaoAplic = versaoAplic.Trim();

            // The author document goes through TratarCNPJCPF before the license check and before
            // ValidaGerarEvento tests its length.
            CNPJCPFAutor = TrataDados.TratarCNPJCPF(CNPJCPFAutor);
           

            #region Validar Licença
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tipoAmb, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, consultaWS: true, cnpjCpf: CNPJCPFAutor))
            {
                return "";
            }

            #endregion

            #region Validação - Certificado
            if (string.IsNullOrEmpty(certificado))
            {
                // With no certificate given, one is picked from the store, and its Subject text is
                // used as the certificate identifier for signing and sending.
                var certificadoX509 = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                {
                    return "";
                }
                certificado = certificadoX509.Subject;
            }
            #endregion 

            #region Validação dos dados recebidos - Evento específico
            // Any failed input check is reported as -5.
            if (ValidaGerarEvento(CNPJCPFAutor, tipoAmb, chaveNFSe, codEventEspecif, versaoAplic, xmlEspecifico, versaoXML, dirGravaXML, out msgResultado))
            {
                cStat = -5;
                return "";
            }
            #endregion

            if (string.IsNullOrEmpty(dhEvent))
            {
                // Without a given time, the local clock is used in the form yyyy-MM-ddTHH:mm:ss
                // followed by the UTC offset as +hh:mm or -hh:mm; in the Bauru layout the same
                // value fills both dhProc and dhEvento.
                dhEvent = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", DateTime.Now);
            }

            #region Montar XML para assinatura - Evento

            // Every element is created in this namespace with no prefix, so it serializes as the
            // default namespace on the root and the children inherit it.
            string nameSpace = "http://www.sped.fazenda.gov.br/nfse";

            XmlDeclaration xmldecl = null;
            XmlElement pedRegEvento = null;
            XmlElement tpAmb = null;
            XmlElement verAplic = null;

            XmlElement infEvento = null;
            XmlDocument doc = new XmlDocument();

            // IdNode is set only in the Bauru branch and is the reference handed to the signer;
            // the other layout passes it unchanged.
            string IdNode = string.Empty;

            if (cdMunicipio == "3506003") //Bauru
            {
                nameSpace = "http://www.sped.fazenda.gov.br/nfse";

                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(xmldecl);

                pedRegEvento = doc.CreateElement("evento", nameSpace);
                pedRegEvento.SetAttribute("versao", versaoXML);
                doc.AppendChild(pedRegEvento);

                // The Id is EVT, then chaveNFSe, then the 6-character codEventEspecif, joined with
                // no separator.
                string nameId = "EVT" + chaveNFSe + codEventEspecif;
                infEvento = doc.CreateElement("infEvento", nameSpace);
                infEvento.SetAttribute("Id", nameId);

                IdNode = nameId;

                verAplic = doc.CreateElement("verAplic", nameSpace);
                verAplic.InnerText = versaoAplic;
                infEvento.AppendChild(verAplic);

                XmlElement ambGer = doc.CreateElement("ambGer", nameSpace);
                // ambGer and nSeqEvento are fixed at 1, so every event built here carries sequence
                // 1.
                ambGer.InnerText = "1";
                infEvento.AppendChild(ambGer);

                XmlElement nSeqEvento = doc.CreateElement("nSeqEvento", nameSpace);
                nSeqEvento.InnerText = "1";
                infEvento.AppendChild(nSeqEvento);

                XmlElement dhProc = doc.CreateElement("dhProc", nameSpace);
                dhProc.InnerText = dhEvent;
                infEvento.AppendChild(dhProc);

                // The number of the note, positions 24 to 36 of its access key (50 digits, checked
                // by CancelarEvNFB).
                XmlElement nDFSe = doc.CreateElement("nDFSe", nameSpace);
                // Substring(23, 13) takes the characters at index 23 through 35 and drops leading
                // zeros, so 0000000000123 becomes 123 and thirteen zeros become an empty string. A
                // key shorter than 36 characters makes Substring throw, and nothing in this method
                // catches it.
                nDFSe.InnerText = chaveNFSe.Substring(23, 13).TrimStart('0');
                infEvento.AppendChild(nDFSe);

                // In this layout the request is nested inside infEvento and carries its own versao
                // attribute; its infPedReg child is filled below and attached afterwards.
                XmlElement pedRegEventoAux = doc.CreateElement("pedRegEvento", nameSpace);
                pedRegEventoAux.SetAttribute("versao", versaoXML);
                infEvento.AppendChild(pedRegEventoAux);

                // The request Id uses the PRE prefix with the same key and code, so the document
                // holds two distinct Ids.
                string nameIdAux = "PRE" + chaveNFSe + codEventEspecif;
                XmlElement infPedReg = doc.CreateElement("infPedReg", nameSpace);
                infPedReg.SetAttribute("Id", nameIdAux);

                tpAmb = doc.CreateElement("tpAmb", nameSpace);
                tpAmb.InnerText = tipoAmb.ToString();
                infPedReg.AppendChild(tpAmb);

                verAplic = doc.CreateElement("verAplic", nameSpace);
                verAplic.InnerText = versaoAplic;
                infPedReg.AppendChild(verAplic);

                XmlElement dhEventEl = doc.CreateElement("dhEvento", nameSpace);
                dhEventEl.InnerText = dhEvent;
                infPedReg.AppendChild(dhEventEl);

                // ValidaGerarEvento allows only lengths 11 or 14, so any value that is not 14
                // characters long here is written as CPFAutor.
                if (CNPJCPFAutor.Length == 14)
                {
                    XmlElement CNPJAutor = doc.CreateElement("CNPJAutor", nameSpace);
                    CNPJAutor.InnerText = CNPJCPFAutor;
                    infPedReg.AppendChild(CNPJAutor);
                }
                else
                {
                    XmlElement CPFAutor = doc.CreateElement("CPFAutor", nameSpace);
                    CPFAutor.InnerText = CNPJCPFAutor;
                    infPedReg.AppendChild(CPFAutor);
                }

                XmlElement chNFSeEl = doc.CreateElement("chNFSe", nameSpace);
                chNFSeEl.InnerText = chaveNFSe;
                infPedReg.AppendChild(chNFSeEl);

                // ImportNode with deep set to true copies the caller's root element and its whole
                // subtree into this document without changing the caller's document; the copy
                // becomes the last child of infPedReg.
                XmlNode node = doc.ImportNode(xmlEspecifico.DocumentElement, true);
                infPedReg.AppendChild(node);

                pedRegEventoAux.AppendChild(infPedReg);
                infEvento.AppendChild(pedRegEventoAux);
                pedRegEvento.AppendChild(infEvento);
            }

            else
            {
                // Other municipalities: pedRegEvento is the root and holds infPedReg directly,
                // with no evento or infEvento wrapper.
                pedRegEvento = doc.CreateElement("pedRegEvento", nameSpace);
                pedRegEvento.SetAttribute("versao", versaoXML);
                doc.AppendChild(pedRegEvento);

                string nameIdAux = "PRE" + chaveNFSe + codEventEspecif;
                XmlElement infPedReg = doc.CreateElement("infPedReg", nameSpace);
                infPedReg.SetAttribute("Id", nameIdAux);

                tpAmb = doc.CreateElement("tpAmb", nameSpace);
                tpAmb.InnerText = tipoAmb.ToString();
                infPedReg.AppendChild(tpAmb);

                verAplic = doc.CreateElement("verAplic", nameSpace);
                verAplic.InnerText = versaoAplic;
                infPedReg.AppendChild(verAplic);

                XmlElement dhEventEl = doc.CreateElement("dhEvento", nameSpace);
                dhEventEl.InnerText = dhEvent;
                infPedReg.AppendChild(dhEventEl);

                if (CNPJCPFAutor.Length == 14)
                {
                    XmlElement CNPJAutor = doc.CreateElement("CNPJAutor", nameSpace);
                    CNPJAutor.InnerText = CNPJCPFAutor;
                    infPedReg.AppendChild(CNPJAutor);
                }
                else
                {
                    XmlElement CPFAutor = doc.CreateElement("CPFAutor", nameSpace);
                    CPFAutor.InnerText = CNPJCPFAutor;
                    infPedReg.AppendChild(CPFAutor);
                }

                XmlElement chNFSeEl = doc.CreateElement("chNFSe", nameSpace);
                chNFSeEl.InnerText = chaveNFSe;
                infPedReg.AppendChild(chNFSeEl);

                XmlNode node = doc.ImportNode(xmlEspecifico.DocumentElement, true);
                infPedReg.AppendChild(node);

                if (cdMunicipio == "3506003")
                {
                    infEvento.AppendChild(infPedReg);
                    pedRegEvento.AppendChild(infEvento);
                }
                else
                {
                    pedRegEvento.AppendChild(infPedReg);
                    // The xsi and xsd prefixes are declared on the root only in this layout.
                    pedRegEvento.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    pedRegEvento.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                }

            }

            #endregion

            #region Assinar XML
            AssinaXML AssinarNFe = new AssinaXML();

            // The whole serialized document is signed with IdNode as the reference; a nonzero
            // cStat ends the method with an empty return.
            msgDados = AssinarNFe.AssinarURINoEspecifico(doc.OuterXml, IdNode, certificado, "", out cStat, out msgResultado);
            if (cStat != 0)
            {
                return "";
            }


            #endregion

            #region Envia o XML assinado para ambiente SiapWeb para que seja enviado a NFB
            if (cdMunicipio == "3506003") //Bauru
            {
                ABRASF2_03.Servicos servicos = new ABRASF2_03.Servicos();
                // The signed XML goes to CancelamentoNFB whatever the event code is. Its reply
                // becomes both retornoXMLWS and the return value, and cStat and msgResultado now
                // come from that call.
                retornoXMLWS = servicos.CancelamentoNFB(cdMunicipio, msgDados, out msgResultado, out cStat, out _, versaoXML, tipoAmb,proxy, usuarioProxy, senhaProxy, certificado);
                return retornoXMLWS;
            }
            return "";
            #endregion
        }

        #region Métodos Privados
        /// <summary>
        /// Returns true when a check fails, stopping at the first failure with the reason in
        /// msgResultado. The author document is checked first, then the environment, the event
        /// code, the key, the application version, the event XML and the XML version, and last the
        /// output directory.
        /// </summary>
        private bool ValidaGerarEvento(string cnpjCpf, int tpAmb, string chaveNFSe, string codEventEspecif, string versaoAplic, XmlDocument xmlEspecifico, string versaoXML, string dirGravaXML, out string msgResultado)
        {
            msgResultado = string.Empty;

            if (cnpjCpf.Length != 11 && cnpjCpf.Length != 14)
            {
                msgResultado = "Erro: o CNPJ/CPF do autor não é válido: (" + cnpjCpf + ")!";
                return true;
            }

            // Only the exact values Producao and HomologacaoAssistida pass.
            if (tpAmb != (int)EmissorNFSe.tpAmb.Producao && tpAmb != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                msgResultado = string.Format("Erro: ao obter o tipo do ambiente: ({0})!", tpAmb);
                return true;
            }

            // Only the length of the event code is checked, not its characters.
            if (string.IsNullOrEmpty(codEventEspecif) || codEventEspecif.Length != 6)
            {
                msgResultado = "Erro: código do evento informado não é válido: (" + codEventEspecif + ")!";
                return true;
            }

            if (string.IsNullOrEmpty(chaveNFSe))
            {
                msgResultado = "Erro: chave da NFS-e não foi informada!";
                return true;
            }

            if (string.IsNullOrEmpty(versaoAplic))
            {
                msgResultado = "Erro: a versão da aplicação não foi informada!";
                return true;
            }

            if (xmlEspecifico == null)
            {
                msgResultado = "Erro: xml do evento específico não foi informado.";
                return true;
            }

            if (string.IsNullOrEmpty(versaoXML))
            {
                msgResultado = "Erro: versão do XML não foi informado.";
                return true;
            }

            if (string.IsNullOrEmpty(dirGravaXML))
            {
                msgResultado = "Erro: o local onde deve ser salvo o XML é obrigatório. Verifique a chamada da função.";
                return true;
            }

            // The directory itself must exist, not just its parent.
            if (!Directory.Exists(dirGravaXML))
            {
                msgResultado = "Erro: diretório informado para salvar o arquivo XML não é válido, (" + dirGravaXML + ").";
                return true;
            }

            return false;
        }


        #endregion
    }
}
