/*
 * Looks up the web-service URL and call settings for a municipality and environment in the
 * wsNFSE.xml file under the application folder. The inputs are checked first. The file is then
 * loaded through a reader that validates it against wsNFSE.xsd. The matching municipality entry
 * supplies the SOAP version, timeout, certificate-check flag and the URL for the requested
 * service. The return value is a status code, 0 on success, and msgResultado describes it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace NFSeGarlerex.Ferramentas
{
    class PegaEnderecoWS
    {
        /// <summary>
        /// The out values start at defaults (timeout 180000, SOAP 1.1, certificate check on) and
        /// keep them on every error return. Codes: 5607 bad municipality, 5201 bad environment,
        /// 5204 file missing, 5203 no URL found, 5202 error while loading or reading entries, 5205
        /// error preparing the reader.
        /// </summary>
        internal static int PegarEnderecoWS
            (
                string cdMunicipio,  int tpAmb, string ws,
                out string URL, out string msgResultado, out string timeOut,out string soapVersion, out bool validaCertificadoWS
            )
        {
            #region Variáveis para VALIDAR arquivo wsNFSE.xml
            URL = "";
            timeOut = "180000";
            soapVersion = "1.1";
            msgResultado = "";
            validaCertificadoWS = true;
            #endregion

            // The code is rejected only if it is neither a substring of the fixed list nor seven
            // characters long after trimming. An empty code is found at index 0 and passes.
            if (("1111111%2222222%3333333%4444444%5555555%6666666%7777777%8888888%9999999".IndexOf(cdMunicipio) < 0) && (cdMunicipio.Trim().Length != 7))
            {
                //Erro: O código do município não é válido:
                msgResultado = "Erro: O código do município não é válido: (" + cdMunicipio + ")";
                return 5607;
            }

            if (tpAmb != (int)EmissorNFSe.tpAmb.Producao && tpAmb != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                //Erro: O código do ambiente informado não é válido
                msgResultado = "Erro: O código do ambiente informado não é válido: (" + tpAmb.ToString() + ") Informe 1-produção ou 2-homologação.";
                return 5201;
            }

            //Início - Controle de Path / Windows Client / Asp.Net
            string appPath = "";
            // BaseDirectory is tried first; if that throws, the executable's folder is used
            // instead.
            try
            {
                //Windows Client
                appPath = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory).ToString();
            }
            catch
            {
                //Asp.Net
                appPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath).ToString();
            }
            //Fim - Controle de Path / Windows Client / Asp.Net

            //Início - Localiza a URL do município no webservice no arquivo wsNFSE.xml
            if (File.Exists(appPath + @"\NFSE_Util\NFSE_URL\wsNFSE.xml"))
            {
                //Valida o XML de todos os webservices
                XmlReaderSettings xmlSchemaValidator = new XmlReaderSettings();
                try
                {
                    // A missing or invalid schema file throws here, and the outer catch reports it
                    // as 5205.
                    xmlSchemaValidator.Schemas.Add(null, appPath + @"\NFSE_Util\NFSE_URL\wsNFSE.xsd");
                    xmlSchemaValidator.ValidationType = ValidationType.Schema;

                    XmlReader reader = XmlReader.Create(appPath + @"\NFSE_Util\NFSE_URL\wsNFSE.xml", xmlSchemaValidator);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = false;
                    try
                    {
                        doc.Load(reader);

                        // Each child of the first WS element is one municipality entry, and its
                        // first child holds the code. The loop does not stop on a match, so if a
                        // code appears twice the last entry wins.
                        foreach (XmlNode node in doc.GetElementsByTagName("WS").Item(0).ChildNodes)
                        {
                            //Caso encontre o município
                            if (node.FirstChild.InnerText == cdMunicipio)
                            {
                                soapVersion = node["soapVersion"].InnerText;
                                timeOut = node["timeOut"].InnerText;
                                validaCertificadoWS = (node["validaCertificadoWS"].InnerText.Trim().ToUpper() == "TRUE");

                                //Localiza a url de produção ou de homologação
                                if (tpAmb == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                                {
                                    // The child element named by ws must exist under homologacao
                                    // or producao. Otherwise indexing gives null, the InnerText
                                    // access throws, and the result is 5202.
                                    URL = node["homologacao"][ws].InnerText;
                                }
                                else if (tpAmb == (int)EmissorNFSe.tpAmb.Producao)
                                {
                                    URL = node["producao"][ws].InnerText;
                                }
                                else
                                {
                                    URL = string.Empty;
                                }
                            }
                        }

                        //Verifica se alguma erro ocorreu na localiação do município (URL for nulo)
                        if (URL == "")
                        {
                            // URL stays empty when no entry matched, or when the matched entry's
                            // URL text is empty.
                            msgResultado = "Erro: URL do o município '" + cdMunicipio + "' inexistente para o ambiente informado '" + tpAmb.ToString() + "'. Verifique se existe atualização do arquivo wsNFSE.xml disponível.";
                            return 5203;
                        }
                        else
                        {
                            msgResultado = "ok";
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        msgResultado = "Erro: Ocorreu um erro de validação do XML do arquivo wsNFSE.xml: " + ex.Message;
                        return 5202;
                    }
                    finally
                    {
                        // The reader is closed on every path, including the returns inside the
                        // try.
                        reader.Close();
                    }
                }
                catch (Exception ex)
                {
                    msgResultado = "Erro: Ocorreu um erro inesperado no processamento da URL do município '" + cdMunicipio + "': " + ex.Message;
                    return 5205;
                }
            }
            else
            {
                //Erro: URL do ws não localizada no arquivo wsNFSE.XML
                msgResultado = "Erro: URL do ws não localizada no arquivo wsNFSE.XML: (" + appPath + @"\NFSE_Util\NFSE_URL)";
                return 5204;
            }
        }
    }
}
