/*
 * Sends an RPS, read from an XML file on disk, to the SigissWeb REST service. The path is trimmed
 * and checked, and the license is checked. The whole file is then read into memory, the inherited
 * PegarTokenBearer logs in, and the text goes out as the body of a POST through the inherited
 * request helper. The call blocks for the reply and succeeds only on a 200 status, leaving the
 * server's text whole in retMensagem.
 */
using System;
using System.Threading.Tasks;
using NFSeGarlerex.Ferramentas;
using System.IO;


namespace NFSeGarlerex.Servicos.SigissWeb
{
    class EnviaRPSSigissWeb : LoginSigissWeb
    {
        /// <summary>
        /// Returns false from every early exit; once the request completes, the result is whether
        /// cStat is 200.
        /// </summary>
        internal bool EnviarRPSSigissWeb(int tpAmbiente, string pathAarquivoEntrada, int cdMunicipio, out string retMensagem, out int cStat, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            cStat = 0;
            retMensagem = string.Empty;
            string url = string.Empty;

            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            // Null becomes empty and surrounding spaces are dropped, so a blank path fails the
            // first check with 93.
            pathAarquivoEntrada = (pathAarquivoEntrada ?? "").Trim();
            if (ValidaEnviarRPSSigissWeb("NFSeEnviarRPSSigissWeb:", pathAarquivoEntrada, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat, cdMunicipio))
            {
                return false;
            }
            // Its out values replace the validator's, and the prefix names this function on a
            // license failure.
            if (!NFSeGarlerex.Ferramentas.ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, NFSeGarlerex.Ferramentas.ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeEnviarRPSSigissWeb: " + retMensagem;
                return false;
            }

            // Read before login, so the whole body is in memory before any request is sent.
            string RPS = File.ReadAllText(pathAarquivoEntrada);
            // An empty token ends the call with the login step's message and status.
            string tokenBearer = PegarTokenBearer(tpAmbiente, CNPJCPFPrestador, pw, cdMunicipio, out retMensagem, out cStat, proxy, usuarioProxy, senhaProxy);
            
            if (tokenBearer == "")
            {
                return false;
            }
            else
            {
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                {
                    switch (cdMunicipio)
                    {
                        case 3503307: //araras
                            url = "https://wsararas.sigissweb.com/";
                            break;
                        case 3512209: //conchal
                            url = "https://wsconchal.sigissweb.com/";
                            break;
                        case 3301504: //cordeiro
                            url = "https://wscordeiro.sigissweb.com/";
                            break;
                        case 3523602: //itirapina
                            url = "https://wsitirapina.sigissweb.com/";
                            break;
                        case 3526704: //leme
                            url = "https://wsleme.sigissweb.com/";
                            break;
                        case 3545803: //santa barbara
                            url = "https://wssantabarbara.sigissweb.com/";
                            break;
                        case 3546702: //santa gertrudes
                            url = "https://wssantagertrudes.sigissweb.com/";
                            break;
                        case 3552403: //sumaré
                            url = "https://wssumare.sigissweb.com/";
                            break;
                        case 3556206: //valinhos
                            url = "https://wsvalinhos.sigissweb.com/";
                            break;
                        default:
                            url = string.Empty;
                            break;
                    }
                    // Any town code outside the nine cases has no production host and ends here
                    // with only a message.
                    if (url == "")
                    {
                        retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                        return false;
                    }
                    url += "rest/nfes";
                }
                else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    // Assisted homologation posts to the wshml host, the same host the login step
                    // uses for that environment.
                    url = "https://wshml.sigissweb.com/rest/nfes";
                }

                // The RPS text is the POST body, sent with the bearer token; reading Result blocks
                // until the request completes.
                Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, RPS, RequisicaoSigissWeb.verbo.Post, tokenBearer, proxy, usuarioProxy, senhaProxy);

                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                cStat = taskEnvioNFSeSigissWeb.Result.cStat;
                // The reply text is kept as received, with no HTML title extraction.
                return (cStat == 200);
            }
        }
        /// <summary>
        /// Returns true to stop the call, and here every failure stops it: 93 blank path, 92 file
        /// not found, 90 folder not found, then 97 document, 96 password, 95 environment, 89 town
        /// code.
        /// </summary>
        private bool ValidaEnviarRPSSigissWeb(string nomeFuncao, string pathAarquivoEntrada, string CNPJCPFPrestador, string pw, ref string msgResultado, int tipoAmbiente, out int cStat, int cdMunicipio)
        {
            cStat = 0;
            if (string.IsNullOrEmpty(pathAarquivoEntrada))
            {
                msgResultado = nomeFuncao + " caminho do arquivo com o XML do RPS não foi informado.";
                cStat = 93;
                return true;
            }
            if (!File.Exists(pathAarquivoEntrada))
            {
                msgResultado = nomeFuncao + " arquivo '" + pathAarquivoEntrada + "' não foi encontrado!";
                cStat = 92;
                return true;
            }
            if (!Directory.Exists(Path.GetDirectoryName(pathAarquivoEntrada)))
            {
                msgResultado = nomeFuncao + " o caminho informado no parâmetro 'pathAarquivoEntrada' não é válido! (" + pathAarquivoEntrada + ")";
                cStat = 90;
                return true;
            }
            if (string.IsNullOrEmpty(CNPJCPFPrestador))
            {
                msgResultado = nomeFuncao + " CNPJ do prestador não foi informado ou não é válido.";
                cStat = 97;
                return true;
            }
            if (string.IsNullOrEmpty(pw))
            {
                msgResultado = nomeFuncao + " senha não foi informado.";
                cStat = 96;
                return true;
            }
            if (tipoAmbiente != (int)EmissorNFSe.tpAmb.Producao && tipoAmbiente != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                msgResultado = nomeFuncao + " o código de tipo de ambiente não é válida.";
                cStat = 95;
                return true;
            }
            // Seven characters of decimal text are required: 3512209 passes, while 351220 fails.
            if (cdMunicipio.ToString().Length != 7) { msgResultado = nomeFuncao + " o código do município de ser informado no parâmetro icMunicipio com 7 dígitos!"; cStat = 89; return true; }
            return false;
        }
    }
}
