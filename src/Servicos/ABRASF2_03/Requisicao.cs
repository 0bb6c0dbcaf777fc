/*
 * Wraps HttpClient for the NFS-e services. SendRequest posts a SOAP envelope and returns the
 * response body as text along with a status code and message; SendRequestRestSinc sends a JSON
 * body with a chosen verb and returns raw bytes or a deserialized ResultadoRequisicao. Both block
 * on the asynchronous calls, create a new handler and client per call, attach the client
 * certificate, and route through an authenticated proxy when one is given.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    internal class Requisicao
    {
        /// <summary>
        /// A failure during the post surfaces as an AggregateException from .Result rather than
        /// through cStat; -9999 is only the starting value.
        /// </summary>
        internal string SendRequest(string url, string soapAction, X509Certificate2 certificado, string soapEnvelopeXml, out string msgResultado, out int cStat, string proxy, string usuario, string senha)
        {
            //step : definindo retorno default.
            msgResultado = "Erro inesperado.";
            cStat = -9999;
            string retornoWS = "";

            /* Propriedades de conexao */
            var handler = new WebRequestHandler();

            if (certificado != null) handler.ClientCertificates.Add(certificado);
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                handler.Proxy = new WebProxy(proxy) { Credentials = new NetworkCredential(usuario, senha) };
                handler.UseProxy = true;
            }

            var client = new System.Net.Http.HttpClient(handler);
            client.DefaultRequestHeaders.ExpectContinue = false;
            client.DefaultRequestHeaders.Add("Accept", "*/*");
            client.DefaultRequestHeaders.Add("SOAPAction", soapAction);
            client.DefaultRequestHeaders.TransferEncodingChunked = null;

            var content = new StringContent(soapEnvelopeXml, Encoding.UTF8, "text/xml");
            HttpResponseMessage result = client.PostAsync(new Uri(url), content).Result;


            /* Chamando API */
            Stream responseStream = null;
            if (result != null)
            {
                // The stream is obtained by waiting on the continuation; the Content-Encoding
                // header then decides whether it is wrapped for gzip or deflate decompression
                // before being read to the end.
                result.Content.ReadAsStreamAsync().ContinueWith(t =>
                {
                    responseStream = t.Result;
                }).Wait();

                if (result.Content.Headers.ContentEncoding.Contains("gzip"))
                {
                    responseStream = new GZipStream(responseStream, CompressionMode.Decompress);
                }
                else if (result.Content.Headers.ContentEncoding.Contains("deflate"))
                {
                    responseStream = new DeflateStream(responseStream, CompressionMode.Decompress);
                }

                using (var reader = new StreamReader(responseStream))
                {
                    retornoWS = reader.ReadToEnd();
                }
            }

            // The body is returned whether or not the status is a success; cStat tells the cases
            // apart, with -6 and the reason phrase, e.g. Internal Server Error, on failure.
            if (result.IsSuccessStatusCode)
            {
                cStat = (int)ErrosMessagens.CodigoRetWebService.RequisicaoProcessadaPeloWS;
                msgResultado = "Requisição processada pelo webservice.";
            }
            else
            {
                cStat = -6;
                msgResultado = $"Erro de comunicação com o webservice. ({result.ReasonPhrase})";
            }

            return retornoWS;
        }

        /// <summary>
        /// ToString().ToUpper() on these names gives the HTTP method, so POST, GET and PUT are
        /// sent; renaming a member changes the method.
        /// </summary>
        internal enum verbo
        {
            Post,
            Get,
            Put
        }

        /// <summary>
        /// cStat is the numeric HTTP status and mensagem its enum name, e.g. 200 and OK, set before
        /// the body is read and without a success check. Only Post and Put carry the xml argument,
        /// sent as application/json.
        /// </summary>
        internal T SendRequestRestSinc<T>(string endPoint, string xml, verbo verbo, string proxy, string usuarioProxy, string senhaProxy, X509Certificate2 cert, out int cStat, out string mensagem)
        {
            try
            {
                
                cStat = 0;
                mensagem = string.Empty;
                /* Propriedades de conexao */
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                var handler = new HttpClientHandler();

                handler.ClientCertificates.Add(cert);
                if (!string.IsNullOrWhiteSpace(proxy))
                {
                    handler.Proxy = new WebProxy(proxy)
                    {
                        Credentials = new NetworkCredential(usuarioProxy, senhaProxy)
                    };
                    handler.UseProxy = true;
                }

                using (var client = new System.Net.Http.HttpClient(handler))
                {
                    var request = new HttpRequestMessage
                    {
                        Method = new HttpMethod(verbo.ToString().ToUpper()),
                        RequestUri = new Uri(endPoint),
                    };

                    if (verbo == Requisicao.verbo.Post || verbo == Requisicao.verbo.Put)
                    {
                        request.Content = new StringContent(xml, Encoding.UTF8, "application/json");
                    }

                    /* Chamando API */
                    var result = client.SendAsync(request).GetAwaiter().GetResult();
                    cStat = (int)result.StatusCode;
                    mensagem = result.StatusCode.ToString();

                    if (typeof(T) == typeof(byte[]))
                    {
                        return (T)(object)result.Content.ReadAsByteArrayAsync().Result;
                    }
                    else if (typeof(T) == typeof(ResultadoRequisicao))
                    {
                        var json = result.Content.ReadAsStringAsync().Result;

                        // An HTML content type, or a body starting with <, is treated as an error
                        // page instead of JSON; the exception thrown here is caught below and
                        // wrapped again, so its message carries the code prefix twice.
                        if ((result.Content.Headers.ContentType?.MediaType?.Contains("text/html") == true) || json.TrimStart().StartsWith("<"))
                        {

                            throw new System.Net.Http.HttpRequestException(ErrosMessagens.CodigoRetWebService.RequisicaoProcessadaPeloWS.ToString() + " - " + json);
                        }
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
                    }
                    else
                    {
                        throw new InvalidOperationException("Tipo de retorno não suportado.");
                    }
                }
            }
            catch (HttpRequestException httpex)
            {
                // Every exception leaves as HttpRequestException or a plain Exception whose
                // message starts with the RequisicaoProcessadaPeloWS code, so the
                // InvalidOperationException for an unsupported T reaches callers as Exception.
                throw new HttpRequestException(ErrosMessagens.CodigoRetWebService.RequisicaoProcessadaPeloWS.ToString() + " - " + httpex.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(ErrosMessagens.CodigoRetWebService.RequisicaoProcessadaPeloWS.ToString() + " - " + ex.Message);
            }

        }
    }
}
