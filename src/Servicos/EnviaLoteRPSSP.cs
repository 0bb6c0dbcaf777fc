using NFSeGarlerex.Ferramentas;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NFSeGarlerex.Servicos
{
    /// <summary>
    /// Sends a batch to the municipality 3550308 service directly through its SOAP client instead
    /// of the util class.
    /// </summary>
    internal class EnviaLoteRPSSP
    {
        /// <summary>
        /// Envia o lote de RPS
        /// </summary>
        /// <param name="cdMunicipio">Código do município</param>
        /// <param name="certificado">Nome do certificado</param>
        /// <param name="tpAmbiente">Tapto AMbiente (1-Produção|2-Homologação)</param>
        /// <param name="versao">Versão do padão nacional</param>
        /// <param name="arquivoEntrada">Path do arquivo de entrada (XMl)</param>
        /// <param name="cdResultado">Código de retorno</param>
        /// <param name="msgResultado">Mensagem do imprevisto que ocorreu</param>
        /// <param name="CNPJPrestador">CNPJ Prestador</param>
        /// <param name="retChaveNFeRPS">strin retornada com a tag ChaveNFeRPS e conteudo</param>
        /// <param name="retAlertas">string retornada com a tag Alerta e conteudo</param>
        /// <param name="retErros">string retornada com a tag ERRO e conteudo </param>
        /// <param name="retSucesso">retornado no campo Cabecalho/Sucesso</param>
        /// <param name="retNumLote">retornado no campo Cabecalho/InformacoesLote/NumeroLote</param>
        /// <param name="proxy">ip do proxy</param>
        /// <param name="usuario">Login do proxy</param>
        /// <param name="senha">Senha do proxy</param>
        /// <param name="licencaDll">Chave de licenca</param>
        /// <returns>Retorna o XMl de ou texto erro </returns>
        internal string EnviarLoteRPSSP(string cdMunicipio, string certificado, int tpAmbiente, string versao,
                                                          string arquivoEntrada,
                                                          out int cdResultado, out string msgResultado, string CNPJPrestador,
                                                          out string retChaveNFeRPS, out string retAlertas, out string retErros,
                                                          out bool retSucesso, out string retNumLote, string proxy, string usuario, string senha, string licencaDll)
        {
            // Outputs start empty or false, so each early return leaves them defined.
            cdResultado = 0;
            msgResultado = "";

            int tipoAmbiente = tpAmbiente;

            retAlertas = string.Empty;
            retErros = string.Empty;
            retChaveNFeRPS = string.Empty;
            retSucesso = false;
            retNumLote = string.Empty;

            arquivoEntrada = arquivoEntrada.Trim();
            licencaDll = licencaDll.Trim();
            certificado = certificado.Trim();
            // The CNPJ goes through TratarCNPJCPF before the licence check uses it.
            CNPJPrestador = TrataDados.TratarCNPJCPF(CNPJPrestador);

            // Only municipality 3550308 is accepted. Any other returns empty with cdResultado
            // still 0.
            if (cdMunicipio != "3550308")
            {
                msgResultado = "NFSeEnviaLoteRPSSP:  município (" + cdMunicipio + ") não é suportado por esta função.";
                return "";
            }

            // The certificate comes from the store by its name; with no name given it is picked and
            // certificado is filled in by ref. A null result stops the call.
            X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado);
            if (cert == null)
            {
                msgResultado = "NFSeEnviaLoteRPSSP: " + msgResultado;
                return "";
            }

            string URL;
            string xmlRet;

            if (!ValidaLicenca.ValidarLicenca(licencaDll, tipoAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, true, CNPJPrestador))
            {
                msgResultado = "NFSeEnviaLoteRPSSP:  " + msgResultado;
                return "";
            }

            // True means a path check failed.
            if (ValidaRPS("NFSeEnviaLoteRPSSP: ", arquivoEntrada, ref msgResultado))
            {
                return "";
            }

            string envio = System.IO.File.ReadAllText(arquivoEntrada);

            string timeOut;
            string soapVersion;
            bool validaCertificadoWS;

            // Fetches the URL and timeout text for the "RecepcaoLoteRPS" service. Any positive
            // code stops the send.
            cdResultado = PegaEnderecoWS.PegarEnderecoWS(cdMunicipio, tpAmbiente, "RecepcaoLoteRPS", out URL, out msgResultado, out timeOut, out soapVersion, out validaCertificadoWS);
            if (cdResultado > 0) { return ""; }

            br.gov.sp.prefeitura.nfeRTC.LoteNFe wsEnvioLote;
            wsEnvioLote = new br.gov.sp.prefeitura.nfeRTC.LoteNFe();

            wsEnvioLote.Url = URL;

            wsEnvioLote.ClientCertificates.Add(cert);

            // A proxy is set only when given. Credentials are added only when a user name is
            // given.
            if (!System.String.IsNullOrEmpty(proxy)) //Pegar informações do proxy da internet
            {
                var p = new System.Net.WebProxy(proxy, true);
                if (!System.String.IsNullOrEmpty(usuario)) //caso o proxy necessitar login
                {
                    p.Credentials = new System.Net.NetworkCredential(usuario, senha);
                }
                wsEnvioLote.Proxy = p;
            }

            // The timeout text must parse as an integer; the SOAP client reads it as milliseconds.
            // A parse failure here is outside the try and reaches the caller.
            wsEnvioLote.Timeout = int.Parse(timeOut);

            // Habilita protocolo de seguranca TLS 1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            xmlRet = String.Empty;
            try
            {
                // Environment 1 calls the real send; any other value calls the test operation.
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                {
                    // versao must parse as an integer. A parse failure lands in the general catch
                    // as 5014.
                    xmlRet = wsEnvioLote.EnvioLoteRPS(int.Parse(versao), envio);
                }
                else
                {
                    xmlRet = wsEnvioLote.TesteEnvioLoteRPS(int.Parse(versao), envio);
                }

                if (System.String.IsNullOrEmpty(xmlRet))
                {
                    xmlRet = "";
                    msgResultado = "Erro: web service não retornou um xml válido.";
                    cdResultado = -1;
                }
                else
                {
                    // Splits the reply into the header fields and the concatenated ChaveNFeRPS, Erro
                    // and Alerta elements.
                    TrataRetornoRPS(xmlRet, out retChaveNFeRPS, out retAlertas, out retErros, out retSucesso, out retNumLote);
                    msgResultado = "Web service consumido com sucesso.";
                    cdResultado = 5000;
                }
                return xmlRet;
            }
            catch (TimeoutException ex)
            {
                // Each failure gets its own code: 5015 for timeout, 5016 for cryptography, 5014
                // for anything else.
                msgResultado = "Erro: Falha na conexão. Tempo limite alcançado";
                cdResultado = 5015;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                msgResultado = "Erro: Falha ao na criptografia: " + ex.Message;
                cdResultado = 5016;
            }
            catch (Exception ex)
            {
                msgResultado = "Erro inexperado: " + ex.Message;
                cdResultado = 5014;
            }


            if (cdResultado != 5000) return "";
            return xmlRet;
        }
        /// <summary>
        /// Only the input file is checked, since this send writes no response file.
        /// </summary>
        private bool ValidaRPS(string NOME_FUNCAO, string arquivoEntrada, ref string msgResultado)
        {
            if (System.String.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = "Erro: o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!System.IO.File.Exists(arquivoEntrada))
            {
                msgResultado = "Erro: o arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            return false;
        }
        /// <summary>
        /// Walks only the direct children of the root element. Repeated ChaveNFeRPS, Erro and
        /// Alerta elements are appended in document order.
        /// </summary>
        private bool TrataRetornoRPS(string xmlret,
                                     out string retChaveNFeRPS, out string retAlertas, out string retErros,
                                     out bool retSucesso, out string retNumLote)
        {
            retAlertas = string.Empty;
            retErros = string.Empty;
            retChaveNFeRPS = string.Empty;
            retSucesso = false;
            retNumLote = string.Empty;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlret);


            foreach (XmlElement item in doc.DocumentElement.ChildNodes)
            {
                switch (item.Name)
                {
                    case "Cabecalho":
                        // Cabecalho must hold Sucesso, or this throws; InformacoesLote/NumeroLote
                        // may be missing (a refused batch), leaving retNumLote empty. Sucesso must
                        // read "true" or "false" in any case.
                        retSucesso = Convert.ToBoolean(item["Sucesso"].InnerText);
                        retNumLote = item["InformacoesLote"]?["NumeroLote"]?.InnerText ?? string.Empty;
                        break;
                    case "ChaveNFeRPS":
                        retChaveNFeRPS = retChaveNFeRPS + item.OuterXml;
                        break;
                    case "Erro":
                        retErros = retErros + item.OuterXml;
                        break;
                    case "Alerta":
                        retAlertas = retAlertas + item.OuterXml;
                        break;
                    default:
                        break;
                }

            }

            return retSucesso;
        }
    }
}
