/*
 * Sends an RPS batch synchronously through NFSe_Util.Util.EnviaLoteRPSSincrono_v2, returning the
 * service XML only when the result code is 5000. EnviaLoteRPSSincrono_v2 clears every out value
 * and trims all string inputs. It then resolves a certificate name if none was given, checks the
 * licence and validates the paths with ValidaRPS. Finally it loads the input file into msgDados
 * and hands everything to Util. Every failure returns an empty string, with the cause left in
 * msgResultado and cdResultado. The lists of NFS-e and messages and the raw SOAP sent and received
 * come back through the out values.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class EnviaLoteRPSSincrono
    {
        NFSe_Util.Util nfse = new NFSe_Util.Util();

        internal string EnviaLoteRPSSincrono_v2(string cdMunicipio, string certificado, int tipoAmbiente, string versao,
                                                                    string arquivoEntrada, string arquivoResposta,
                                                                    ref string msgDados, out int cdResultado, out string msgResultado, string CNPJPrestador,
                                                                    out string nrLote, out string dtRecebimento, out string protocolo, out string listaNFSe,
                                                                    out string listaMensagemRetorno, out string listaMsgAlertaRetorno, out string listaMensagemRetornoLote,
                                                                    out string soapMsgTx, out string soapMsgRx,
                                                                    string proxy, string usuario, string senha, string licencaDll)
        {
            cdResultado = 0;
            dtRecebimento = "";
            listaNFSe = "";
            listaMensagemRetorno = "";
            listaMsgAlertaRetorno = "";
            listaMensagemRetornoLote = "";
            msgResultado = "";
            nrLote = "";
            protocolo = "";
            soapMsgTx = "";
            soapMsgRx = "";

            // Each of these Trim calls throws on null, so proxy, usuario and senha must be empty
            // strings, not null, even when no proxy is used.
            arquivoEntrada = arquivoEntrada.Trim();
            arquivoResposta = arquivoResposta.Trim();
            certificado = certificado.Trim();
            licencaDll = licencaDll.Trim();
            proxy = proxy.Trim();
            senha = senha.Trim();
            usuario = usuario.Trim();
            versao = versao.Trim();

            if (System.String.IsNullOrEmpty(certificado))
            {
                // Util fills certificado through ref when it is blank. Only codes 5401 and 5402
                // allow the send to continue.
                int getNomeCert = nfse.PegaNomeCertificado(ref certificado, out msgResultado);
                if (getNomeCert < 5401 || getNomeCert > 5402) return "";
            }

            // The licence is checked with tipoAmbiente exactly as the caller gave it.
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tipoAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, true, CNPJPrestador))
            {
                msgResultado = "NFSeEnviaLoteRPSSincrono_V2: " + msgResultado;
                return "";
            }

            if (ValidaRPS("NFSeEnviaLoteRPSSincrono_V2:", arquivoEntrada, arquivoResposta, ref msgResultado))
            {
                return "";
            }

            // The file text goes into the caller's msgDados and is then passed by ref to Util.
            // After the call, the caller sees whatever Util left in it.
            msgDados = System.IO.File.ReadAllText(arquivoEntrada);

            string strRetXML = nfse.EnviaLoteRPSSincrono_v2(cdMunicipio, certificado, tipoAmbiente, versao,
                                                                                              ref msgDados,
                                                                                              out cdResultado, out msgResultado, CNPJPrestador,
                                                                                              out nrLote, out dtRecebimento, out protocolo, out listaNFSe,
                                                                                              out listaMsgAlertaRetorno, out listaMensagemRetorno, out listaMensagemRetornoLote,
                                                                                              out soapMsgTx, out soapMsgRx,
                                                                                              proxy, usuario, senha, licencaDll);
            // Only 5000 returns the XML. The list and SOAP out values keep whatever Util wrote,
            // even when the return is empty.
            if (cdResultado != 5000) return "";
            return strRetXML;

        }

        /// <summary>
        /// Returns true on the first failed check, with the reason in msgResultado. The order is:
        /// input path empty, input file missing, response folder missing, then both paths equal.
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

            //pegar só o caminho e ver se ele e valido
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoResposta)))
            {
                msgResultado = "Erro: o caminho, " + arquivoResposta + ", informado é inválido. Verifique o caminho informado!";
                return true;
            }

            // The comparison ignores case, so "C:\Lotes\A.xml" and "c:\lotes\a.xml" count as the
            // same file.
            if (Object.Equals(arquivoEntrada.ToLower(), arquivoResposta.ToLower()))
            {
                msgResultado = "Erro: o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";
                return true;
            }
            return false;
        }
    }
}
