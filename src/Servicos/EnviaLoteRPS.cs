/*
 * Sends a batch of RPS read from an XML file through NFSe_Util.Util.EnviaLoteRPS and returns the
 * service's XML only when it reports success. EnviaLoteRPSAssinc first clears the out values and
 * trims its inputs. It then resolves a certificate name when none is given, checks the licence,
 * and checks the paths with ValidaRPS. Only after that does it read the file and delegate the
 * send. A failed step returns an empty string with the reason in msgResultado, so callers must
 * read cdResultado and msgResultado, not only the return.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class EnviaLoteRPS
    {
        NFSe_Util.Util nfse = new NFSe_Util.Util();

        internal string EnviaLoteRPSAssinc(string cdMunicipio, string certificado, int tpAmbiente, string versao,
                                                                string arquivoEntrada, string arquivoResposta,
                                                                out int cdResultado, out string msgResultado, string CNPJPrestador,
                                                                out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno,
                                                                string proxy, string usuario, string senha, string licencaDll)
        {
            // Every out value starts empty, so each early return below leaves defined results.
            cdResultado = 0;
            dtRecebimento = "";
            listaMensagemRetorno = "";
            msgResultado = "";
            nrLote = "";
            protocolo = "";

            int tipoAmbiente = tpAmbiente;

            // Trim throws on null, so callers must pass empty strings rather than null.
            arquivoEntrada = arquivoEntrada.Trim();
            licencaDll = licencaDll.Trim();
            certificado = certificado.Trim();

            if (System.String.IsNullOrEmpty(certificado))
            {
                // With no name given, Util picks one and writes it back through ref. Only codes
                // 5401 and 5402 let the call go on.
                int getNomeCert = nfse.PegaNomeCertificado(ref certificado, out msgResultado);
                if (getNomeCert < 5401 || getNomeCert > 5402) return "";
            }

            // For these municipality codes the licence check below runs as ambiente 1, while the
            // send itself still receives the caller's tpAmbiente.
            if (cdMunicipio == "3102605" || cdMunicipio == "3522604" || cdMunicipio == "3530706" || cdMunicipio == "2222222") tipoAmbiente = 1;

            string strRetXML;

            if (!ValidaLicenca.ValidarLicenca(licencaDll, tipoAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, true, CNPJPrestador))
            {
                msgResultado = "NFSeEnviaLoteRPS:  " + msgResultado;
                return "";
            }


            // ValidaRPS returns true when a path is wrong, so true ends the call with its message
            // in msgResultado.
            if (ValidaRPS("NFSeEnviaLoteRPS: ", arquivoEntrada, arquivoResposta, ref msgResultado))
            {
                return "";
            }

            string envioLoteRPS = System.IO.File.ReadAllText(arquivoEntrada);

            strRetXML = nfse.EnviaLoteRPS(cdMunicipio, certificado, tpAmbiente, versao,
                                                                 ref envioLoteRPS,
                                                                 out cdResultado, out msgResultado, CNPJPrestador,
                                                                 out nrLote, out dtRecebimento, out protocolo, out listaMensagemRetorno,
                                                                 proxy, usuario, senha, licencaDll);

            if (cdResultado != 5000) return "";
            return strRetXML;
        }
        /// <summary>
        /// Stops at the first failing check, in this order: input path empty, input file missing,
        /// response path empty, response folder missing, both paths equal ignoring case. A bare
        /// name such as "ret.xml" fails the folder check, because GetDirectoryName gives an empty
        /// string and Directory.Exists of that is false.
        /// </summary>
        private bool ValidaRPS(string NOME_FUNCAO, string arquivoEntrada, string arquivoResposta, ref string msgResultado)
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

            if (System.String.IsNullOrEmpty(arquivoResposta))
            {
                msgResultado = "Erro: é obrigatório informar o caminho do arquivo de resposta.";
                return true;
            }

            //pegar só o caminho e ver se ele e valido
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoResposta)))
            {
                msgResultado = "Erro: o caminho, " + arquivoResposta + ", informado é inválido. Verifique o caminho informado!";
                return true;
            }

            if (Object.Equals(arquivoEntrada.ToLower(), arquivoResposta.ToLower()))
            {
                msgResultado = "Erro: o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";
                return true;
            }
            return false;
        }
    }
}
