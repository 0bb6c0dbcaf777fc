/*
 * Logs in to the SigissWeb REST service and returns the bearer token that the other SigissWeb
 * operations, which derive from this class, send with their requests. The host depends on
 * environment and town. The credentials go out as a JSON POST without a token, and the body of a
 * 200 reply is taken as the token.
 */
using System.Threading.Tasks;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class LoginSigissWeb : RequisicaoSigissWeb
    {
        /// <summary>
        /// Returns the token, or an empty string on failure; callers test for empty to stop. An
        /// unsupported town returns with cStat 0 and only a message.
        /// </summary>
        internal string PegarTokenBearer(int ambiente, string usuario, string pw, int cdMunicipio, out string retMensagem, out int cStat,string proxy, string usuarioProxy, string senhaProxy)
        {
            cStat = 0;
            retMensagem = string.Empty;
            string url = string.Empty;

            // Production uses one host per listed town; assisted homologation uses the shared
            // wshml host for any town.
            if (ambiente == (int)EmissorNFSe.tpAmb.Producao)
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
                // Towns outside the nine cases stop here, before any request is made.
                if (url == "")
                {
                    retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                    return "";
                }
                url += "rest/login";
            }
            else if (ambiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                url = "https://wshml.sigissweb.com/rest/login";
            }

            // The body is the JSON of login and senha, e.g. {"login":"u1","senha":"s1"}.
            var cr = new { login = usuario, senha = pw };
            // The login request sends an empty bearer token, since none exists yet; reading Result
            // blocks until it completes.
            Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, Newtonsoft.Json.JsonConvert.SerializeObject(cr), RequisicaoSigissWeb.verbo.Post, "", proxy, usuarioProxy, senhaProxy);
            retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
            cStat = taskEnvioNFSeSigissWeb.Result.cStat;

            // Only 200 is success: the whole response body is returned as the token, and the
            // message becomes a notice.
            if (cStat == 200)
            {
                retMensagem = "Token obtido com sucesso.";
                return taskEnvioNFSeSigissWeb.Result.mensagem;
            }
            else
            {
                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                return "";
            }
            
        }
    }
}
