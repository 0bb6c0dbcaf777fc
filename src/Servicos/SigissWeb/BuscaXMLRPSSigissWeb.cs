/*
 * Fetches the XML of a service invoice from the SigissWeb REST service, looking it up by RPS
 * number and series, and can write it to a file. The flow is local validation, the license check,
 * login through the inherited PegarTokenBearer, an address chosen per environment, then a blocking
 * GET through the inherited request helper. Each step overwrites the status and message in turn.
 * The method returns the XML only when the server answers 200, and an empty string otherwise.
 */
using System;
using System.Threading.Tasks;

using NFSeGarlerex.Ferramentas;
using System.IO;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    class BuscaXMLRPSSigissWeb:LoginSigissWeb
    {
        /// <summary>
        /// Returns the XML text. cStatGravacao becomes -92 only when the write fails, and the
        /// success status and returned XML stay unchanged.
        /// </summary>
        internal string BuscarXMLRPSSigissWeb(int tpAmbiente, int rps, string serie, int cdMunicipio, out string retMensagem, out int cStat, string pathXML, out string msgResulGravacao,out int cStatGravacao, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            cStat = 0;
            cStatGravacao = 0;
            msgResulGravacao = string.Empty;
            retMensagem = string.Empty;
            string url = string.Empty;

            // Cleaned before the checks, so the empty test and the login user use the same value.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            // Stops on a true result; the message and cStat then come from the first failing
            // check.
            if (ValidaBuscarXMLRPSSigissWeb("NFSeBuscarXMLRPSSigissWeb:", rps, serie, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat, pathXML, cdMunicipio))
            {
                return "";
            }
            // Its out values replace those left by the validator, so the caller never sees a 91 or
            // 90 from an optional-path check.
            if (!NFSeGarlerex.Ferramentas.ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, NFSeGarlerex.Ferramentas.ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeBuscarXMLRPSSigissWeb: " + retMensagem;
                return "";
            }
            // An empty token means login failed; its message and status go to the caller
            // unchanged.
            string tokenBearer = PegarTokenBearer(tpAmbiente, CNPJCPFPrestador, pw, cdMunicipio, out retMensagem, out cStat, proxy, usuarioProxy, senhaProxy);
            if (tokenBearer == "")
            {
                return "";
            }
            else
            {
                // Production resolves a host per town; assisted homologation uses one shared host
                // for all towns.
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
                    // Any code outside the nine cases above has no production host, and the call
                    // ends with just a message.
                    if (url == "")
                    {
                        retMensagem = string.Format("O município {0} não é suportado por esta função.", cdMunicipio);
                        return "";
                    }

                    // Example: RPS 42 with series "B" appends "rest/nfes/pegaxml/42/serierps/B".
                    // The series is escaped, so characters such as "/" or a space stay inside one
                    // segment.
                    url += $"rest/nfes/pegaxml/{rps}/serierps/{Uri.EscapeDataString(serie)}";
                }
                else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    url = $"https://wshml2.sigissweb.com/rest/nfes/pegaxml/{rps}/serierps/{Uri.EscapeDataString(serie)}";
                }

                // The task's Result is read synchronously, blocking until the GET with an empty
                // body and the token completes.
                Task<ResultadoRequisicaoSigissWeb> taskEnvioNFSeSigissWeb = RequisitarWebServerAsync(url, "", RequisicaoSigissWeb.verbo.Get, tokenBearer, proxy, usuarioProxy, senhaProxy);
                retMensagem = taskEnvioNFSeSigissWeb.Result.mensagem;
                cStat = taskEnvioNFSeSigissWeb.Result.cStat;
                if (cStat == 200)
                {
                    // An empty or null path skips the write. The path is used as given, without trimming.
                    if (!string.IsNullOrEmpty(pathXML))
                    {
                        //Grava o retorno em um arquivo xml;
                        if (!ManipulaArquivo.gravarArquivo(out msgResulGravacao, taskEnvioNFSeSigissWeb.Result.mensagem, pathXML)) cStatGravacao = -92;
                    }
                    // From here retMensagem holds only the notice; the XML travels in the return
                    // value.
                    retMensagem = "XML obtido com sucesso.";
                    return taskEnvioNFSeSigissWeb.Result.mensagem;
                }
                else
                {
                    // Pulls a readable status out of an HTML error page. For example, "<title>HTTP
                    // Status 401 - Unauthorized</title>" gives "401 - Unauthorized".
                    if (retMensagem.Contains("<title>"))
                    {
                        retMensagem = retMensagem.Substring(retMensagem.IndexOf("<title>") + 7, retMensagem.IndexOf("</title>") - retMensagem.IndexOf("<title>") - 7).Replace("HTTP Status", "").Trim();
                    }
                    return "";
                }
            }
        }
        /// <summary>
        /// Returns true to stop the call, with a code of 99 to 95 or 89 for the first failure
        /// found. The path checks return false instead: a blank or non-.xml path (91) or a missing
        /// folder (90) leaves a message and code but lets the fetch go on.
        /// </summary>
        private bool ValidaBuscarXMLRPSSigissWeb(string nomeFuncao, int RPS, string serie, string CNPJCPFPrestador, string pw, ref string msgResultado, int tipoAmbiente, out int cStat, string pathXML,int cdMunicipio)
        {
            cStat = 0;
            if (RPS <= 0)
            {
                msgResultado = nomeFuncao + " o número do RPS não foi informado ou não é válido.";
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
            // The suffix test upper-cases the path first, so ".xml", ".Xml" and ".XML" all pass.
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
            // The code must print as exactly seven characters: 3556206 passes, while 355620 or
            // -3556206 fails.
            if (cdMunicipio.ToString().Length != 7) { msgResultado = nomeFuncao + " o código do município de ser informado no parâmetro icMunicipio com 7 dígitos!"; cStat = 89; return true; }
            return false;
        }
    }
}
