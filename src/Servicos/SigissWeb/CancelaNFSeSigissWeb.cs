/*
 * Cancels an issued service invoice on the SigissWeb REST service, given its number, series and a
 * reason. Local validation and the license check run first. It then logs in through the inherited
 * PegarTokenBearer, puts number, series and reason into the address path, and sends a GET through
 * the inherited request helper, blocking for the answer. Success is a 200 status. Either way, the
 * server's text is left in retMensagem, shortened when it is an HTML error page.
 */
using System;
using NFSeGarlerex.Ferramentas;
using System.Threading.Tasks;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class CancelaNFSeSigissWeb : LoginSigissWeb
    {
        /// <summary>
        /// Returns true only when the server answers 200. Every earlier exit returns false with the
        /// message and status of the step that stopped.
        /// </summary>
        internal bool CancelarNFSeSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, string motivo, out string retMensagem, out int cStat, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            
            cStat = 0;
            retMensagem = string.Empty;
            string url = string.Empty;
            // Normalised before the checks, so the empty test and the login user agree.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            if (ValidaCancelarNFSeSigissWeb("NFSeCancelarNFSeSigissWeb:", notaFiscal, serie, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat, motivo, cdMunicipio))
            {
                return false;
            }
            // Runs only once the local checks pass; its out values replace the validator's.
            if (!NFSeGarlerex.Ferramentas.ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, NFSeGarlerex.Ferramentas.ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeCancelarNFSeSigissWeb: " + retMensagem;
                return false;
            }

            // An empty token means login failed, and its message and status are what the caller
            // receives.
            string tokenBearer = PegarTokenBearer(tpAmbiente, CNPJCPFPrestador, pw, cdMunicipio, out retMensagem, out cStat, proxy, usuarioProxy, senhaProxy);
            
            if (tokenBearer == "")
            {
                return false;
            }
            else
            {
                // Production picks one of nine per-town hosts; assisted homologation sends every
                // town to a shared host.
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
                    // A town code without a production host ends the call here, with only the
                    // message set.
                    if (url == "")
                    {
                        retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                        return false;
                    }

                    // Example: invoice 77, series "1", reason "erro" gives
                    // ".../rest/nfes/cancela/77/serie/1/motivo/erro". Series and reason are
                    // escaped, so each stays one path segment whatever its characters.
                    url += $"rest/nfes/cancela/{notaFiscal}/serie/{Uri.EscapeDataString(serie)}/motivo/{Uri.EscapeDataString(motivo)}";
                }
                else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    // Same path layout as production, with series and reason escaped the same way.
                    url = $"https://wshml2.sigissweb.com/rest/nfes/cancela/{notaFiscal}/serie/{Uri.EscapeDataString(serie)}/motivo/{Uri.EscapeDataString(motivo)}";
                }
                
                // Reading Result blocks until the GET completes; it carries no body and sends the
                // bearer token.
                Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, "", RequisicaoSigissWeb.verbo.Get, tokenBearer, proxy, usuarioProxy, senhaProxy);
                cStat = taskEnvioNFSeSigissWeb.Result.cStat;
                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                // Applied for any status, including 200. For example, "<title>HTTP Status 403 -
                // Forbidden</title>" leaves "403 - Forbidden".
                if(retMensagem.Contains("<title>"))
                {
                    retMensagem = retMensagem.Substring(retMensagem.IndexOf("<title>") + 7, retMensagem.IndexOf("</title>") - retMensagem.IndexOf("<title>") - 7).Replace("HTTP Status", "").Trim();
                }
                return (cStat == 200);
            }
        }
        /// <summary>
        /// Returns true to stop the call. Checks run in a fixed order, and the first failure sets
        /// the message and a cStat: 99 number, 98 series, 97 document, 96 password, 95 environment,
        /// 94 reason, 89 town code.
        /// </summary>
        private bool ValidaCancelarNFSeSigissWeb(string nomeFuncao, int notaFiscal, string serie, string CNPJCPFPrestador, string pw, ref string msgResultado, int tipoAmbiente, out int cStat, string motivo, int cdMunicipio)
        {
            cStat = 0;
            if (notaFiscal <= 0)
            {
                msgResultado = nomeFuncao + " o número da nota fiscal não foi informado ou não é válido.";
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
            if (string.IsNullOrEmpty(motivo))
            {
                msgResultado = nomeFuncao + " o motivo do cancelamento não foi informado.";
                cStat = 94;
                return true;
            }
            // Counts the characters of the decimal text, so 3526704 passes while 352670 or
            // -3526704 fails.
            if (cdMunicipio.ToString().Length != 7) { msgResultado = nomeFuncao + " o código do município de ser informado no parâmetro icMunicipio com 7 dígitos!";cStat = 89;return true;}
            return false;
        }
    }
}
