/*
 * Generates an NFS-e by sending an XML file through Util.GerarNFSeEnvio_v2, then writes the
 * service response to a file. GerarNFSeEnvioV2 first clears the out values and trims its inputs.
 * If no certificate name was given, it takes one from the store. It then validates both paths,
 * reads the input file and delegates the send. On cStat 5000 the returned XML is saved to
 * arquivoResposta. The list, alert, message and SOAP out values come straight from Util.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class GeraNFSeEnvioV2
    {
        internal string GerarNFSeEnvioV2(string cdMunic, string certificado, int tpAmb, string versao,
                                                                 string arquivoEntrada, string arquivoResposta,
                                                                 out int cStat, out string msgResultado, out string listaNFSe, out string listaMensagemAlertaRetorno,
                                                                 out string listaMensagemRetorno, out string SoapMsgTx, out string SoapMsgRx,
                                                                 string proxy, string usuario, string senha, string licenca)
        {
            cStat = 0;
            msgResultado = "";
            listaNFSe = "";
            listaMensagemAlertaRetorno = "";
            listaMensagemRetorno = "";
            SoapMsgTx = "";
            SoapMsgRx = "";

            cdMunic = cdMunic.Trim();
            certificado = certificado.Trim();
            versao = versao.Trim();
            arquivoEntrada = arquivoEntrada.Trim();
            arquivoResposta = arquivoResposta.Trim();

            if (System.String.IsNullOrEmpty(certificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                // Only cStat -1 from the store lookup stops the call.
                if (cStat == -1) return "";

                // The certificate's Subject string becomes the name passed to Util.
                certificado = cert.Subject;
            }

            // The validator writes only the message, so cStat is set to -1 here.
            if (ValidaGerarNFSeEnvioV2(arquivoEntrada, arquivoResposta, ref msgResultado, "NFSeGeraNFSe_V2: ")) { cStat = -1; return ""; }

            string envio = System.IO.File.ReadAllText(arquivoEntrada);
            NFSe_Util.Util nfse = new NFSe_Util.Util();

            string strRetorno = nfse.GerarNFSeEnvio_v2(cdMunic, certificado, tpAmb, versao,
                                                                            ref envio,
                                                                            out cStat, out msgResultado, out listaNFSe, out listaMensagemAlertaRetorno,
                                                                            out listaMensagemRetorno, out SoapMsgTx, out SoapMsgRx,
                                                                             proxy, usuario, senha, licenca);

            // On success the XML is also written to arquivoResposta. A failed write replaces
            // msgResultado with the write error but leaves cStat at 5000.
            if (cStat == 5000)
            {
                string msgRetEscreverArquivo = "";
                if (!ManipulaArquivo.gravarArquivo(out msgRetEscreverArquivo, strRetorno, arquivoResposta))
                {
                    msgResultado = msgRetEscreverArquivo;
                }
            }

            // The return is not cleared on other codes, so strRetorno comes back as Util gave it
            // whatever cStat holds.
            return strRetorno;
        }

        /// <summary>
        /// Returns true at the first failed check. Every message starts with nomeFunção except the
        /// response-folder one. A response path without a folder part, such as "ret.xml", fails
        /// that folder check.
        /// </summary>
        private bool ValidaGerarNFSeEnvioV2(string arquivoEntrada, string arquivoResposta, ref string msgResultado, string nomeFunção)
        {
            if (System.String.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = nomeFunção + "Erro: o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!System.IO.File.Exists(arquivoEntrada))
            {
                msgResultado = nomeFunção + "Erro: o arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            if (System.String.IsNullOrEmpty(arquivoResposta))
            {
                msgResultado = nomeFunção + "Erro: é obrigatório informar o caminho do arquivo de resposta.";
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
                msgResultado = nomeFunção + "Erro: o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";
                return true;
            }
            return false;
        }
    }
}
