/*
 * Queries a service for one RPS, identified by provider, number, series and type, and turns the
 * reply into a status code and a message. The public method checks its inputs in order:
 * certificate (taken from the store when none is given), then licence, then the private validator,
 * and it returns false at the first failure. It then builds the request XML, sends it through
 * Servicos and passes the reply to the private parser, whose outputs decide cStat. Once the
 * request has been sent the method returns true whatever the outcome, so the result is carried
 * only in cStat and msgResultado.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.Text;
using System.Xml;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    public class ConsultaNfseRpsEnvio_V2
    {
        /// <summary>
        /// Returns false only for failures before the request is sent, with cStat and msgResultado
        /// left as the failing step set them. Every out parameter is set first, so each early
        /// return leaves them all defined.
        /// </summary>
        public bool ConsultarNfseRpsEnvio_V2(string cdMunicipio, string certificado, int tpAmbiente, out string xmlEnviadoWs, out int cStat,
            out string msgResultado, string CNPJCPFPrestador, string IMPrestador, int mumeroRPS, string serie, int tipo, out string listaMensagemRetorno,
            out string situacaoRPS, out string nrNFSe, out string CodVerificacao, string versaoXML, out string xmlResposta,
            string proxy, string usuario, string senha, string licenca)
        {
            xmlEnviadoWs = "";
            msgResultado = "";
            CodVerificacao = "";
            listaMensagemRetorno = "";
            nrNFSe = "";
            cStat = 0;
            situacaoRPS = "";
            xmlResposta = "";

            string listaMensagemErroRetorno = "";

            // The certificate, inscription and licence are trimmed, and a null argument among them
            // throws here. The CNPJ/CPF passes through TratarCNPJCPF first, so the licence check
            // and the validator's length test both see the normalized value.
            certificado = certificado.Trim();
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            licenca = licenca.Trim();

            if (string.IsNullOrEmpty(certificado))
            {
                // An empty certificate means one is taken from the certificate store, and its
                // Subject is then passed on as the certificate. A lookup that reports cStat -1
                // stops the method here.
                var oCertificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                if (cStat == -1)
                {
                    return false;
                }
                certificado = oCertificado.Subject;
            }

            // On a licence failure only the function prefix is added to the licence message, and
            // cStat stays as the check set it.
            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeConsultarNfseRps_V2: " + msgResultado;
                return false;
            }

            // The validator returns true when a check fails, which is the reverse of this method,
            // so true here means stop. The validator has already set cStat -5 and the message.
            if (ValidaConsultarNfseRpsEnvio_V2("NFSeConsultarNfseRps_V2:", tpAmbiente, CNPJCPFPrestador, IMPrestador,
                mumeroRPS, serie, tipo, ref msgResultado, ref cStat, versaoXML))
            {
                return false;
            }

            StringBuilder sXmlEnviadoWs = new StringBuilder();
            // The request body is built only for municipality code 3533403. For any other code the
            // builder stays empty and an empty string goes to the service, and xmlEnviadoWs is
            // filled by that call rather than from this builder.
            if (cdMunicipio == "3533403")
            {
                sXmlEnviadoWs.Append("<ConsultarNfseRpsEnvio xmlns = \"http://www.abrasf.org.br/nfse.xsd\">");
                sXmlEnviadoWs.Append("<Prestador><CpfCnpj>");
                // Length 14 is written as Cnpj and any other length as Cpf; after validation the
                // only other possible length is 11.
                sXmlEnviadoWs.Append(CNPJCPFPrestador.Length == 14 ? "<Cnpj>" + CNPJCPFPrestador + "</Cnpj></CpfCnpj>" : "<Cpf>" + CNPJCPFPrestador + "</Cpf></CpfCnpj>");
                // The comparison uses the trimmed inscription, so a blank-only value is omitted as
                // well.
                sXmlEnviadoWs.Append(IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>");
                sXmlEnviadoWs.Append("</Prestador>");
                sXmlEnviadoWs.Append("<IdentificacaoRps>");
                sXmlEnviadoWs.Append("<Numero>" + mumeroRPS.ToString() + "</Numero>");
                sXmlEnviadoWs.Append("<Serie>" + serie + "</Serie>");
                sXmlEnviadoWs.Append("<Tipo>" + tipo.ToString() + "</Tipo>");
                sXmlEnviadoWs.Append("</IdentificacaoRps>");
                sXmlEnviadoWs.Append("</ConsultarNfseRpsEnvio>");
            }

            var iservicos = new Servicos();
            // The msgResultado and cStat returned by this call reach the caller unless the
            // situation mapping below replaces them.
            xmlResposta = iservicos.ConsultarNfseRpsEnvio(cdMunicipio, sXmlEnviadoWs.ToString(), out msgResultado, out cStat, out xmlEnviadoWs,
                versaoXML, tpAmbiente, proxy, usuario, senha, certificado);

            // The first output receives the joined CompNfse contents, not error text. It is
            // non-empty exactly when the reply carries a note, and the situation check below
            // relies on that.
            TrataRetornoConsultarNfseRpsEnvio_V2(xmlResposta, out listaMensagemErroRetorno, out listaMensagemRetorno, out situacaoRPS);

            // The reply's situation 1 to 4 is mapped to this library's codes: 1 to -1001, 2 to
            // -1002, 3 to -1003 and 4 to 5000; a reply that holds the note counts as 4. Any other
            // value keeps the service's cStat, and only the message is replaced.
            int situacao = 4;
            // TryParse sets situacao to 0 when it fails. A reply with neither a note nor a
            // readable SituacaoLoteRps therefore reaches the default branch.
            if (listaMensagemErroRetorno == "") { int.TryParse(situacaoRPS, out situacao); }
            switch (situacao)
            {
                case 1:
                    cStat = -1001;
                    msgResultado = "RPS Não Recebido.";
                    break;
                case 2:
                    cStat = -1002;
                    msgResultado = "RPS Não Processado.";
                    break;
                case 3:
                    cStat = -1003;
                    msgResultado = "RPS Processado com Erro.";
                    break;
                case 4:
                    cStat = 5000;
                    msgResultado = "RPS Processado com Sucesso.";
                    // The verification code and invoice number are read from InfNfse only on
                    // success, in the reply body: a cancelled note's CompNfse holds two elements.
                    string corpo = xmlResposta.IndexOf("Envelope") > -1 ? ManipulaXML.RemoveEnvelope(xmlResposta, "ConsultarNfsePorRpsResponse") : xmlResposta;
                    CodVerificacao = ManipulaXML.BuscaConteudoTag(corpo, "CodigoVerificacao", "InfNfse");
                    nrNFSe = ManipulaXML.BuscaConteudoTag(corpo, "Numero", "InfNfse");
                    break;
                default:
                    msgResultado = "Erro desconhecido."; 
                    break;
            }

            return true;
        }

        /// <summary>
        /// Runs its checks in a fixed order and stops at the first failure, returning true with
        /// cStat -5 and the message prefixed by NOME_FUNCAO. False means every check passed.
        /// </summary>
        private bool ValidaConsultarNfseRpsEnvio_V2(string NOME_FUNCAO, int tpAmbiente, string CNPJCPFPrestador, string IMPrestador, int numeroRPS, string serie, int tipo,
            ref string msgResultado, ref int cStat, string versaoXML)
        {
            // Only the production and assisted-homologation environments pass; any other
            // tpAmbiente value fails.
            if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao && tpAmbiente != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida (" + tpAmbiente + ").";
                return true;
            }

            if (string.IsNullOrEmpty(CNPJCPFPrestador) && string.IsNullOrEmpty(IMPrestador))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " é obrigatório informar o CNPJ/CPF do prestado ou a inscrição municipal.";
                return true;
            }

            // The length must be 11 or 14, so this check also rejects an empty CNPJ/CPF even when
            // an inscription was given.
            if (CNPJCPFPrestador.Length != 14 && CNPJCPFPrestador.Length != 11)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            if (string.IsNullOrEmpty(serie))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " é obrigatório informar a série do RPS.";
                return true;
            }

            // Only zero is rejected here; the number is written into the request as given.
            if (numeroRPS == 0)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " é obrigatório informar o número do RPS.";
                return true;
            }

            if (tipo <= 0 || tipo > 3)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o tipo informado não é válido. Informe 1–RPS ou 2–Nota Fiscal Conjugada(Mista) ou 3–Cupom.";
                return true;
            }

            if (string.IsNullOrEmpty(versaoXML))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sVersao' não foi informado.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills three outputs from the reply: the joined CompNfse contents, the joined messages
        /// and the SituacaoLoteRps text. All three start empty.
        /// </summary>
        private void TrataRetornoConsultarNfseRpsEnvio_V2(string XMLret, out string listaNFSe, out string listaMensagemRetorno,
            out string situacaoRPS)
        {
            listaNFSe = "";
            listaMensagemRetorno = "";
            situacaoRPS = string.Empty;

            string sTratarXml = XMLret;

            // The Envelope test is a plain substring match, and a match sends the reply through
            // RemoveEnvelope with ConsultarNfsePorRpsResponse.
            if (XMLret.IndexOf("Envelope") > -1)
            {
                sTratarXml = ManipulaXML.RemoveEnvelope(XMLret, "ConsultarNfsePorRpsResponse");
            }

            XMLret = sTratarXml;
            // An empty reply, or an envelope with no body, leaves nothing to read.
            if (XMLret == "")
                return;

            StringBuilder sb = new StringBuilder();
            try
            {
                // If reading the situation throws, the raw reply followed by '|' becomes the
                // message list and nothing else is parsed. situacaoRPS then stays empty, and the
                // caller falls to its default branch.
                situacaoRPS = ManipulaXML.BuscaConteudoTag(XMLret, "SituacaoLoteRps", "ConsultarLoteRpsResposta");
            }
            catch
            {
                listaMensagemRetorno = XMLret + "|";
                return;
            }

            var doc = new XmlDocument();
            // LoadXml is outside any try block. A reply that is not well-formed XML therefore
            // raises XmlException out of this method and out of the public caller.
            doc.LoadXml(XMLret);
            // GetElementsByTagName matches the qualified name, so these lookups find unprefixed
            // elements only.
            XmlNodeList list = doc.GetElementsByTagName("CompNfse");

            sb.Clear();
            foreach (XmlElement item in list)
            {
                sb.Append(item.InnerXml);
                // A '|' follows every element once there are two or more. Notes A and B give
                // 'A|B|', while a single note gives just 'A'.
                if (list.Count > 1) { sb.Append("|"); }
            }
            if (list.Count > 0) { listaNFSe = sb.ToString(); }

            list = null;
            // Message groups are appended in a fixed order: alerts, then ListaMensagemRetorno,
            // then ListaMensagemRetornoLote.
            list = doc.GetElementsByTagName("ListaMensagemAlertaRetorno");

            sb.Clear();
            foreach (XmlElement item in list)
            {
                // Each list element contributes 'Codigo|Mensagem' read within MensagemRetorno, so
                // code E1 with text X gives 'E1|X'.
                sb.Append(ManipulaXML.BuscaConteudoTag(item.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(item.OuterXml, "Mensagem", "MensagemRetorno"));
                if (list.Count > 1)
                {
                    sb.Append("|");
                }
            }
            if (list.Count > 0)
            {
                // A group is joined to earlier text with '|': with 'E1|X' already present, a new
                // group 'A2|Y' yields 'E1|X|A2|Y'.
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
    }
}
