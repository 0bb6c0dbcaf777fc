/*
 * Asks the SigissWeb REST service for the printed form of one NFS-e, identified by number and
 * series. BuscarPDFNFSeSigissWeb runs its own checks and then the licence check. It then gets a
 * bearer token from the inherited PegarTokenBearer, builds the environment's URL and sends a GET
 * through the inherited RequisitarWebServerAsync. It returns true only on status 200. Otherwise
 * retMensagem and cStat describe the failure, and an HTML error page is reduced to its title.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace NFSeGarlerex.Servicos.SigissWeb
{
    internal class BuscaPDFNFSeSigissWeb:LoginSigissWeb
    {
        internal bool BuscarPDFNFSeSigissWeb(int tpAmbiente,
                                                       int notaFiscal,
                                                       string serie,
                                                       int cdMinicipio,
                                                       out string retMensagem,
                                                       out int cStat,
                                                       string CNPJCPFPrestador,
                                                       string pw,
                                                       string proxy,
                                                       string usuarioProxy,
                                                       string senhaProxy,
                                                       string chLicenca)
        {
            cStat = 0;
            retMensagem = string.Empty;
            string url = string.Empty;
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);

            // A true result means a bad argument, with cStat between 95 and 99.
            if (ValidaBuscarPDFNFSeSigissWeb("NFSeBuscarPDFNFSeSigissWeb:", notaFiscal, serie, CNPJCPFPrestador, pw, ref retMensagem, tpAmbiente, out cStat)) return false;

            if (!ValidaLicenca.ValidarLicenca(chLicenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out retMensagem, out cStat, true, CNPJCPFPrestador))
            {
                retMensagem = "NFSeBuscarPDFNFSeSigissWeb: " + retMensagem;
                return false;
            }

            // An empty token ends the call, and retMensagem and cStat then come from the token
            // request. cdMinicipio is used only here.
            string TokenBearer = base.PegarTokenBearer(tpAmbiente, CNPJCPFPrestador, pw, cdMinicipio, out retMensagem, out cStat, proxy, usuarioProxy, senhaProxy);

            if (TokenBearer == "") return false;

            // The validator already limits tpAmbiente to these two values, so url is always set.
            // Uri.EscapeDataString turns a series such as "A 1" into "A%201" in the path.
            if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
            {
                url = String.Format("https://wsararas.sigissweb.com/rest/nfes/nfimpressa/{0}/serie/{1}", notaFiscal, Uri.EscapeDataString(serie));
            }
            else if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                url = String.Format("https://wshml2.sigissweb.com/rest/nfes/nfimpressa/{0}/serie/{1}", notaFiscal, Uri.EscapeDataString(serie));
            }

            
            // Reading .Result blocks until the request finishes. An exception inside the task
            // surfaces wrapped in an AggregateException.
            System.Threading.Tasks.Task<ResultadoRequisicaoSigissWeb> RetWS = base.RequisitarWebServerAsync(url, "", RequisicaoSigissWeb.verbo.Get, TokenBearer, proxy, usuarioProxy, senhaProxy);

            retMensagem = RetWS.Result.mensagem;
            cStat = RetWS.Result.cStat;

            if (cStat == 200)
            {
                return true;
            }
            else
            {
                if (retMensagem.Contains("<title>"))
                {
                    // Keeps only the page title. For "<title>HTTP Status 404 – Not Found</title>"
                    // the start is just past the 7 characters of "<title>" and the length runs to
                    // "</title>". Removing "HTTP Status" and trimming leaves "404 – Not Found".
                    retMensagem = retMensagem.Substring(retMensagem.IndexOf("<title>") + 7, retMensagem.IndexOf("</title>") - retMensagem.IndexOf("<title>") - 7).Replace("HTTP Status", "").Trim();

                }
            }

            return false;
            
        }

        /// <summary>
        /// Checks in this order and stops at the first failure: notaFiscal must be positive (99),
        /// serie non-empty (98), normalised CNPJCPFPrestador non-empty (97), pw non-empty (96), and
        /// the environment production or HomologacaoAssistida (95).
        /// </summary>
        private bool ValidaBuscarPDFNFSeSigissWeb(string nomeFuncao, int notaFiscal, string serie, string CNPJCPFPrestador, string pw,
                                                  ref string msgResultado, int tipoAmbiente, out int cStat)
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

            return false;
        }
    }
}
