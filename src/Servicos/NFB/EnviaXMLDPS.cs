using NFSeGarlerex.Ferramentas;
using NFSeGarlerex.Servicos.ABRASF2_03;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace NFSeGarlerex.Servicos.NFB
{
    /// <summary>
    /// Signs a national-standard DPS file, sends it to the municipal REST endpoint and saves the
    /// returned NFS-e. Result codes used here: 0 success, -1 certificate not found, -4 file
    /// already signed, -5 failed validation, -6 request failed or no lot entry in the reply, -7
    /// service rejected the DPS, -9999 exception during the request.
    /// </summary>
    class EnviaXMLDPS
    {
        /// <summary>
        /// Método utilizado para enviar o XML da DPS da NFS-e Padrão Nacional
        /// </summary>
        /// <param name="pathXmlEnvio">caminho e nome do arquivo xml da DPS</param>
        /// <param name="certificado">certificado a ser utilizado (PEM ou PFX)</param>
        /// <param name="tpAmbiente">ambiente (1-produção / 2-homologação</param>
        /// <param name="licencaDll">licenca da DLL (a quantidade impacta na quantidade de emissões por mês)</param>
        /// <param name="DirGravaXML">caminho onde a NFS-e será salva</param>
        /// <param name="versaoDados">versao do xml da informe - ex: "2.0"</param>
        /// <param name="msgDados">retorna a DPS enviada em GZIP64-BASE utilizada no WS</param>
        /// <param name="msgResultado">mensagem do retorna resultado do envio</param>
        /// <param name="cdResultado">código do resultando, se negativo tem erro</param>
        /// <param name="XMLNFSe">XML da NFS-e gerada</param>
        /// <param name="salvouXML">informa se o XML foi gravado na pasta configurada</param>
        /// <param name="retornoXMLWS">xml retornado pelo WS com os erros da solicitação</param>
        /// <param name="chDPS">id da DPS do XML enviado</param>
        /// <param name="chNFSe">chave de acesso da nota gerada</param>
        /// <param name="dhProcessamento">data e hora do processamento da nota</param>
        /// <param name="codAutenticidade">codigo de autenticidade retornado pela prefeitura</param>
        /// <param name="proxy">endereço do proxy para resolução de problemas de certificado</param>
        /// <param name="usuarioProxy">usuario para acesso ao proxy</param>
        /// <param name="senhaProxy">senha do usuário para acesso ao proxy</param>
        /// <returns>true/false</returns>
        internal bool EnviarXMLDPSRest(string cdMunicipio, string pathXmlEnvio, string certificado, int tpAmbiente, string DirGravaXML, string licencaDll,
                                       string versaoDados, out string msgDados, out string msgResultado, out int cdResultado, out string XMLNFSe, out bool salvouXML, out string retornoXMLWS,
                                       out string chDPS, out string chNFSe, out string dhProcessamento, out string codAutenticidade, string proxy, string usuarioProxy, string senhaProxy)
        {
            // Every out value starts empty, so callers get empty strings rather than null on any
            // early return.
            salvouXML = false;
            msgResultado = string.Empty;
            msgDados = string.Empty;
            retornoXMLWS = string.Empty;
            XMLNFSe = string.Empty;
            chDPS = string.Empty;
            chNFSe = string.Empty;
            dhProcessamento = string.Empty;
            codAutenticidade = string.Empty;

            cdResultado = 0;

            // These four strings must not be null. Trim on null throws before any result code is
            // set. usuarioProxy and senhaProxy are not trimmed.
            pathXmlEnvio = pathXmlEnvio.Trim();
            certificado = certificado.Trim();
            DirGravaXML = DirGravaXML.Trim();
            proxy = proxy.Trim();
            

            #region Pré-requisitos
            if (string.IsNullOrEmpty(pathXmlEnvio))
            {
                msgResultado = "Erro: o caminho do arquivo de envio é obrigatório. Verifique a chamada da função.";
                cdResultado = -5;
                return false;
            }


            if (!File.Exists(pathXmlEnvio))
            {
                msgResultado = "Erro: o arquivo de envio, " + pathXmlEnvio + ", não foi localizado. Verifique se o caminho é válido!";
                cdResultado = -5;
                return false;
            }

            string xml = File.ReadAllText(pathXmlEnvio);

            // The provider's CNPJ is read from under "prest", with CPF as the fallback. The value
            // feeds both the licence check and the 11/14 length rule.
            string CNPJCPFPrestador = ManipulaXML.BuscaConteudoTag(xml, "CNPJ", "prest");

            if (CNPJCPFPrestador == string.Empty)
            {
                CNPJCPFPrestador = ManipulaXML.BuscaConteudoTag(xml, "CPF", "prest");
            }

            if (!ValidaLicenca.ValidarLicenca(licencaDll, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, consultaWS: true, cnpjCpf: CNPJCPFPrestador))
            {
                return false;
            }
            #endregion

            #region Validações - Certificado

            // An empty certificate means one is chosen from the Windows store. The ref argument
            // receives the choice, and only -1 is treated as failure.
            if (string.IsNullOrEmpty(certificado))
            {
                _ = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado);
                if (cdResultado == -1)
                {
                    return false;
                }
            }

            #endregion

            #region Validações - Lote
            // This returns true when a check fails, the reverse of a usual validator.
            if (ValidarEnviarXMLDPSRest(CNPJCPFPrestador, pathXmlEnvio, tpAmbiente, DirGravaXML, out msgResultado))
            {
                cdResultado = -5;
                return false;
            }

            // Any occurrence of the text "Signature" blocks the send, because Assinar would
            // otherwise add a second signature.
            if (xml.Contains("Signature"))
            {
                cdResultado = -4;
                msgResultado = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return false;
            }

            // Only São Pedro (3550407) has an address below: any other municipality stops here,
            // before the file is signed and overwritten.
            if (cdMunicipio != "3550407")
            {
                cdResultado = -5;
                msgResultado = "Erro: o município " + cdMunicipio + " não possui endereço para o envio da DPS.";
                return false;
            }
            #endregion

            //adicionar namespace padrão no xml
            xml = xml.Replace("<DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\"", "<DPS xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.sped.fazenda.gov.br/nfse\"");

            Assinatura assinatura = new Assinatura();

            xml = assinatura.Assinar(xml, "infDPS", "Id", certificado, out cdResultado, out msgResultado);
            if (cdResultado != 0)
            {
                return false;
            }

            // The signed XML overwrites the input file. Calling again with the same path then
            // stops at the "Signature" check with -4.
            if (!ManipulaArquivo.gravarArquivo(out msgResultado, xml, pathXmlEnvio))
            {
                return false;
            }

            //compactar DPS assinada
            CompactaGZip64Bits comp = new CompactaGZip64Bits();
            string GZipB64DPS = comp.CompactarGZip64Bits(xml);

            // Base64 text has no quotes or backslashes, so plain concatenation gives valid JSON: a
            // one-element array holding the compressed DPS.
            msgDados = "{ \"loteXmlGZipB64\" : [\"" + GZipB64DPS + "\"] }";

            try
            {
                // url is set only for municipality 3550407 with tpAmbiente 1 or 2.
                string url = string.Empty;
                if (cdMunicipio == "3550407") //São Pedro
                {
                    if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                    {
                        url = "https://nfse.saopedro.sp.gov.br/NFSe.Api/NotaNacional/EnviarSincrono";
                    }
                    else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                    {
                        url = "https://reformatributaria.cidade360.cloud/NFSe.Api.Teste/NotaNacional/EnviarSincrono";
                    }
                }

                X509Certificate2 certificadoX509 = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado);
                if (cdResultado == -1)
                {
                    return false;
                }

                Requisicao requisicao = new Requisicao();
                var response = requisicao.SendRequestRestSinc<ResultadoRequisicao>(url, msgDados, Requisicao.verbo.Post, proxy, usuarioProxy, senhaProxy, certificadoX509, out cdResultado, out msgResultado);
                // cdResultado holds the HTTP status: any other than 200, or a reply without a lot
                // entry, fails with -6 and that status.
                if (cdResultado != 200 || response?.lote == null || response.lote.Count == 0)
                {
                    msgResultado = "Erro: o webservice não devolveu o resultado do envio (HTTP " + cdResultado + " - " + msgResultado + ").";
                    cdResultado = -6;
                    return false;
                }

                DecompactaGZip64Bits decompac = new DecompactaGZip64Bits();
                // Success needs both a non-empty compressed payload and status "SUCESSO" on the
                // first lot entry.
                if (!string.IsNullOrEmpty(response.lote.FirstOrDefault().xmlGZipB64) && response.lote.FirstOrDefault().statusProcessamento == "SUCESSO")
                {
                    XMLNFSe = decompac.DecompactarGZip64Bits(response.lote.FirstOrDefault().xmlGZipB64);
                    // The file name is built from the access key: for key K it is
                    // DirGravaXML\K-NFSe.xml.
                    salvouXML = ManipulaArquivo.gravarArquivo(out msgResultado, XMLNFSe, DirGravaXML + "\\" + response.lote.FirstOrDefault().chaveAcesso + "-NFSe.xml");
                    cdResultado = 0;
                    msgResultado = "Web service consumido com sucesso.";

                    ManipulaArquivo.gravarArquivo(out msgResultado, xml, pathXmlEnvio);
                }

                // These are filled whatever the status, so the caller also gets the id and key of
                // a rejected DPS.
                chDPS = response.lote.FirstOrDefault().id;
                chNFSe = response.lote.FirstOrDefault().chaveAcesso;
                dhProcessamento = response.dataHoraProcessamento;
                codAutenticidade = response.lote.FirstOrDefault().codAutenticidade;


                // The whole response is serialized back to XML so that service errors reach the
                // caller in retornoXMLWS.
                XmlSerializer serializer = new XmlSerializer(typeof(ResultadoRequisicao));
                using (StringWriterUtf8 sw = new StringWriterUtf8())
                {
                    serializer.Serialize(sw, response);
                    retornoXMLWS = sw.ToString();
                }

                if (response.lote.FirstOrDefault().statusProcessamento != "SUCESSO")
                {
                    cdResultado = -7;
                    msgResultado = "Erro ao processar a solicitação. Verifiquei o parâmetro de erros.";
                    return false;
                }

                cdResultado = 0;
                msgResultado = "Web service consumido com sucesso.";
                return true;



            }
            catch (Exception e)
            {
                // Out values set before the exception keep their values.
                cdResultado = -9999;
                msgResultado = e.Message;
            }

            return false;
        }



        #region Métodos Privados
        /// <summary>
        /// Returns true and fills msgResultado when the input is invalid, and false when every
        /// check passes.
        /// </summary>
        private bool ValidarEnviarXMLDPSRest(string cnpjCpf, string pathXmlEnvio, int tpAmb, string pathGravaXML, out string msgResultado)
        {
            msgResultado = string.Empty;

            #region Validações Gerais
            if (string.IsNullOrEmpty(pathXmlEnvio))
            {
                msgResultado = "Erro: o caminho do arquivo de envio é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!File.Exists(pathXmlEnvio))
            {
                msgResultado = "Erro: o arquivo de envio, " + pathXmlEnvio + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            if (string.IsNullOrEmpty(pathGravaXML))
            {
                msgResultado = "Erro: é obrigatório informar o caminho do arquivo de resposta.";
                return true;
            }

            // Only the parent directory of pathGravaXML is checked for existence.
            if (!Directory.Exists(Path.GetDirectoryName(pathGravaXML)))
            {
                msgResultado = "Erro: o caminho, " + pathGravaXML + ", informado é inválido. Verifique o caminho informado!";
                return true;
            }

            // No digit cleanup happens here, so a punctuated CNPJ or CPF fails on length.
            if (cnpjCpf.Length != 11 && cnpjCpf.Length != 14)
            {
                msgResultado = "Erro: o CNPJ/CPF informado não é válido: (" + cnpjCpf + ")!";
                return true;
            }

            if (tpAmb != (int)EmissorNFSe.tpAmb.Producao && tpAmb != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                msgResultado = "Erro: ao obter o tipo do ambiente: (" + tpAmb.ToString() + ")!";
                return true;
            }
            #endregion


            return false;
        }



        #endregion

    }
}
