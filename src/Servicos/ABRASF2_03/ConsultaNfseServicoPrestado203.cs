/*
 * Queries a service for one note, identified by provider and note number, and extracts the note,
 * messages, cancellation time and verification code from the reply. The public method checks the
 * certificate, licence and parameters in order, builds the request, validates it against the 2.03
 * schema and sends it through Servicos. Any failure before sending returns false. The reply goes
 * to the private parser, which returns true when parsing failed, and the method then returns true
 * either way, with the outcome in cStat and msgResultado.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    class ConsultaNfseServicoPrestado203
    {
        /// <summary>
        /// Every out parameter is set first, so each early return leaves them all defined; false is
        /// returned only before the request is sent.
        /// </summary>
        internal bool ConsultarNfseServicoPrestado203(string cdMunicipio, string certificado, int tpAmbiente, out string xmlEnviadoWs, out int cStat,
            out string msgResultado, string CNPJCPFPrestador, string IMPrestador, out string listaMensagemRetorno, out string sNFSeXML,
            out string dhCancelamento, string nrNFSe, out string CodVerificacao, string versaoXML, out string xmlResposta,
            string proxy, string usuario, string senha, string licenca)
        {
            xmlEnviadoWs = "";
            msgResultado = "";
            CodVerificacao = "";
            listaMensagemRetorno = "";
            cStat = 0;
            dhCancelamento = "";
            xmlResposta = "";
            sNFSeXML = "";

            // Inputs are trimmed and the CNPJ/CPF is normalized before the licence and parameter
            // checks, which see the normalized value. A null string argument among these throws
            // here.
            certificado = certificado.Trim();
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            licenca = licenca.Trim();

            if (string.IsNullOrEmpty(certificado))
            {
                // With no certificate given, one is taken from the store and its Subject is passed
                // on as the certificate. A lookup that reports cStat -1 stops the method here.
                X509Certificate2 oCertificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                {
                    return false;
                }
                certificado = oCertificado.Subject;                
            }

            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeConsultaLoteRPS_V2: " + msgResultado;
                return false;
            }

            // True from the validator means a check failed; cStat is already -5 and the message is
            // set.
            if (ValidaConsultarNfseServicoPrestado203("NFSeConsultaLoteRPS_V2:", tpAmbiente, CNPJCPFPrestador, ref msgResultado, ref cStat, versaoXML, nrNFSe))
            {
                return false;
            }

            StringBuilder sXmlEnviadoWs = new StringBuilder();
            sXmlEnviadoWs.Append("<ConsultarNfseServicoPrestadoEnvio>");
            sXmlEnviadoWs.Append("<Prestador><CpfCnpj>");
            // Validation guarantees a length of 11 or 14, so exactly one of Cnpj or Cpf is
            // written.
            if (CNPJCPFPrestador.Length == 14)
            {
                sXmlEnviadoWs.Append("<Cnpj>" + CNPJCPFPrestador + "</Cnpj>");
            }
            else if (CNPJCPFPrestador.Length == 11)
            {
                sXmlEnviadoWs.Append("<Cpf>" + CNPJCPFPrestador + "</Cpf>");
            }
            sXmlEnviadoWs.Append("</CpfCnpj>");
            if (!string.IsNullOrEmpty(IMPrestador)) { sXmlEnviadoWs.Append("<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>"); }
            sXmlEnviadoWs.Append("</Prestador>");
            // The validator requires nrNFSe, so NumeroNfse is always written on this path.
            if (!string.IsNullOrEmpty(nrNFSe)) { sXmlEnviadoWs.Append("<NumeroNfse>" + nrNFSe + "</NumeroNfse>"); }

            // The page number is fixed, so only the first page of results is ever requested.
            sXmlEnviadoWs.Append("<Pagina>1</Pagina>");
            sXmlEnviadoWs.Append("</ConsultarNfseServicoPrestadoEnvio>");

            // xmlEnviadoWs is set before schema validation, so the caller sees the built request
            // even when validation fails.
            xmlEnviadoWs = sXmlEnviadoWs.ToString();

            //Valida o XML contra o schema
            String sNomeSchema = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory).ToString() + "\\NFSe_Util\\NFSe_Schemas\\2.03\\nfse_v2-03-2016.xsd";
            String sSchemaUri = "http://www.abrasf.org.br/nfse.xsd";
            // A schema failure returns false with msgResultado and cStat as ValidaXMLSchema set
            // them.
            if (!ManipulaXML.ValidaXMLSchema(sNomeSchema, sSchemaUri, xmlEnviadoWs, out msgResultado, out cStat))
            {
                return false;
            }

            Servicos iservicos = new Servicos();
            // The cStat and msgResultado from this call are what the caller gets unless the parser
            // fails.
            xmlResposta = iservicos.ConsultarNfseServicoPrestado(cdMunicipio, certificado, tpAmbiente, xmlEnviadoWs,
                                versaoXML, out cStat, out msgResultado, proxy, usuario, senha, licenca);

            // A true result here means parsing failed: cStat becomes -11, CodVerificacao stays
            // empty, and the method still returns true.
            if (TrataRetornoConsultarNfseServicoPrestado203(xmlResposta, out sNFSeXML, out listaMensagemRetorno, out dhCancelamento))
            {
                msgResultado = "Erro ao tratar retonor do webservice";
                cStat = -11;
            }
            else
            {
                // Read from the reply body, as a cancelled note's CompNfse holds two elements.
                CodVerificacao = ManipulaXML.BuscaConteudoTag(xmlResposta.IndexOf("Envelope") > -1 ? ManipulaXML.RemoveEnvelope(xmlResposta, "ConsultarNfseResult") : xmlResposta, "CodigoVerificacao", "InfNfse");
            }

            return true;
        }

        /// <summary>
        /// Checks the environment, CNPJ/CPF length, XML version and note number in that order, and
        /// stops at the first failure with cStat -5 and true. The inscription is not checked.
        /// </summary>
        private bool ValidaConsultarNfseServicoPrestado203(string NOME_FUNCAO, int tpAmbiente, string CNPJCPFPrestador,
            ref string msgResultado, ref int cStat, string versaoXML, string nrNFSe)
        {
            if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao && tpAmbiente != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida (" + tpAmbiente + ").";
                return true;
            }

            if (CNPJCPFPrestador.Length != 14 && CNPJCPFPrestador.Length != 11)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            if (string.IsNullOrEmpty(versaoXML))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sVersao' não foi informado.";
                return true;
            }

            if (string.IsNullOrEmpty(nrNFSe))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sNrNota' não foi informado.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when an exception is thrown inside the try block. Outputs keep
        /// whatever was assigned before that point, so listaNFSe can hold notes while the messages
        /// stay empty.
        /// </summary>
        private bool TrataRetornoConsultarNfseServicoPrestado203(string XMLret, out string listaNFSe, out string listaMensagemRetorno, out string dhCancelamento)
        {
            listaNFSe = "";
            listaMensagemRetorno = "";

            // The Envelope test is a plain substring match, and a match sends the reply through
            // RemoveEnvelope with ConsultarNfseResult.
            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = ManipulaXML.RemoveEnvelope(XMLret, "ConsultarNfseResult");
            }

            StringBuilder sb = new StringBuilder();

            // The cancellation time is read before the document is loaded and outside the try
            // block, so it is set even when loading later fails.
            dhCancelamento = ManipulaXML.BuscaConteudoTag(XMLret, "DataHora", "Confirmacao");

            try
            {
                // Any exception from loading or reading is caught and reported as true. An empty
                // reply ends here too, because LoadXml throws on empty input.
                var doc = new XmlDocument();
                doc.LoadXml(XMLret);
                XmlNodeList list = doc.GetElementsByTagName("CompNfse");

                sb.Clear();
                foreach (XmlElement item in list)
                {
                    sb.Append(item.InnerXml);
                    // A '|' follows every note once there are two or more: one note yields its
                    // inner XML alone, and three yield 'A|B|C|'.
                    if (list.Count > 1) { sb.Append("|"); }
                }
                if (list.Count > 0) { listaNFSe = sb.ToString(); }

                list = null;
                // Message groups are appended in a fixed order: alerts, then ListaMensagemRetorno,
                // then ListaMensagemRetornoLote. Each group is joined to earlier text with '|'.
                list = doc.GetElementsByTagName("ListaMensagemAlertaRetorno");

                sb.Clear();
                foreach (XmlElement item in list)
                {
                    // Each list element contributes 'Codigo|Mensagem' read within MensagemRetorno,
                    // so code E1 with text X gives 'E1|X'.
                    sb.Append(ManipulaXML.BuscaConteudoTag(item.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(item.OuterXml, "Mensagem", "MensagemRetorno"));
                    if (list.Count > 1)
                    {
                        sb.Append("|");
                    }
                }
                if (list.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0) { listaMensagemRetorno = listaMensagemRetorno + "|" + sb.ToString(); }
                    else { listaMensagemRetorno = sb.ToString(); }
                }

                list = null;
                list = doc.GetElementsByTagName("ListaMensagemRetorno");

                sb.Clear();
                foreach (XmlElement item in list)
                {
                    sb.Append(ManipulaXML.BuscaConteudoTag(item.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(item.OuterXml, "Mensagem", "MensagemRetorno"));
                    if (list.Count > 1) { sb.Append("|"); }
                }
                if (list.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0) { listaMensagemRetorno = listaMensagemRetorno + "|" + sb.ToString(); }
                    else { listaMensagemRetorno = sb.ToString(); }
                }

                list = null;
                list = doc.GetElementsByTagName("ListaMensagemRetornoLote");

                sb.Clear();
                foreach (XmlElement item in list)
                {
                    sb.Append(ManipulaXML.BuscaConteudoTag(item.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(item.OuterXml, "Mensagem", "MensagemRetorno"));
                    if (list.Count > 1) { sb.Append("|"); }
                }
                if (list.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0) { listaMensagemRetorno = listaMensagemRetorno + "|" + sb.ToString(); }
                    else { listaMensagemRetorno = sb.ToString(); }
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;

        }
    }
}
