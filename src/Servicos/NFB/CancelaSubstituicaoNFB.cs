/*
 * Builds and signs an NFS-e cancellation request (pedRegEvento with event 101101) but does not
 * send it. The signed XML comes back in XMLEnviadoWS, and XMLWSRetorno stays empty. The steps run
 * in a fixed order: normalise inputs, validate them, check the licence, load the certificate,
 * default the timestamp, build the document, then sign it. Validation failures return -5. Licence,
 * certificate and signing failures return false with the code and message set by those helpers.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos.NFB
{
    class CancelaSubstituicaoNFB
    {

        internal bool CancelarSubstituicaoNFB(string cdMunicipio, string certificado, string chaveNFSe, int tpAmbiente, string versaoAplic, string dhEvent, string CNPJCPFAutor, string versaoXML, string motivoCancelamento, int codMotivo, string dirGravaXML, out string msgResultado, out int cdResultado, out string XMLWSRetorno, out string XMLEnviadoWS, string licencaDll, string proxy, string usuarioProxy, string senhaProxy)
        {
            cdResultado = 0;
            msgResultado = "";

            XMLWSRetorno = string.Empty;
            XMLEnviadoWS = string.Empty;

            licencaDll = licencaDll.Trim();            

            certificado = certificado.Trim();

            // TratarCNPJCPF runs before validation, so the 11- or 14-character check and the
            // CNPJAutor/CPFAutor choice below both apply to its result.
            CNPJCPFAutor = TrataDados.TratarCNPJCPF(CNPJCPFAutor);

            motivoCancelamento = motivoCancelamento.Trim();

            certificado = certificado.Trim();
            proxy = proxy.Trim();
            cdMunicipio = cdMunicipio.Trim();

            if (ValidarCancelarSubstituicaoNFB(tpAmbiente, CNPJCPFAutor, codMotivo, motivoCancelamento, dirGravaXML, cdMunicipio, ref msgResultado))
            {
                cdResultado = -5;
                return false;
            }

            // The licence check receives the normalised CNPJ/CPF and the requested environment. A
            // false result returns with its own message and code.
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado,true,CNPJCPFAutor))
                return false;            

            // The certificate is looked up even when a name was given. certificado is passed by
            // ref, so the name used for signing is whatever the lookup leaves in it.
            if (PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado) == null)                            
                return false;

            // The default is the local time with its UTC offset, following the pattern
            // yyyy-MM-ddTHH:mm:sszzz.
            if (string.IsNullOrEmpty(dhEvent))
                dhEvent = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", DateTime.Now);

            XmlDocument XmlEnviado = new XmlDocument();
            string targetNSpc = "http://www.sped.fazenda.gov.br/nfse";

            XmlDeclaration xmldecl;
            xmldecl = XmlEnviado.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlEnviado.AppendChild(xmldecl);

            XmlElement xeRoot = XmlEnviado.CreateElement("pedRegEvento", targetNSpc);
            xeRoot.SetAttribute("versao", versaoXML);
            XmlEnviado.AppendChild(xeRoot);

            // The Id is "PRE" followed by the key and the event code. With a 50-character key it
            // is 3 + 50 + 6 = 59 characters long.
            string IdTag = "PRE" + chaveNFSe + "101101";

            XmlElement xeinfPedReg = XmlEnviado.CreateElement("infPedReg", targetNSpc);
            xeinfPedReg.SetAttribute("Id", IdTag);

            XmlElement xetpAmb = XmlEnviado.CreateElement("tpAmb", targetNSpc);
            xetpAmb.InnerText = tpAmbiente.ToString();
            xeinfPedReg.AppendChild(xetpAmb);

            XmlElement xeverAplic = XmlEnviado.CreateElement("verAplic", targetNSpc);
            xeverAplic.InnerText = versaoAplic;
            xeinfPedReg.AppendChild(xeverAplic);

            XmlElement xedhEvento = XmlEnviado.CreateElement("dhEvento", targetNSpc);
            xedhEvento.InnerText = dhEvent;
            xeinfPedReg.AppendChild(xedhEvento);

            // After validation the document has either 14 characters, which gives CNPJAutor, or
            // 11, which gives CPFAutor.
            if (CNPJCPFAutor.Length == 14)
            {
                XmlElement xeCNPJCPFAutor = XmlEnviado.CreateElement("CNPJAutor", targetNSpc);
                xeCNPJCPFAutor.InnerText = CNPJCPFAutor;
                xeinfPedReg.AppendChild(xeCNPJCPFAutor);
            }
            else
            {
                XmlElement xeCNPJCPFAutor = XmlEnviado.CreateElement("CPFAutor", targetNSpc);
                xeCNPJCPFAutor.InnerText = CNPJCPFAutor;
                xeinfPedReg.AppendChild(xeCNPJCPFAutor);
            }

            XmlElement xeChNFSe = XmlEnviado.CreateElement("chNFSe", targetNSpc);
            xeChNFSe.InnerText = chaveNFSe;
            xeinfPedReg.AppendChild(xeChNFSe);

            XmlElement xeDesc = XmlEnviado.CreateElement("xDesc", targetNSpc);
            xeDesc.InnerText = "Cancelamento de NFS-e";

            // e101101 receives xDesc, cMotivo and xMotivo in that order. codMotivo is written
            // exactly as it was passed in.
            XmlElement xee101101 = XmlEnviado.CreateElement("e101101", targetNSpc);
            xee101101.AppendChild(xeDesc);

            XmlElement xectMotivo = XmlEnviado.CreateElement("cMotivo", targetNSpc);
            xectMotivo.InnerText = codMotivo.ToString();
            xee101101.AppendChild(xectMotivo);

            XmlElement xexMotivo = XmlEnviado.CreateElement("xMotivo", targetNSpc);
            xexMotivo.InnerText = motivoCancelamento;
            xee101101.AppendChild(xexMotivo);

            xeinfPedReg.AppendChild(xee101101);

            xeRoot.AppendChild(xeinfPedReg);

            AssinaXML _assinar = new AssinaXML();
            // The serialised document is signed against the infPedReg element with the chosen
            // certificate. Any non-zero cdResultado returns false with the signer's message.
            XMLEnviadoWS = _assinar.AssinarXMLAddAposElemento(XmlEnviado.OuterXml, "infPedReg", certificado, out cdResultado, out msgResultado);
            if (cdResultado != 0)
                return false;

            return true;

        }
        /// <summary>
        /// Returns true on the first failure and sets msgResultado. The output directory is checked
        /// only when one is given. The environment must fall between Producao and
        /// HomologacaoAssistida inclusive. The reason needs at least 15 characters whatever
        /// codMotivo is, and the municipality code must not be empty.
        /// </summary>
        private bool ValidarCancelarSubstituicaoNFB(int tpAmbiente, string CNPJCPFAutor, int codMotivo, string motivoCancelamento, string dirGravaXML, string cdMunicipio, ref string msgResultado)
        {
            if (!String.IsNullOrEmpty(dirGravaXML))
                if (!Directory.Exists(dirGravaXML))
                {
                    msgResultado = "o diretório informado no parâmetro \"dirGravaXML\" (" + dirGravaXML + ") não existe. ";
                    return true;
                }

            if ((tpAmbiente > (int)EmissorNFSe.tpAmb.HomologacaoAssistida) || (tpAmbiente < (int)EmissorNFSe.tpAmb.Producao))
            {
                msgResultado = "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente + ").";
                return true;
            }

            if ((String.IsNullOrEmpty(CNPJCPFAutor)) || ((CNPJCPFAutor.Length != 14) && (CNPJCPFAutor.Length != 11)))
            {
                msgResultado = "CNPJ/CPF (" + CNPJCPFAutor + ") não foi informado ou não é válido.";
                return true;
            }

            if ((String.IsNullOrEmpty(motivoCancelamento)) || (motivoCancelamento.Length < 15))
            {
                msgResultado = "motivo do cancelamento é inválido ou não foi informado. O motivo do cancelamento deve ter ao menos 15 dígitos.";
                return true;
            }

            if (String.IsNullOrEmpty(cdMunicipio))
            {
                msgResultado = "código do município não foi informado.";
                return true;
            }

            return false;
        }
    }

}
