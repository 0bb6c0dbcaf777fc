/*
 * Signs an XML file read from disk and sends it synchronously through the ABRASF 2.03 service
 * layer, then reads the access key and note number out of the reply. EnviarXMLNFB runs the steps
 * in a fixed order: license check, certificate lookup when none is given, input checks in
 * ValidaEnviarXMLNFB, refusal of an already signed file, signing, sending, and reply parsing in
 * TrataRetornoEnviarXMLNFB. Each failure returns false with a message in msgResultado.
 */
using NFSeGarlerex.Ferramentas;
using NFSeGarlerex.Servicos.ABRASF2_03;
using System;
using System.IO;



namespace NFSeGarlerex.Servicos.NFB
{
    class EnviaXMLNFB
    {
        /// <summary>
        /// Returns true only when the reply's Status is PROCESSADO_COM_SUCESSO; only then are
        /// chaveAcesso and nNFSe filled. XMLEnviadoWS holds the signed XML that was sent.
        /// </summary>
        internal bool EnviarXMLNFB(string cdMunicipio, string certificado, int tpAmbiente,  string versaoDados, string arquivoEntrada,  out int cdResultado, out string msgResultado, string CNPJPrestador, out string chaveAcesso, out string nNFSe, out string XMLEnviadoWS, out string XMLWSRetorno, string proxy, string usuario, string senha, string licencaDll)
        {
            string msgDados = string.Empty;
            cdResultado = 0;
            msgResultado = "";
            chaveAcesso = "";
            nNFSe = "";

            XMLWSRetorno = string.Empty;
            XMLEnviadoWS = string.Empty;

            #region Tratar Parâmetros

            arquivoEntrada = arquivoEntrada.Trim();
            licencaDll = licencaDll.Trim();
            certificado = certificado.Trim();
            CNPJPrestador = TrataDados.TratarCNPJCPF(CNPJPrestador);
            #endregion

            #region Validar Licença
            if (!ValidaLicenca.ValidarLicenca(licencaDll, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, consultaWS: true, cnpjCpf: CNPJPrestador))
            {
                return false;
            }

            #endregion

            #region Validação - Certificado
            if (string.IsNullOrEmpty(certificado))
            {
                // With no certificate given, one is picked through PegarCertRepositorX509Store,
                // and its Subject text is then passed to signing and sending as the certificate
                // identifier.
                var certificadoX509 = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, ref certificado);
                if (cdResultado == -1)
                {
                    return false;
                }
                certificado = certificadoX509.Subject;
            }
            #endregion 

            #region Validações Gerais 
            // The check returns true on failure and sets only the message, so cdResultado keeps
            // the value left by the earlier steps.
            if (ValidaEnviarXMLNFB(arquivoEntrada, tpAmbiente, ref msgResultado))
            {
                return false;
            }

            msgDados = File.ReadAllText(arquivoEntrada);

            // Any occurrence of the text Signature anywhere in the file counts as already signed
            // and stops with -4 before signing.
            if (msgDados.Contains("Signature"))
            {
                cdResultado = -4;
                msgResultado = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return false;
            }
            #endregion

            Assinatura assinatura = new Assinatura();
            // The signed text replaces msgDados and is what gets sent; a nonzero cdResultado from
            // signing is returned unchanged.
            msgDados = assinatura.Assinar(msgDados, "", "", certificado, out cdResultado, out msgResultado);
            if (cdResultado != 0)
            {
                return false;
            }

            #region Envia Mensagem para SiapW
            string retSoapEnviadaWs = string.Empty;
            ABRASF2_03.Servicos servicos = new ABRASF2_03.Servicos();

            XMLEnviadoWS = msgDados;

            XMLWSRetorno = servicos.NFSerecepcaoRpsSincrono(cdMunicipio, msgDados, out msgResultado, out cdResultado, out retSoapEnviadaWs, versaoDados, tpAmbiente, proxy, usuario, senha, certificado);
            if (string.IsNullOrEmpty(XMLWSRetorno))
            {
                cdResultado = -6;
                msgResultado = "Webservice não respondeu.";
                return false;
            }

            // Xml is passed by ref, so from here on XMLWSRetorno holds only the content of the
            // return element, not the full reply.
            TrataRetornoEnviarXMLNFB(ref XMLWSRetorno, out chaveAcesso, out nNFSe, out msgResultado, out cdResultado);

            XMLWSRetorno = XMLWSRetorno.Replace("\r\n", "");

            // The parser's ERRO case (-7) and its unknown-status case (-9999) are both reported as
            // -7, with the parser's message kept.
            if (cdResultado != 0)
            {
                cdResultado = -7;
                return false;
            }

            #endregion

            return true;
        }

        #region Métodos Privados
        private bool ValidaEnviarXMLNFB(string arquivoEntrada, int tpAmbiente,  ref string msgResultado)
        {
            if (string.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = "o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!File.Exists(arquivoEntrada))
            {
                msgResultado = "arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            // Accepts the inclusive range from the numeric value of Producao to that of
            // HomologacaoAssistida.
            if (tpAmbiente > (int)EmissorNFSe.tpAmb.HomologacaoAssistida || tpAmbiente < (int)EmissorNFSe.tpAmb.Producao)
            {
                msgResultado = "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente.ToString() + ").";
                return true;
            }

            return false;
        }
        /// <summary>
        /// Maps the Status text inside Retorno to a result. PROCESSADO_COM_SUCESSO gives 0 with
        /// chaveAcesso and nNFSe, and ERRO gives -7 with MensagemErro. Any other value gives -9999,
        /// with the whole extracted XML as the message.
        /// </summary>
        private void TrataRetornoEnviarXMLNFB(ref string Xml, out string chaveAcesso, out string nNFSe, out string msgResultado, out int cdResultado)
        {
            chaveAcesso = string.Empty;
            nNFSe = string.Empty;
            msgResultado = string.Empty;
            cdResultado = 0;

            Xml = ManipulaXML.BuscaConteudoTag(Xml, "return", "ns2:NotaFiscalNacionalGerarResponse");

            string status = ManipulaXML.BuscaConteudoTag(Xml, "Status", "Retorno");

            if (status == "PROCESSADO_COM_SUCESSO")
            {
                msgResultado = "NFSe gerada com sucesso.";
                chaveAcesso = ManipulaXML.BuscaConteudoTag(Xml, "chaveAcesso", "Retorno");
                nNFSe = ManipulaXML.BuscaConteudoTag(Xml, "nNFSe", "Retorno");
                cdResultado = 0;
            }
            else if (status == "ERRO")
            {
                msgResultado = ManipulaXML.BuscaConteudoTag(Xml, "MensagemErro", "Retorno");
                cdResultado = -7;
            }
            else
            {
                msgResultado = Xml;
                cdResultado = -9999;
            }
        }
        #endregion
    }
}
