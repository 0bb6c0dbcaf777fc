/*
 * Sends an RPS lot asynchronously: it checks the licence, resolves a certificate, validates the
 * arguments and the file, signs the lot, validates it against an XSD, posts it through
 * Servicos.NFSerecepcaoRps and parses the reply into out values. Each failure stops the chain and
 * returns "" with cdResultado set: -5 for bad arguments, -4 for an already signed or wrong-root
 * file, -6 for no reply, -11 for an unreadable reply, or otherwise the code from the licence,
 * certificate, signing or schema call. Success (5000) is judged by whether the reply carries a
 * receipt date or protocol; otherwise the call reports -7. Codes 3518800 and 3525904 get two
 * signatures of their own and their own schema, and all others go through the general signer.
 */
using System;
using System.Linq;
using System.Xml;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    internal class EnviaLoteRPSv203
    {
        /// <summary>
        /// Every out value is preset, so each early return leaves them defined. cdResultado and
        /// msgResultado are then rewritten by each step that is called, so their final values come
        /// from the last step reached.
        /// </summary>
        internal string EnviarLoteRPSv203Assinc(string cdMunicipio, string certificado, int tpAmbiente, string versaoDados, string arquivoEntrada, string arquivoResposta, out int cdResultado, out string msgResultado, string CNPJPrestador, out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno, out string msgResultGravacao, out int cStatGravacao, string proxy, string usuario, string senha, string licencaDll)
        {
            NFSe_Util.Util objUtil = new NFSe_Util.Util();

            cdResultado = 0;
            dtRecebimento = "";
            listaMensagemRetorno = "";
            msgResultado = "";
            protocolo = "";

            nrLote = "";
            msgResultGravacao = "";
            cStatGravacao = 0;


            arquivoEntrada = arquivoEntrada.Trim();
            licencaDll = licencaDll.Trim();
            certificado = certificado.Trim();
            CNPJPrestador = TrataDados.TratarCNPJCPF(CNPJPrestador);


            // On failure the licence message is prefixed with the function name, and the licence
            // check's own cdResultado is kept.
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, true, CNPJPrestador))
            {
                msgResultado = "NFSeEnviaLoteRPSv203:  " + msgResultado;
                return "";
            }

            // With no certificate given, one is taken from the store, and its Subject is then
            // passed to every later signing and send call. A cdResultado of -1 from that lookup
            // ends the call.
            if (string.IsNullOrEmpty(certificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 PegCertificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado);
                if (cdResultado == -1)
                {
                    return "";
                }

                certificado = PegCertificado.Subject;
            }

            // The helper returns true when a check fails, so true here means stop with -5 and the
            // helper's message.
            if (ValidaRPSv203Assinc("NFSeEnviaLoteRPSv203: ", arquivoEntrada, arquivoResposta, tpAmbiente, ref msgResultado))
            {
                cdResultado = -5;
                return "";
            }

            String xml = System.IO.File.ReadAllText(arquivoEntrada);
            // Any occurrence of the text Signature, in a tag or in data, marks the file as signed,
            // because this method signs the lot itself below.
            if (xml.Contains("Signature"))
            {
                cdResultado = -4;
                msgResultado = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return "";
            }
            else if (!xml.Contains("<EnviarLoteRpsEnvio") && !xml.Contains("<p:EnviarLoteRpsEnvio"))
            {
                // The root check is a substring test for either the unprefixed or the p:-prefixed
                // EnviarLoteRpsEnvio opening tag.
                cdResultado = -4;
                msgResultado = "O arquivo XML informado não é válido. Favor gerar novamente o XML antes de realizar o envio";
                return "";
            }

            String arquivoXSD = "";
            // GetDirectoryName drops the trailing separator of the base directory, so the schema
            // paths below add their own leading backslash.
            string localWork = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory).ToString();
            // Only the exact string "2.04" selects a 2.04 schema. Any other versaoDados, including
            // "2.03" or "", uses the 2.03 schema.
            if (versaoDados == "2.04")
            {
                if (cdMunicipio == "3518800" || cdMunicipio == "3525904")
                {
                    arquivoXSD = localWork + "\\NFSe_Util\\NFSe_Schemas\\2.04\\GissOnline\\enviar-lote-rps-envio-v2_04.xsd";
                }
                else
                {
                    arquivoXSD = localWork + "\\NFSe_Util\\NFSe_Schemas\\2.04\\v2.04_Padrao.xsd";
                }
            }
            else
            {
                arquivoXSD = localWork + "\\NFSe_Util\\NFSe_Schemas\\2.03\\nfse_v2-03-2016.xsd";
            }

            // Outside GISS, which signs below, the lot is signed here in either version.
            if (cdMunicipio != "3518800" && cdMunicipio != "3525904")
            {
                // The general signer reports success as 5300; any other code returns with its
                // message.
                xml = objUtil.Assinar(xml, "", "", certificado, out cdResultado, out msgResultado);
                if (cdResultado != 5300)
                {
                    return "";
                }
            }

            // For these two codes the Ids are read from doc, which is parsed once from the
            // unsigned text. Two signatures are then added in turn, first over
            // InfDeclaracaoPrestacaoServico and then over LoteRps, each applied to the text
            // returned by the step before. Only the first matching element is used, and a missing
            // Id skips that signature without error.
            if (cdMunicipio == "3518800" || cdMunicipio == "3525904")
            {
                // Carrega o XML
                var doc = System.Xml.Linq.XDocument.Load(new System.IO.StringReader(xml));

                // Define o namespace usado na tag assinada
                var ns = (System.Xml.Linq.XNamespace)"http://www.giss.com.br/tipos-v2_04.xsd";

                // Busca a tag <InfDeclaracaoPrestacaoServico> e pega o valor do atributo Id
                var id = doc.Descendants(ns + "InfDeclaracaoPrestacaoServico")
                            ?.FirstOrDefault()?.Attribute("Id")?.Value;

                AssinaXML Assina = new AssinaXML();

                if (!string.IsNullOrEmpty(id))
                {
                    // This signer reports success as 0, not 5300.
                    xml = Assina.AssinarURINoEspecifico(xml, id, certificado, "InfDeclaracaoPrestacaoServico", out cdResultado, out msgResultado);
                    if (cdResultado != 0)
                    {
                        return "";
                    }
                }

                // Busca a tag <LoteRps> e pega o valor do atributo Id
                var ns2 = (System.Xml.Linq.XNamespace)"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd";

                id = doc.Descendants(ns2 + "LoteRps")
                            ?.FirstOrDefault()?.Attribute("Id")?.Value;

                

                if (!string.IsNullOrEmpty(id))
                {
                    xml = Assina.AssinarURINoEspecifico(xml, id,certificado,"",out cdResultado, out msgResultado);
                    if (cdResultado != 0)
                    {
                        return "";
                    }
                }

                // Validation in both branches runs on the signed text, not on the file as read.
                if (!ManipulaXML.ValidaXMLSchema(arquivoXSD, "http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd", xml, out msgResultado, out cdResultado))
                {
                    return "";
                }
            }
            else if (!ManipulaXML.ValidaXMLSchema(arquivoXSD, "http://www.abrasf.org.br/nfse.xsd", xml, out msgResultado, out cdResultado))
            {
                return "";
            }

            string XMLRetorno;
            Servicos objServicos = new Servicos();
            // The signed lot is sent. The service call overwrites cdResultado and msgResultado,
            // and those values steer the file writes below.
            XMLRetorno = objServicos.NFSerecepcaoRps(cdMunicipio, xml, out msgResultado, out cdResultado, certificado, versaoDados, tpAmbiente, proxy, usuario, senha, licencaDll);
            // A null or empty reply is reported as -6, whatever code the service call set.
            if (String.IsNullOrEmpty(XMLRetorno))
            {
                cdResultado = -6;
                msgResultado = "Webservice não respondeu.";
                return "";
            }
            try
            {
                TrataRetornoRPSv203Assin(XMLRetorno, out listaMensagemRetorno, out dtRecebimento, out protocolo, out nrLote);
            }
            catch (XmlException)
            {
                // A reply that is not XML, or an envelope with no body, can't be read.
                cdResultado = -11;
                msgResultado = "Erro ao tratar retorno do webservice.";
                return "";
            }

            // When the service call reported 0, the reply goes to arquivoResposta and the signed
            // lot overwrites arquivoEntrada; the message from that second write is discarded.
            if (cdResultado == 0)
            {
                msgResultGravacao = "Arquivo de resposta não salvo.";
                cStatGravacao = -9;
                if (!ManipulaArquivo.gravarArquivo(out msgResultGravacao, XMLRetorno, arquivoResposta))
                {
                    cStatGravacao = -2;
                }
                else
                {
                    cStatGravacao = 0;
                    msgResultGravacao = "Arquivo de resposta salvo com sucesso.";
                }

                string msgResultGravacao2;
                ManipulaArquivo.gravarArquivo(out msgResultGravacao2, xml, arquivoEntrada);
            }

            // Success is judged from the reply, not from cdResultado. A receipt date or a protocol
            // gives 5000 and writes the reply to arquivoResposta, repeating the write above when
            // the service code was 0.
            if (dtRecebimento != "" || protocolo != "")
            {
                cdResultado = 5000;
                msgResultado = "Lote enviado com sucesso.";

                //Salvar XML -->
                msgResultGravacao = "Arquivo não salvo.";
                cStatGravacao = -9;
                if (ManipulaArquivo.gravarArquivo(out msgResultGravacao, XMLRetorno, arquivoResposta))
                {
                    cStatGravacao = 0;
                    msgResultGravacao = "Arquivo salvo com sucesso.";
                }
                //<-- Salvar XML
            }
            else
            {
                // With neither value the call reports -7 but still returns the reply, so the
                // caller can read listaMensagemRetorno and the raw XML.
                cdResultado = -7;
                msgResultado = "Erro ao enviar o RPS.";
            }

            return XMLRetorno;
        }


        /// <summary>
        /// Runs its checks in order and stops at the first failure, returning true with
        /// msgResultado prefixed by NOME_FUNCAO. tpAmbiente must lie between Producao and
        /// HomologacaoAssistida inclusive.
        /// </summary>
        private bool ValidaRPSv203Assinc(string NOME_FUNCAO, string arquivoEntrada, string arquivoResposta, int tpAmbiente, ref string msgResultado)
        {
            // Verificando o preenchimento das variáveis //
            if (String.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!System.IO.File.Exists(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            if (String.IsNullOrEmpty(arquivoResposta))
            {
                msgResultado = NOME_FUNCAO + "o caminho do arquivo de resposta é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (tpAmbiente > (int)EmissorNFSe.tpAmb.HomologacaoAssistida || tpAmbiente < (int)EmissorNFSe.tpAmb.Producao)
            {
                msgResultado = NOME_FUNCAO + "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente + ").";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unwraps a SOAP reply, reads the lot number, receipt date and protocol, then joins every
        /// MensagemRetorno into one pipe-separated string. It throws XmlException when the
        /// unwrapped text is not well-formed XML.
        /// </summary>
        private void TrataRetornoRPSv203Assin(string XMLret, out string listaMsgRetorno, out string dtRecebimento, out string protocolo, out string nrLote)
        {
            listaMsgRetorno = "";
            dtRecebimento = "";
            protocolo = "";

            if (XMLret.IndexOf("Envelope") > -1)
            {
                // The result element is tried first and the response element second. If both come
                // back empty, the text becomes empty and LoadXml below throws.
                String retornoServico = ManipulaXML.RemoveEnvelope(XMLret, "RecepcionarLoteRpsResult");
                if (retornoServico == String.Empty)
                {
                    retornoServico = ManipulaXML.RemoveEnvelope(XMLret, "RecepcionarLoteRpsResponse");
                }
                XMLret = retornoServico;
                // Only ns2 and ns3 prefixes are removed from tags; for example, <ns2:Protocolo>
                // becomes <Protocolo>, so the unprefixed lookups below match. Other prefixes stay.
                XMLret = XMLret.Replace("</ns2:", "</").Replace("<ns2:", "<");
                XMLret = XMLret.Replace("</ns3:", "</").Replace("<ns3:", "<");
            }

            var sb = new System.Text.StringBuilder();
            nrLote = ManipulaXML.BuscaConteudoTag(XMLret, "NumeroLote", "EnviarLoteRpsResposta");
            dtRecebimento = ManipulaXML.BuscaConteudoTag(XMLret, "DataRecebimento", "EnviarLoteRpsResposta");
            protocolo = ManipulaXML.BuscaConteudoTag(XMLret, "Protocolo", "EnviarLoteRpsResposta");

            XmlDocument xmlDocRetEnviar = new XmlDocument();
            // No external resources are resolved while parsing. LoadXml throws on a reply that is
            // not well-formed, and the caller catches it.
            xmlDocRetEnviar.XmlResolver = null;
            xmlDocRetEnviar.LoadXml(XMLret);
            // GetElementsByTagName matches the qualified name, so only unprefixed MensagemRetorno
            // elements are found.
            XmlNodeList nodeListMsgRetorno = xmlDocRetEnviar.GetElementsByTagName("MensagemRetorno");
            sb.Clear();
            foreach (XmlElement node in nodeListMsgRetorno)
            {
                // Each message gives Codigo|Mensagem|Correcao|ContextoTecnico. With more than one
                // message a pipe follows every entry, the last included, so two messages give
                // A|B|C|D|E|F|G|H| while one gives A|B|C|D.
                sb.Append(ManipulaXML.BuscaConteudoTag(node.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(node.OuterXml, "Mensagem", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(node.OuterXml, "Correcao", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(node.OuterXml, "ContextoTecnico", "MensagemRetorno"));
                if (nodeListMsgRetorno.Count > 1)
                {
                    sb.Append(@"|");
                }
            }
            // With no messages, listaMsgRetorno keeps its empty preset.
            if (nodeListMsgRetorno.Count > 0)
            {
                listaMsgRetorno = sb.ToString();
            }
        }
    }
}
