/*
 * Sends one HTTP request with an optional JSON body, optional proxy and optional Authorization
 * header. It returns the HTTP status code and the body text in a ResultadoRequisicaoSigissWeb.
 * Failures that throw are turned into cStat 93 with the exception message instead of propagating.
 */
using System;
using System.Text;
using System.Net.Http;
using NFSeGarlerex.Ferramentas;
using System.Threading.Tasks;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class RequisicaoSigissWeb : ResultadoRequisicaoSigissWeb
    {        
        internal enum verbo
        {
            Post,
            Get,
            Put
        }
        internal async Task<ResultadoRequisicaoSigissWeb> RequisitarWebServerAsync(string urlServer, string conteudo, verbo verbo, string token,  string proxy, string usuarioProxy, string senhaProxy)
        {
            ResultadoRequisicaoSigissWeb resultado = new ResultadoRequisicaoSigissWeb();
            try
            {
                // This assignment is process-wide and affects other ServicePointManager-based
                // connections as well.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                HttpClientHandler clientHandler = new HttpClientHandler();
                if (!String.IsNullOrWhiteSpace(proxy))
                {
                    clientHandler.Proxy = new System.Net.WebProxy(proxy)
                    {
                        Credentials = new System.Net.NetworkCredential(usuarioProxy, senhaProxy)
                    };
                    clientHandler.UseProxy = true;
                }                

                // Disposing the client at the end of the block also disposes the handler, so a new
                // handler and client are created for each call.
                using (HttpClient client = new HttpClient(clientHandler))
                {
                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = new HttpMethod(verbo.ToString().ToUpper()),
                        RequestUri = new Uri(urlServer)
                    };

                    // Only Post and Put carry a body. Get sends none, even if conteudo is set.
                    if ((verbo == verbo.Post) || (verbo == verbo.Put))
                        request.Content = new StringContent(conteudo, Encoding.UTF8, "application/json");

                    // The token is sent exactly as given, so the caller must include any scheme
                    // prefix.
                    if (!String.IsNullOrWhiteSpace(token))
                        request.Headers.Add("Authorization", token);

                    var response = await client.SendAsync(request);
                    // Error statuses such as 404 or 500 are returned as cStat without throwing.
                    // resposta is not filled.
                    resultado.cStat = (int)response.StatusCode;
                    resultado.mensagem = await response.Content.ReadAsStringAsync();
                    return resultado;
                } ;
            }
            catch (HttpRequestException error)
            {
                // Both exception branches use 93, so the message text is the only way to tell a
                // transport failure from other failures.
                resultado.cStat = 93;
                resultado.mensagem = "Erro: " + error.Message;
                return resultado;
            }
            catch (Exception error)
            {
                resultado.cStat = 93;
                resultado.mensagem = "Erro: " + error.Message;
                return resultado;
            }            
        }
    }
}
