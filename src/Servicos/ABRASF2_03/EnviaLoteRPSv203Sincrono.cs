/*
 * Sends one RPS batch file to a municipal NFS-e web service in synchronous mode and turns the
 * reply into output strings. EnviarLoteRPSv203Sincrono runs a fixed sequence: it resolves the
 * certificate, checks the licence and inputs, reads the batch, renames its root to the synchronous
 * element, signs it, validates it against an XSD chosen by version and city, posts it through
 * Servicos, and passes the reply to TrataRetornoEnviaLoteRPSv203SSincrono. A failing step sets
 * cdResult and msgResult and returns false at once, so each later step relies on the earlier ones
 * having succeeded. A true result only means a reply was received and parsed; whether a note was
 * issued is told by cdResult.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    /// <summary>
    /// Holds no state besides the message prefix; each call works only on its parameters and local
    /// values.
    /// </summary>
    internal class EnviaLoteRPSv203Sincrono
    {
        /// <summary>
        /// Prefix passed to the input validator and added to licence errors; the other failures set
        /// msgResult without it.
        /// </summary>
        private const string NOME_FUNCAO = "NFSeEnviaLoteRPSSincrono_V2: ";

        /// <summary>
        /// Every out value is reset first, so after an early false return the caller sees empty
        /// strings and zeros except for what the failing step set. pathRet is optional: when empty,
        /// the decoded reply is not written to disk.
        /// </summary>
        internal bool EnviarLoteRPSv203Sincrono(string cdMunic, string certif, int amb, string versao, string pathEntr, out string msgDados, out int cdResult, out string msgResult, string CNPJPrest, out string nrNFSe, out string dtReceb, out string prot, out string lsNFSe, out string lsMsgRet, out string lsMsgAlertaRet, out string lsMsgRetLote, out string retSoapEnviada, out string retSoapReceb, out int cdGrav, string px, string usu, string pw, string licenc, string pathRet = "")
        {
            cdResult = 0;
            cdGrav = 0;
            dtReceb = "";
            lsMsgRet = "";
            msgResult = "";
            nrNFSe = "";
            prot = "";
            msgDados = "";
            lsNFSe = "";
            lsMsgAlertaRet = "";
            lsMsgRetLote = "";
            retSoapEnviada = "";
            retSoapReceb = "";

            pathEntr = pathEntr.Trim();
            licenc = licenc.Trim();
            certif = certif.Trim();
            versao = versao.Trim();

            CNPJPrest = TrataDados.TratarCNPJCPF(CNPJPrest);
            if (string.IsNullOrEmpty(certif))
            {
                var certificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResult, out cdResult, ref certif);
                // Only -1 from the store lookup stops the call; otherwise the certificate's
                // Subject becomes the name used from here on by the signer and by the web service
                // call.
                if (cdResult == -1)
                {
                    return false;
                }
                certif = certificado.Subject;
            }

            // The licence check receives the provider's CNPJ after TratarCNPJCPF; on failure
            // cdResult keeps the checker's code and msgResult gets the NOME_FUNCAO prefix.
            bool retLicenc = ValidaLicenca.ValidarLicenca(licenc, amb, ValidaLicenca.Produto.NFSeLibrary, out msgResult, out cdResult, true, CNPJPrest);
            if (!retLicenc)
            {
                msgResult = NOME_FUNCAO + " " + msgResult;
                return false;
            }

            //Valida dados entrada
            if (this.ValidaEnviaLoteRPSv203SSincrono(NOME_FUNCAO, pathEntr, amb, ref msgResult, pathRet))
                return false;

            //Obtém o lote RPS
            msgDados = System.IO.File.ReadAllText(pathEntr, Encoding.UTF8);
            // A plain substring test: any occurrence of the text Signature anywhere in the file
            // rejects it with -4, because the batch is signed further down.
            if (msgDados.Contains("Signature"))
            {
                cdResult = -4;
                msgResult = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return false;
            }

            //Troca body e namespace no XML para envio
            msgDados = msgDados.Replace("<EnviarLoteRpsEnvio", "<EnviarLoteRpsSincronoEnvio").Replace("</EnviarLoteRpsEnvio>", "</EnviarLoteRpsSincronoEnvio>");
            // The previous statement renames the unprefixed root tags; this one does the same for
            // the ns4-prefixed form and also swaps the namespace and schemaLocation to the
            // synchronous ones, so the Jundiaí validation below looks for the synchronous
            // namespace.
            msgDados = msgDados.Replace("<ns4:EnviarLoteRpsEnvio", "<ns4:EnviarLoteRpsSincronoEnvio").Replace("</ns4:EnviarLoteRpsEnvio>", "</ns4:EnviarLoteRpsSincronoEnvio>").Replace("http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd", "http://www.giss.com.br/enviar-lote-rps-sincrono-envio-v2_04.xsd").Replace("../Schemas_XSD_Servicos_Prestados/v2_04/enviar-lote-rps-envio-v2_04.xsd", "../Schemas_XSD_Servicos_Prestados/v2_04/enviar-lote-rps-sincrono-envio-v2_04.xsd");

            //Assina o arquivo XML do RPS
            AssinaXML axmlrps = new AssinaXML();

            // City 3533403 signs by Id: both Ids are read from xDoc, parsed before any signature
            // is added, and each signature is skipped when its element has no Id attribute. Other
            // cities sign the RPS with AssinarXMLAddAposElemento and then the whole batch with an
            // empty Id and tag.
            if (cdMunic == "3533403")
            {
                // carregando XML como "XDocument"
                XDocument xDoc = XDocument.Load(new StringReader(msgDados));
                // declarando o namespace
                XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
                // buscando o atributo "id" de cada tag que será assinada

                // assinando tag Rps
                string idRPS = xDoc.Descendants(ns + "InfDeclaracaoPrestacaoServico").FirstOrDefault()?.Attribute("Id")?.Value;

                if (!string.IsNullOrEmpty(idRPS))
                {
                    msgDados = axmlrps.AssinarURINoEspecifico(msgDados, idRPS, certif, "InfDeclaracaoPrestacaoServico", // Tag a ser rejeitada o erro de Id
                        out cdResult, out msgResult);
                    if (cdResult != 0)
                        return false;
                }

                // assinando tag LoteRps
                idRPS = xDoc.Descendants(ns + "LoteRps").FirstOrDefault()?.Attribute("Id")?.Value;

                // The batch signature is applied to the string that already carries the RPS
                // signature, so the order RPS first, then LoteRps, is kept.
                if (!string.IsNullOrEmpty(idRPS))
                {
                    msgDados = axmlrps.AssinarURINoEspecifico(msgDados, idRPS, certif, "", // Não passa a tag pois a assinatura é feita apenas em uma tag por vez
                        out cdResult, out msgResult);
                    if (cdResult != 0)
                        return false;
                }
                
            }
            else
            {
                //Assina o RPS, ou seja, a tag InfDeclaracaoPresrticacaoServico, obtendo a string XML com assinatura individual do RPS
                msgDados = axmlrps.AssinarXMLAddAposElemento(msgDados, "InfDeclaracaoPrestacaoServico", //A tag "InfDeclaracaoPrestacaoServico" é assinada
                    certif, out cdResult, out msgResult);
                if (cdResult != 0)
                    return false;

                //De novo obtém todo o lote de RPS incluindo agora o RPS assinado,  obtendo agora a string do XML com assinatura individual do lote
                msgDados = axmlrps.AssinarURINoEspecifico(msgDados, "", certif, "",
                    out cdResult, out msgResult);
                if (cdResult != 0)
                    return false;
            }

            //Valida XML de Lote de Envio contra o XSD ( xsi:schemaLocation="http://www.abrasf.org.br/nfse.xsd enviar-lote-rps-envio-v2_04.xsd" )

            string nmspace = "http://www.abrasf.org.br/nfse.xsd";
            // The default namespace is the nfse.xsd one; only Jundiaí with 2.04 switches to the
            // synchronous namespace, matching the rename done before signing.
            string pathXSD = string.Empty;
            // BaseDirectory ends with a separator, so GetDirectoryName returns that same directory
            // without it, e.g. C:\app\ gives C:\app, which is why each schema path below starts
            // with a backslash.
            var schema = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory).ToString();
            // versao was trimmed, so " 2.04 " selects 2.04; any other text, including 2.01 or 204,
            // ends the call with -12 before anything is sent.
            switch (versao)
            {
                case "2.03":
                    pathXSD = schema + @"\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd";
                    break;
                case "2.04":
                    if (cdMunic == "3525904") // Jundiai
                    {
                        pathXSD = schema + @"\NFSe_Util\NFSe_Schemas\2.04\Giss\enviar-lote-rps-sincrono-envio-v2_04.xsd";
                        nmspace = "http://www.giss.com.br/enviar-lote-rps-sincrono-envio-v2_04.xsd";
                    }
                    else if (cdMunic == "3530805" || cdMunic == "3522604")
                    {
                        // Two city codes share the Mogi Mirim schema; they keep the default
                        // namespace.
                        pathXSD = schema + @"\NFSe_Util\NFSe_Schemas\2.04\MogiMirim\schema_2.04_MogiMirim.xsd";
                    }
                    else
                    {
                        pathXSD = schema + @"\NFSe_Util\NFSe_Schemas\2.04\v2.04_Padrao.xsd";
                    }

                    break;
                default:
                    cdResult = -12;
                    msgResult = "Erro, versão informada não suportada.";
                    return false;
            }

            // Validation runs on the signed string; on failure msgResult and cdResult come from
            // ValidaXMLSchema.
            if (!ManipulaXML.ValidaXMLSchema(pathXSD, nmspace, msgDados, out msgResult, out cdResult))
                return false;

            //Envia o XML assinado e validado para o WS
            Servicos svcs = new Servicos();
            // retSoapEnviada receives what was sent and the return value is the raw reply; when
            // the reply is empty, the msgResult and cdResult set by this call are what the caller
            // sees.
            retSoapReceb = svcs.NFSerecepcaoRpsSincrono(cdMunic, msgDados, out msgResult, out cdResult, out retSoapEnviada, versao, amb, px, usu, pw, certif);

            if (string.IsNullOrEmpty(retSoapReceb))
            {
                return false;
            }

            //Trata String XML de retorno do servidor
            string msgDecod = TrataRetornoEnviaLoteRPSv203SSincrono(retSoapReceb, out lsNFSe, out lsMsgAlertaRet, out lsMsgRet, out lsMsgRetLote, out dtReceb, out prot, out nrNFSe);

            // msgResul only holds the write messages; it is not copied into msgResult.
            string msgResul;
            // The file at pathRet gets msgDecod, the reply without its SOAP envelope, or the raw
            // reply when no envelope was found; a failed write sets cdGrav to -2 and returns false
            // even though the service already answered.
            if (!string.IsNullOrEmpty(pathRet))
            {
                //Salva arquivo temporário de retWS.xml
                if (!ManipulaArquivo.gravarArquivo(out msgResul, msgDecod, pathRet))
                {
                    cdGrav = -2;
                    return false;
                }
            }

            // When an invoice comes back, the protocol and number are taken from InfNfse of the
            // first one (lsNFSe lists several as "A|B|"), and the signed batch replaces the input
            // file. The result of that write is not checked.
            if (lsNFSe != "")
            {
                cdResult = 5000;
                msgResult = "NFSe gerada com sucesso.";
                ManipulaArquivo.gravarArquivo(out msgResul, msgDados, pathEntr);
                string primeiraNFSe = lsNFSe.Split('|')[0];
                prot = ManipulaXML.BuscaConteudoTag(primeiraNFSe, "CodigoVerificacao", "InfNfse");
                nrNFSe = ManipulaXML.BuscaConteudoTag(primeiraNFSe, "Numero", "InfNfse");
            }
            else
            {
                // The reply's NumeroLote is the batch's, not a note's.
                nrNFSe = "";
            }
            // This check sets the final code: 0 when a receipt date or verification code was
            // found, otherwise -7, so the 5000 set for a returned invoice is replaced either way.
            // Both outcomes return true.
            if (!string.IsNullOrEmpty(dtReceb) || !string.IsNullOrEmpty(prot))
            {
                cdResult = 0;
                msgResult = "NFS-e emitida com sucesso.";
            }
            else
            {
                cdResult = -7;
                msgResult = "Erro ao processar a solicitação.";
            }

            return true;
        }

        /// <summary>
        /// Returns true when a check fails, with the reason in msgResultado, and the caller stops
        /// on true. Checks in order: input path given, input file exists, directory of the optional
        /// return path exists, environment in range.
        /// </summary>
        private bool ValidaEnviaLoteRPSv203SSincrono(string NOME_FUNCAO, string arquivoEntrada, int tpAmbiente, ref string msgResultado, string pathArqRetorno)
        {
            if (string.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!File.Exists(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            if (!String.IsNullOrEmpty(pathArqRetorno))
            {
                if (!Directory.Exists(Path.GetDirectoryName(pathArqRetorno)))
                {
                    msgResultado = NOME_FUNCAO + "local informado, " + pathArqRetorno + ", não é válido. Verifique se o caminho é válido!";
                    return true;
                }
            }

            // Accepted values run from Producao to HomologacaoAssistida inclusive, compared as the
            // enum's integer values.
            if ((tpAmbiente > (int)EmissorNFSe.tpAmb.HomologacaoAssistida) || (tpAmbiente < (int)EmissorNFSe.tpAmb.Producao))
            {
                msgResultado = NOME_FUNCAO + "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente.ToString() + ").";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Strips the SOAP envelope, reads three header fields of the batch reply, and builds
        /// pipe-joined lists of CompNfse contents and of Codigo|Mensagem pairs. If no envelope is
        /// found, or neither result element yields content, the raw text is returned and every
        /// output stays empty.
        /// </summary>
        private string TrataRetornoEnviaLoteRPSv203SSincrono(string XMLret, out string listaNFSe, out string msgAlertaRetorno, out string listaMsgRetorno, out string listaMSgRetornoLote, out string dtRecebimento, out string protocolo, out string nrLote)
        {
            listaNFSe = string.Empty;
            msgAlertaRetorno = string.Empty;
            listaMsgRetorno = string.Empty;
            listaMSgRetornoLote = string.Empty;
            dtRecebimento = string.Empty;
            protocolo = string.Empty;
            nrLote = string.Empty;

            var respostaXmlSoap = string.Empty;
            
            // A case-sensitive text test; the two result element names cover two reply shapes and
            // are tried in this order.
            if (XMLret.IndexOf("Envelope") > -1) // Se o retorno contiver o conteúdo de SOAP Envelope, então será removido para trazer o conteúdo de retorno desejado.
            {
                respostaXmlSoap = ManipulaXML.RemoveEnvelope(XMLret, "EnviarLoteRpsSincronoResult");

                if (respostaXmlSoap == string.Empty)
                {
                    respostaXmlSoap = ManipulaXML.RemoveEnvelope(XMLret, "RecepcionarLoteRpsSincronoResponse");
                }
            }

            if (string.IsNullOrEmpty(respostaXmlSoap))
            {
                return XMLret;
            }

            XMLret = respostaXmlSoap;

            var sbListaMensagens = new StringBuilder();

            // Each value is looked up inside EnviarLoteRpsSincronoResposta; NumeroLote leaves
            // through nrLote, which the caller receives in nrNFSe.
            nrLote = ManipulaXML.BuscaConteudoTag(XMLret, "NumeroLote", "EnviarLoteRpsSincronoResposta");
            dtRecebimento = ManipulaXML.BuscaConteudoTag(XMLret, "DataRecebimento", "EnviarLoteRpsSincronoResposta");
            protocolo = ManipulaXML.BuscaConteudoTag(XMLret, "Protocolo", "EnviarLoteRpsSincronoResposta");

            // Lista NFSe
            XmlDocument xml = new XmlDocument();
            // LoadXml throws XmlException on a malformed reply; nothing here or in
            // EnviarLoteRPSv203Sincrono catches it, so it propagates to the caller.
            xml.LoadXml(XMLret);
            XmlNodeList retorno = xml.GetElementsByTagName("CompNfse");

            sbListaMensagens.Clear();

            // InnerXml keeps each CompNfse's children without the wrapper; a single CompNfse is
            // stored with no separator.
            foreach (XmlElement item in retorno)
            {
                sbListaMensagens.Append(item.InnerXml);
                if (retorno.Count > 1)
                {
                    sbListaMensagens.Append("|");
                }
            }

            listaNFSe = sbListaMensagens.ToString();

            // Lista de erros 
            retorno = null;
            // GetElementsByTagName matches the qualified name anywhere in the reply, so only
            // elements written exactly as MensagemRetorno are collected.
            retorno = xml.GetElementsByTagName("MensagemRetorno");

            sbListaMensagens.Clear();
            foreach (XmlElement item in retorno)
            {
                // Each message adds Codigo|Mensagem: two messages give E1|M1|E2|M2|, while a
                // single one gives E1|M1 with no trailing separator. The text ends up in
                // lsMsgRetLote for the caller.
                sbListaMensagens.Append(ManipulaXML.BuscaConteudoTag(item.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(item.OuterXml, "Mensagem", "MensagemRetorno"));

                if (retorno.Count > 1)
                {
                    sbListaMensagens.Append("|");
                }
            }

            listaMSgRetornoLote = sbListaMensagens.ToString();

            // The returned string is the reply without its envelope, which the caller writes to
            // pathRet.
            return XMLret;
        }
    }
}
