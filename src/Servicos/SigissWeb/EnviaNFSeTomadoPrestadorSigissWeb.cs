/*
 * Asks the SigissWeb REST service to send an issued service invoice onward, with a flag for a copy
 * to the provider. Local validation, the license check and login through the inherited
 * PegarTokenBearer run first. Then number, series and the flag are placed in the address path, and
 * a GET goes out through the inherited request helper, blocking for the reply. The method returns
 * true only for a 200 answer.
 */
using System;
using System.Threading.Tasks;

using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class EnviaNFSeTomadoPrestadorSigissWeb : LoginSigissWeb
    {
        /// <summary>
        /// ccPrestador is not checked by the validator and goes straight into the address path.
        /// Every early exit returns false with the message and status of the step that stopped.
        /// </summary>
        internal bool EnviarNFSeTomadoPrestadorSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, string ccPrestador, out string retMensagem, out int cStat, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            cStat = 0;
            retMensagem = string.Empty;
            string url = string.Empty;
            // Cleaned once, so the empty check and the login user use the same text.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            if (ValidaEnviarNFSeTomadoPrestadorSigissWeb("NFSeEnviarNFSeTomadoPrestadorSigissWeb:", notaFiscal, serie, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat, cdMunicipio))
            {
                return false;
            }
            // Its out values replace the validator's, and a license failure gets this function's
            // prefix.
            if (!NFSeGarlerex.Ferramentas.ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, NFSeGarlerex.Ferramentas.ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeEnviarNFSeTomadoPrestadorSigissWeb: " + retMensagem;
                return false;
            }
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
                    // Town codes outside the nine cases have no production host and end here with
                    // only a message.
                    if (url == "")
                    {
                        retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                        return false;
                    }

                    // Example: invoice 9 with series "1" and ccPrestador "x" appends
                    // "rest/nfes/envianf/9/serie/1/comcopiaprestador/x".
                    url += $"rest/nfes/envianf/{notaFiscal}/serie/{Uri.EscapeDataString(serie)}/comcopiaprestador/{ccPrestador}";
                }
                else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    url = $"https://wshml2.sigissweb.com/rest/nfes/envianf/{notaFiscal}/serie/{Uri.EscapeDataString(serie)}/comcopiaprestador/{ccPrestador}";
                }
                

                // Result is read synchronously, so the thread waits for the GET, which is sent
                // with the token and no body.
                Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, "", RequisicaoSigissWeb.verbo.Get, tokenBearer, proxy, usuarioProxy, senhaProxy);
                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                cStat = taskEnvioNFSeSigissWeb.Result.cStat;
                // Shortens an HTML error page to its title for any status. For example,
                // "<title>HTTP Status 500 - Internal Server Error</title>" gives "500 - Internal
                // Server Error".
                if (retMensagem.Contains("<title>"))
                {
                    retMensagem = retMensagem.Substring(retMensagem.IndexOf("<title>") + 7, retMensagem.IndexOf("</title>") - retMensagem.IndexOf("<title>") - 7).Replace("HTTP Status", "").Trim();
                }
                return (cStat == 200);
            }
        }
        /// <summary>
        /// Returns true to stop the call. The first failing check sets the message and cStat: 99
        /// number, 98 series, 97 document, 96 password, 95 environment, 89 town code.
        /// </summary>
        private bool ValidaEnviarNFSeTomadoPrestadorSigissWeb(string nomeFuncao, int notaFiscal, string serie, string CNPJCPFPrestador, string pw, ref string msgResultado, int tipoAmbiente, out int cStat, int cdMunicipio)
        {
            cStat = 0;
            if (notaFiscal <= 0)
            {
                msgResultado = nomeFuncao + " o número da NFS-e não foi informado ou não é válido.";
                cStat = 99;
                return true;
            }
            if (string.IsNullOrEmpty(serie))
            {
                msgResultado = nomeFuncao + " a série da NFS-e não foi informada ou não é válida.";
                cStat = 98;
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
            // The code must be seven characters as decimal text: 3545803 passes, while 354580
            // fails.
            if (cdMunicipio.ToString().Length != 7) { msgResultado = nomeFuncao + " o código do município de ser informado no parâmetro icMunicipio com 7 dígitos!"; cStat = 89; return true; }
            return false;
        }
    }
}
