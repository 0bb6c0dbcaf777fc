/*
 * Fetches the XML of an issued service invoice from the SigissWeb REST service, looking it up by
 * invoice number and series, and can save it to a file. The method runs the local checks first,
 * then the license check. It then logs in through the inherited PegarTokenBearer, builds a GET
 * address for the environment and town, and waits on the inherited request helper. Each step
 * rewrites retMensagem and cStat, so the caller sees the values from the last step reached. It
 * returns the XML on success and an empty string otherwise.
 */
using System;
using System.Threading.Tasks;

using NFSeGarlerex.Ferramentas;
using System.IO;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class BuscaXMLNFSeSigissWeb : LoginSigissWeb
    {
        /// <summary>
        /// cStatGravacao stays 0 unless the file write fails, when it becomes -92 and
        /// msgResulGravacao holds the writer's text. A failed write changes neither the success
        /// status nor the returned XML.
        /// </summary>
        internal string BuscarXMLNFSeSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, out string retMensagem, out int cStat, string pathXML, out string msgResulGravacao, out int cStatGravacao, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            cStat = 0;
            cStatGravacao = 0;
            retMensagem = string.Empty;
            msgResulGravacao = string.Empty;
            string url = string.Empty;
            // Trimming before validation means a path of only spaces, or none, counts as empty.
            pathXML = (pathXML ?? "").Trim();
            // Normalised first, so the empty check and the login both see the cleaned document.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            // A true result means stop: the first failing check sets the message and a cStat of 99
            // to 95 or 89.
            if (ValidaEnviarBuscarXMLNFSeSigissWeb("NFSeBuscarXMLNFSeSigissWeb:", notaFiscal, serie, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat, pathXML, cdMunicipio))
            {
                return "";
            }
            // Its out values replace whatever the validator left, including a 91 or 90 from a path
            // problem that did not stop the call.
            if (!NFSeGarlerex.Ferramentas.ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, NFSeGarlerex.Ferramentas.ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeBuscarXMLNFSeSigissWeb: " + retMensagem;
                return "";
            }
            // The provider document is the login user. An empty token returns at once with the
            // login step's own message and status.
            string tokenBearer = PegarTokenBearer(tpAmbiente, CNPJCPFPrestador, pw, cdMunicipio, out retMensagem, out cStat, proxy, usuarioProxy, senhaProxy);
            if (tokenBearer == "")
            {
                return "";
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
                    // Only the nine town codes above have a production host; any other code ends
                    // here with only the message set.
                    if (url == "")
                    {
                        retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                        return "";
                    }

                    // Example: invoice 15 with series "A 1" appends
                    // "rest/nfes/pegaxmlpelonumeronf/15/serienf/A%201"; escaping keeps the series
                    // in one path segment.
                    url += $"rest/nfes/pegaxmlpelonumeronf/{notaFiscal}/serienf/{Uri.EscapeDataString(serie)}";
                }
                else if(tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    url = $"https://wshml2.sigissweb.com/rest/nfes/pegaxmlpelonumeronf/{notaFiscal}/serienf/{Uri.EscapeDataString(serie)}";
                }

                // Reading Result blocks the thread until the GET completes; it is sent with an
                // empty body and the bearer token.
                Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, "", RequisicaoSigissWeb.verbo.Get, tokenBearer, proxy, usuarioProxy, senhaProxy);
                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                cStat = taskEnvioNFSeSigissWeb.Result.cStat;
                if (cStat == 200)
                {
                    if (pathXML != "")
                    {
                        //Grava o retorno em um arquivo xml;
                        if(!ManipulaArquivo.gravarArquivo(out msgResulGravacao, taskEnvioNFSeSigissWeb.Result.mensagem, pathXML)) cStatGravacao = -92;
                    }
                    // This notice replaces the body in retMensagem, so the XML reaches the caller
                    // only as the return value.
                    retMensagem = "XML obtido com sucesso.";
                    return taskEnvioNFSeSigissWeb.Result.mensagem;
                }
                else
                {
                    // Example: a body holding "<title>HTTP Status 404 - Not Found</title>" becomes
                    // "404 - Not Found". The text between the tags is cut out, "HTTP Status" is
                    // removed and the ends are trimmed.
                    if (retMensagem.Contains("<title>"))
                    {
                        retMensagem = retMensagem.Substring(retMensagem.IndexOf("<title>") + 7, retMensagem.IndexOf("</title>") - retMensagem.IndexOf("<title>") - 7).Replace("HTTP Status", "").Trim();
                    }
                    return "";
                }
            }
        }
        /// <summary>
        /// Returns true when the call must stop. The path checks work differently: an empty or
        /// non-.xml path (91), or a folder that does not exist (90), sets the message and code but
        /// returns false, so the fetch still runs.
        /// </summary>
        private bool ValidaEnviarBuscarXMLNFSeSigissWeb(string nomeFuncao, int notaFiscal, string serie, string CNPJCPFPrestador, string pw, ref string msgResultado, int tipoAmbiente, out int cStat, string pathXML,int cdMunicipio)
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
            // The extension check ignores case, so "nota.XML" and "nota.xml" both pass.
            if (string.IsNullOrEmpty(pathXML) || !pathXML.ToUpper().EndsWith(".XML"))
            {
                msgResultado = nomeFuncao + " local onde o arquivo XML será salvo não foi informado ou não é válido.";
                cStat = 91;
                return false;
            }
            if (!Directory.Exists(Path.GetDirectoryName(pathXML)))
            {
                msgResultado = nomeFuncao + " o diretório '" + Path.GetDirectoryName(pathXML) + "' informado não foi localizado.";
                cStat = 90;
                return false;  
            }
            // Counts the characters of the decimal text: 3503307 passes, while 350330 (six
            // characters) and -3503307 (eight with the sign) fail.
            if (cdMunicipio.ToString().Length != 7) { msgResultado = nomeFuncao + " o código do município de ser informado no parâmetro icMunicipio com 7 dígitos!"; cStat = 89; return true; }

            return false;
        }
    }
}
