/*
 * Exposes the library to COM callers through one class whose public methods each hand a single
 * call to a service object in the Servicos or Ferramentas namespaces and return its value
 * unchanged. The class has no fields or shared state, and every call builds a fresh service
 * instance, so calls are independent, need no order and leave nothing behind. Results come back
 * only through the return value and the out and ref parameters. C# makes the called service assign
 * every out before returning, and a ref parameter comes back holding whatever the service left in
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace NFSeGarlerex
{
    /// <summary>
    /// Classe de entrada da biblioteca para os programas que a chamam via COM. Cada método cria a
    /// classe do serviço e repassa os parâmetros como recebidos.
    /// </summary>
    [ComVisible(true)]
    public class EmissorNFSe
    {
        /// <summary>
        /// Names environment codes 1 and 2, but no method here takes it as a parameter type.
        /// Callers pass the plain number (Producao is 1), and any other int reaches the service
        /// unchanged.
        /// </summary>
        public enum tpAmb
        {
            Producao = 1,
            HomologacaoAssistida = 2
        }

        /// <summary>
        /// The bool and the four outs (status code, message, error text and error count) all come
        /// from one ValidarXML call. cdMunicipioPrest is forwarded as the second argument.
        /// </summary>
        public bool NFSeValidaXML(string arquivoXML, string cdMunicipioPrest, out int cStat, out string msgResultado,
            out string erros, out int qtdErros)
        {
            return new Servicos.ValidaXML().ValidarXML(arquivoXML, cdMunicipioPrest, out cStat, out msgResultado, out erros, out qtdErros);
        }

        /// <summary>
        /// Returns an int status instead of a bool. nomeCertificado is ref, so the value
        /// PegarNomeCertificado leaves in it replaces the caller's string.
        /// </summary>
        public int NFSePegaNomeCertificado(ref string nomeCertificado, out string msgResultado)
        {
            return new Servicos.PegaNomeCertificado().PegarNomeCertificado(ref nomeCertificado, out msgResultado);
        }

        /// <summary>
        /// The only entry served from the Ferramentas namespace. nomeArq is ref and may come back
        /// changed, and the version and both dates return as strings rather than typed values.
        /// </summary>
        public bool NFSePegaInfoArquivo(ref string nomeArq, out string versaoArq, out string dataArquivo, out string dtUltAlteracao,
            out string msgResultado)
        {
            return new Ferramentas.PegaInfoArquivo().PegarInfoArquivo(ref nomeArq, out versaoArq, out dataArquivo, out dtUltAlteracao, out msgResultado);
        }

        /// <summary>
        /// XMLEnvio is ref: the caller's text goes in, and whatever ConsultarLoteRPS leaves there
        /// comes back. Protocolo, CNPJPrestador and IMPrestador are plain inputs, and the reply
        /// travels through xmlRetorno, cStat and msgResultado.
        /// </summary>
        public bool NFSeConsultaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string XMLEnvio,
            out string xmlRetorno, out int cStat, out string msgResultado, string CNPJPrestador,
            string IMPrestador, string Protocolo, out string listaMensagemRetorno, string proxy,
            string usuario, string senha, string licenca)
        {
            return new Servicos.ConsultaLoteRPS().ConsultarLoteRPS(cdMunicipio, certificado, tpAmbiente, versao, ref XMLEnvio, out xmlRetorno, out cStat, out msgResultado, CNPJPrestador, IMPrestador, Protocolo, out listaMensagemRetorno, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// Adds the RPS number, series and type as strings, plus the arquivoLote and arquivoSaida
        /// paths. All twenty arguments are forwarded in declared order, and xmlEnvio is ref as in
        /// NFSeConsultaLoteRPS.
        /// </summary>
        public bool NFSeConsultaNFSeRPS(string cdMunPrestador, string certificado, int tpAmbiente, string versao, ref string xmlEnvio,
            string arquivoLote, string arquivoSaida, out int cStat, out string msgResultado,
            out string xmlRetorno, string CNPJPrestador, string IMPrestador, string nrRPS, string serieRPS,
            string tpRPS, out string listaMensagemRetorno, string proxy, string usuario, string senha,
            string licenca)
        {
            return new Servicos.ConsultaNFSeRPS().ConsultarNFSeRPS(cdMunPrestador, certificado, tpAmbiente, versao, ref xmlEnvio, arquivoLote, arquivoSaida, out cStat, out msgResultado, out xmlRetorno, CNPJPrestador, IMPrestador, nrRPS, serieRPS, tpRPS, out listaMensagemRetorno, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// Returns a string, not a bool, and forwards to EnviaLoteRPSAssinc. The lot number,
        /// reception date and protocolo come back as separate out strings beside the message list.
        /// </summary>
        public string NFSeEnviaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, string arquivoEntrada,
            string arquivoResposta, out int cdResultado, out string msgResultado, string CNPJPrestador,
            out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno,
            string proxy, string usuario, string senha, string licencaDll)
        {
            return new Servicos.EnviaLoteRPS().EnviaLoteRPSAssinc(cdMunicipio, certificado, tpAmbiente, versao, arquivoEntrada, arquivoResposta, out cdResultado, out msgResultado, CNPJPrestador, out nrLote, out dtRecebimento, out protocolo, out listaMensagemRetorno, proxy, usuario, senha, licencaDll);
        }

        /// <summary>
        /// msgDados is ref, and both SOAP texts return through soapMsgTx and soapMsgRx.
        /// tipoAmbiente takes the position the other senders give tpAmbiente, and the NFS-e list
        /// and three message lists are separate outs.
        /// </summary>
        public string NFSeEnviaLoteRPSSincrono_V2(string cdMunicipio, string certificado, int tipoAmbiente, string versao, string arquivoEntrada,
            string arquivoResposta, ref string msgDados, out int cdResultado, out string msgResultado,
            string CNPJPrestador, out string nrLote, out string dtRecebimento, out string protocolo,
            out string listaNFSe, out string listaMensagemRetorno, out string listaMsgAlertaRetorno,
            out string listaMensagemRetornoLote, out string soapMsgTx, out string soapMsgRx, string proxy,
            string usuario, string senha, string licencaDll)
        {
            return new Servicos.EnviaLoteRPSSincrono().EnviaLoteRPSSincrono_v2(cdMunicipio, certificado, tipoAmbiente, versao, arquivoEntrada, arquivoResposta, ref msgDados, out cdResultado, out msgResultado, CNPJPrestador, out nrLote, out dtRecebimento, out protocolo, out listaNFSe, out listaMensagemRetorno, out listaMsgAlertaRetorno, out listaMensagemRetornoLote, out soapMsgTx, out soapMsgRx, proxy, usuario, senha, licencaDll);
        }

        /// <summary>
        /// The int parameter tpAmb shares its name with the nested enum. Inside this method the
        /// simple name resolves to the parameter, so the int is what gets forwarded.
        /// </summary>
        public string NFSeGeraNFSe_V2(string cdMunic, string certificado, int tpAmb, string versao, string arquivoEntrada,
            string arquivoResposta, out int cStat, out string msgResultado, out string listaNFSe,
            out string listaMensagemAlertaRetorno, out string listaMensagemRetorno, out string SoapMsgTx,
            out string SoapMsgRx, string proxy, string usuario, string senha, string licenca)
        {
            return new Servicos.GeraNFSeEnvioV2().GerarNFSeEnvioV2(cdMunic, certificado, tpAmb, versao, arquivoEntrada, arquivoResposta, out cStat, out msgResultado, out listaNFSe, out listaMensagemAlertaRetorno, out listaMensagemRetorno, out SoapMsgTx, out SoapMsgRx, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// certificado is ref here, unlike in NFSeGeraLoteRPSDSF, so the name GerarLoteRPS leaves
        /// in it returns to the caller. loteRPSTXT and nrLote go in, and the result comes out in
        /// xmlRetorno, with erros beside it.
        /// </summary>
        public bool NFSeGeraLoteRPS(string cdMunicipio, ref string certificado, string loteRPSTXT, out string xmlRetorno,
            string nrLote, out int cStat, out string msgResultado, out string erros, string licenca)
        {
            return new Servicos.GeraLoteRPSSP().GerarLoteRPS(cdMunicipio, ref certificado, loteRPSTXT, out xmlRetorno, nrLote, out cStat, out msgResultado, out erros, licenca);
        }

        /// <summary>
        /// Same shape as NFSeGeraLoteRPS, with CNPJPrestador added between msgResultado and erros.
        /// The forwarding call repeats that order, so any change to the COM signature needs the
        /// same change in the call.
        /// </summary>
        public bool NFSeGeraLoteRPSSP2(string cdMunicipio, ref string certificado, string loteRPSTXT, out string xmlRetorno,
            string nrLote, out int cStat, out string msgResultado, string CNPJPrestador, out string erros,
            string licenca)
        {
            return new Servicos.GeraLoteRPSSP2().GerarLoteRPSSP2(cdMunicipio, ref certificado, loteRPSTXT, out xmlRetorno, nrLote, out cStat, out msgResultado, CNPJPrestador, out erros, licenca);
        }

        /// <summary>
        /// Takes certificado by value, so any reassignment inside GerarLoteRPSDSF stays local.
        /// CNPJRemetente and razaoSocialPrestador are extra inputs placed between nrLote and the
        /// outs.
        /// </summary>
        public bool NFSeGeraLoteRPSDSF(string cdMunicipio, string certificado, string loteRPSTXT, out string xmlRetorno, string nrLote,
            string CNPJRemetente, string razaoSocialPrestador, out int cStat, out string msgResultado,
            out string erros, string licenca)
        {
            return new Servicos.GeraLoteRPSDSF().GerarLoteRPSDSF(cdMunicipio, certificado, loteRPSTXT, out xmlRetorno, nrLote, CNPJRemetente, razaoSocialPrestador, out cStat, out msgResultado, out erros, licenca);
        }

        /// <summary>
        /// tipoLote comes last, after licenca, both here and in the GerarLoteRPS_v2 call.
        /// certificado is ref as in NFSeGeraLoteRPS.
        /// </summary>
        public bool NFSeGeraLoteRPS_v2(string cdMunicipio, ref string certificado, string loteRPSTXT, out string xmlRetorno,
            string nrLote, out int cStat, out string msgResultado, out string erros, string licenca,
            string tipoLote)
        {
            return new Servicos.GeraLoteRPS_v2().GerarLoteRPS_v2(cdMunicipio, ref certificado, loteRPSTXT, out xmlRetorno, nrLote, out cStat, out msgResultado, out erros, licenca, tipoLote);
        }

        /// <summary>
        /// Unlike the other lot builders, the XML is ref and serves as both input and output, the
        /// municipality is an int, and no licence is passed. salvouArq comes back as its own bool,
        /// apart from cStat.
        /// </summary>
        public bool NFSeGeraLoteRPSSPSP(ref string XML, int cdMunicipio, string CNPJCPFPrestador, string nomeCertificado,
            string sPathArquivoSaida, out string msgRetLiteral, out int cStat, out bool salvouArq)
        {
            return new Servicos.GeraLoteRPSSPSP().GerarLoteRPSSPSP(ref XML, cdMunicipio, CNPJCPFPrestador, nomeCertificado, sPathArquivoSaida, out msgRetLiteral, out cStat, out salvouArq);
        }

        /// <summary>
        /// Returns a string and has no arquivoResposta, unlike NFSeEnviaLoteRPS. The results arrive
        /// as separate outs, with retSucesso a bool kept apart from cdResultado.
        /// </summary>
        public string NFSeEnviaLoteRPSSP(string cdMunicipio, string certificado, int tpAmbiente, string versao, string arquivoEntrada,
            out int cdResultado, out string msgResultado, string CNPJPrestador, out string retChaveNFeRPS,
            out string retAlertas, out string retErros, out bool retSucesso, out string retNumLote,
            string proxy, string usuario, string senha, string licencaDll)
        {
            return new Servicos.EnviaLoteRPSSP().EnviarLoteRPSSP(cdMunicipio, certificado, tpAmbiente, versao, arquivoEntrada, out cdResultado, out msgResultado, CNPJPrestador, out retChaveNFeRPS, out retAlertas, out retErros, out retSucesso, out retNumLote, proxy, usuario, senha, licencaDll);
        }

        /// <summary>
        /// The only entry without the NFSe prefix, and it takes no certificate, proxy or
        /// environment. The dates travel as strings and pagina as an int, and the notes, alerts,
        /// errors and message come back as four strings.
        /// </summary>
        public bool ConsultarNFSeRecebidasSP(string versaoXml, string cnpjCpfRemetente, string cnpjCpfTomadorEmissor,
            string inscrMunicTomadorPrestador, string dtInicio, string dtFim, int pagina, string licenca,
            out int cStat, out string retNFes, out string retAlertas, out string retErros,
            out string retMsgResultado)
        {
            return new Servicos.ConsultaNFSeRecebidasSaoPaulo().ConsultarNFSeRecebidasSP(versaoXml, cnpjCpfRemetente, cnpjCpfTomadorEmissor, inscrMunicTomadorPrestador, dtInicio, dtFim, pagina, licenca, out cStat, out retNFes, out retAlertas, out retErros, out retMsgResultado);
        }

        /// <summary>
        /// Easily confused with NFSeGeraLoteRPS_v2, which differs only by the underscore and calls
        /// another service class. versaoXml is optional with default "203" and is always forwarded.
        /// Two status pairs return: cStat with msgResultado, and cStatGravacao with
        /// msgResulGravacao.
        /// </summary>
        public bool NFSeGeraLoteRPSv2(string codMunicipio, string pathArquivoXMLRPS, string provedor, ref string nomeCertificado,
            string pathArquivoXML, string lote, out string retXMLgerado, out string msgResultado,
            out int cStat, out string msgResulGravacao, out int cStatGravacao, string versaoXml = "203")
        {
            return new Servicos.ABRASF2_03.GeraLoteRPSV203().GerarLoteRPSV203(codMunicipio, pathArquivoXMLRPS, provedor, ref nomeCertificado, pathArquivoXML, lote, out retXMLgerado, out msgResultado, out cStat, out msgResulGravacao, out cStatGravacao, versaoXml);
        }

        /// <summary>
        /// Forwards to EnviarLoteRPSv203Assinc. Besides the lot, date and protocol outs, it returns
        /// a second status pair, msgResultGravacao and cStatGravacao.
        /// </summary>
        public string NFSeEnviaLoteRPSv203(string cdMunicipio, string certificado, int tpAmbiente, string versaoDados, string arquivoEntrada,
            string arquivoResposta, out int cdResultado, out string msgResultado, string CNPJPrestador,
            out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno,
            out string msgResultGravacao, out int cStatGravacao, string proxy, string usuario, string senha,
            string licencaDll)
        {
            return new Servicos.ABRASF2_03.EnviaLoteRPSv203().EnviarLoteRPSv203Assinc(cdMunicipio, certificado, tpAmbiente, versaoDados, arquivoEntrada, arquivoResposta, out cdResultado, out msgResultado, CNPJPrestador, out nrLote, out dtRecebimento, out protocolo, out listaMensagemRetorno, out msgResultGravacao, out cStatGravacao, proxy, usuario, senha, licencaDll);
        }

        /// <summary>
        /// Returns a bool, unlike the string-returning senders. msgDados is out rather than ref, so
        /// no caller value goes in. pathRet defaults to an empty string, and cdGrav is a status
        /// with no message out of its own.
        /// </summary>
        public bool NFSeEnviaLoteRPSv203Sincrono(string cdMunic, string certif, int amb, string versao, string pathEntr, out string msgDados,
            out int cdResult, out string msgResult, string CNPJPrest, out string nrNFSe, out string dtReceb,
            out string prot, out string lsNFSe, out string lsMsgRet, out string lsMsgAlertaRet,
            out string lsMsgRetLote, out string retSoapEnviada, out string retSoapReceb, out int cdGrav,
            string px, string usu, string pw, string licenc, string pathRet = "")
        {
            return new Servicos.ABRASF2_03.EnviaLoteRPSv203Sincrono().EnviarLoteRPSv203Sincrono(cdMunic, certif, amb, versao, pathEntr, out msgDados, out cdResult, out msgResult, CNPJPrest, out nrNFSe, out dtReceb, out prot, out lsNFSe, out lsMsgRet, out lsMsgAlertaRet, out lsMsgRetLote, out retSoapEnviada, out retSoapReceb, out cdGrav, px, usu, pw, licenc, pathRet);
        }

        /// <summary>
        /// Int32 and String are the same types as int and string, so the COM signature matches the
        /// others. No request XML goes in: protocolo and the prestador's CNPJ/CPF and IM are the
        /// inputs, and xmlEnviadoWs is out only.
        /// </summary>
        public bool NFSeConsultaLoteRPS_V2(string cdMunicipio, string certificado, Int32 tpAmbiente, out String xmlEnviadoWs, out Int32 cStat,
            out String msgResultado, String CNPJCPFPrestador, String IMPrestador, String protocolo,
            out String listaMensagemRetorno, out String situacaoRPS, out String nrNFSe,
            out String CodVerificacao, String versaoXML, out String xmlResposta, string proxy, string usuario,
            string senha, string licenca)
        {
            return new Servicos.ABRASF2_03.ConsultaLoteRPS203().ConsultarLoteRPS203(cdMunicipio, certificado, tpAmbiente, out xmlEnviadoWs, out cStat, out msgResultado, CNPJCPFPrestador, IMPrestador, protocolo, out listaMensagemRetorno, out situacaoRPS, out nrNFSe, out CodVerificacao, versaoXML, out xmlResposta, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// The RPS number and type arrive as ints (mumeroRPS, tipo), while NFSeConsultaNFSeRPS
        /// takes them as strings. serie stays a string.
        /// </summary>
        public bool NFSeConsultarNfseRps_V2(string cdMunicipio, string certificado, int tpAmbiente, out string xmlEnviadoWs, out int cStat,
            out string msgResultado, string CNPJCPFPrestador, string IMPrestador, int mumeroRPS, string serie,
            int tipo, out string listaMensagemRetorno, out string situacaoRPS, out string nrNFSe,
            out string CodVerificacao, string versaoXML, out string xmlResposta, string proxy, string usuario,
            string senha, string licenca)
        {
            return new Servicos.ABRASF2_03.ConsultaNfseRpsEnvio_V2().ConsultarNfseRpsEnvio_V2(cdMunicipio, certificado, tpAmbiente, out xmlEnviadoWs, out cStat, out msgResultado, CNPJCPFPrestador, IMPrestador, mumeroRPS, serie, tipo, out listaMensagemRetorno, out situacaoRPS, out nrNFSe, out CodVerificacao, versaoXML, out xmlResposta, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// nrNFSe is an input placed among the outs, between dhCancelamento and CodVerificacao, and
        /// is forwarded in that same position.
        /// </summary>
        public bool NFSeConsultaNfseServicoPrestado203(string cdMunicipio, string certificado, int tpAmbiente, out string xmlEnviadoWs, out int cStat,
            out string msgResultado, string CNPJCPFPrestador, string IMPrestador,
            out string listaMensagemRetorno, out string sNFSeXML, out string dhCancelamento, string nrNFSe,
            out string CodVerificacao, string versaoXML, out string xmlResposta, string proxy, string usuario,
            string senha, string licenca)
        {
            return new Servicos.ABRASF2_03.ConsultaNfseServicoPrestado203().ConsultarNfseServicoPrestado203(cdMunicipio, certificado, tpAmbiente, out xmlEnviadoWs, out cStat, out msgResultado, CNPJCPFPrestador, IMPrestador, out listaMensagemRetorno, out sNFSeXML, out dhCancelamento, nrNFSe, out CodVerificacao, versaoXML, out xmlResposta, proxy, usuario, senha, licenca);
        }

        /// <summary>
        /// cdCancelamento is passed as a string code, and dhCancelamento comes back as a string.
        /// msgDados is out only, and cdLicenca closes the list.
        /// </summary>
        public bool NFSeCancelarNFSe_V2(string cdMunicipio, string certificado, Int32 tpAmbiente, out String msgDados, out Int32 cStat,
            out String msgResultado, String CNPJCPFPrestador, String IMPrestador, String nrNFSe,
            String cdCancelamento, String versaoXML, out String xmlRetWs, out String dhCancelamento,
            out String listaMensagemRetorno, string proxy, string usuario, string senha, string cdLicenca)
        {
            return new Servicos.ABRASF2_03.CancelaNFSe203().CancelarNFSe203(cdMunicipio, certificado, tpAmbiente, out msgDados, out cStat, out msgResultado, CNPJCPFPrestador, IMPrestador, nrNFSe, cdCancelamento, versaoXML, out xmlRetWs, out dhCancelamento, out listaMensagemRetorno, proxy, usuario, senha, cdLicenca);
        }

        /// <summary>
        /// Goes to the NFB namespace. arquivoEntrada is passed by value, while the sent XML and the
        /// returned XML both come back as outs, next to chaveAcesso and nNFSe.
        /// </summary>
        public bool NFSeEnviaXMLNFB(string cdMunicipio, string certificado, int tpAmbiente, string versaoDados, string arquivoEntrada,
            out int cdResultado, out string msgResultado, string CNPJPrestador, out string chaveAcesso,
            out string nNFSe, out string XMLEnviadoWS, out string XMLWSRetorno, string proxy, string usuario,
            string senha, string licencaDll)
        {
            return new Servicos.NFB.EnviaXMLNFB().EnviarXMLNFB(cdMunicipio, certificado, tpAmbiente, versaoDados, arquivoEntrada, out cdResultado, out msgResultado, CNPJPrestador, out chaveAcesso, out nNFSe, out XMLEnviadoWS, out XMLWSRetorno, proxy, usuario, senha, licencaDll);
        }

        /// <summary>
        /// Forwards to EnviarXMLDPSRest in its own argument order. The path and certificate come
        /// first, licencaDll and versaoDados sit before the outs, and the three proxy values close
        /// the list. salvouXML is a bool returned apart from cdResultado.
        /// </summary>
        public bool NFSeEnviaXMLDPS(string cdMunicipio, string pathXmlEnvio, string certificado, int tpAmbiente, string DirGravaXML,
            string licencaDll, string versaoDados, out string msgDados, out string msgResultado,
            out int cdResultado, out string XMLNFSe, out bool salvouXML, out string retornoXMLWS,
            out string chDPS, out string chNFSe, out string dhProcessamento, out string codAutenticidade,
            string proxy, string usuarioProxy, string senhaProxy)
        {
            return new Servicos.NFB.EnviaXMLDPS().EnviarXMLDPSRest(cdMunicipio, pathXmlEnvio, certificado, tpAmbiente, DirGravaXML, licencaDll, versaoDados, out msgDados, out msgResultado, out cdResultado, out XMLNFSe, out salvouXML, out retornoXMLWS, out chDPS, out chNFSe, out dhProcessamento, out codAutenticidade, proxy, usuarioProxy, senhaProxy);
        }

        /// <summary>
        /// dhEvent is a caller-supplied string, and codMotivo is an int beside the free-text
        /// motivoCancelamento. The result code is named cStat here, while
        /// NFSeCancelaSubstituicaoNFB calls it cdResultado.
        /// </summary>
        public bool NFSeCancelaEvNFB(string cdMunicipio, string certificado, string chaveNFSe, int tipoAmb, string versaoAplic,
            string dhEvent, string CNPJCPFAutor, string versaoXML, string motivoCancelamento, int codMotivo,
            string dirGravaXML, out string msgDados, out string msgResultado, out int cStat,
            out string retornoXMLWS, string licencaDll, string proxy, string usuarioProxy, string senhaProxy)
        {
            return new Servicos.NFB.CancelaEvNFB().CancelarEvNFB(cdMunicipio, certificado, chaveNFSe, tipoAmb, versaoAplic, dhEvent, CNPJCPFAutor, versaoXML, motivoCancelamento, codMotivo, dirGravaXML, out msgDados, out msgResultado, out cStat, out retornoXMLWS, licencaDll, proxy, usuarioProxy, senhaProxy);
        }

        /// <summary>
        /// Same inputs as NFSeCancelaEvNFB, but its outs are msgResultado, cdResultado,
        /// XMLWSRetorno and XMLEnviadoWS, in that order, with no msgDados.
        /// </summary>
        public bool NFSeCancelaSubstituicaoNFB(string cdMunicipio, string certificado, string chaveNFSe, int tpAmbiente, string versaoAplic,
            string dhEvent, string CNPJCPFAutor, string versaoXML, string motivoCancelamento, int codMotivo,
            string dirGravaXML, out string msgResultado, out int cdResultado, out string XMLWSRetorno,
            out string XMLEnviadoWS, string licencaDll, string proxy, string usuarioProxy, string senhaProxy)
        {
            return new Servicos.NFB.CancelaSubstituicaoNFB().CancelarSubstituicaoNFB(cdMunicipio, certificado, chaveNFSe, tpAmbiente, versaoAplic, dhEvent, CNPJCPFAutor, versaoXML, motivoCancelamento, codMotivo, dirGravaXML, out msgResultado, out cdResultado, out XMLWSRetorno, out XMLEnviadoWS, licencaDll, proxy, usuarioProxy, senhaProxy);
        }

        /// <summary>
        /// Queries by chaveNFSe and CNPJCPFAutor. No version string is passed, and salvouXML comes
        /// back next to retornoXMLWS.
        /// </summary>
        public bool NFSeConsultaNFBDPSSIL(string cdMunicipio, string certificado, string chaveNFSe, int tipoAmb, string CNPJCPFAutor,
            string DirGravaXML, out string msgDados, out string msgResultado, out int cStat,
            out string retornoXMLWS, out bool salvouXML, string licencaDll, string proxy, string usuarioProxy,
            string senhaProxy)
        {
            return new Servicos.NFB.ConsultaNFBDPSSIL().ConsultarNFBDPSSIL(cdMunicipio, certificado, chaveNFSe, tipoAmb, CNPJCPFAutor, DirGravaXML, out msgDados, out msgResultado, out cStat, out retornoXMLWS, out salvouXML, licencaDll, proxy, usuarioProxy, senhaProxy);
        }

        /// <summary>
        /// The SigissWeb entries put the environment first and take the municipality as an int. pw
        /// is separate from the proxy's usuarioProxy and senhaProxy, and chLicenca comes last.
        /// </summary>
        public bool NFSeEnviarRPSSigissWeb(int tpAmbiente, string pathAarquivoEntrada, int cdMunicipio, out string retMensagem, out int cStat,
            string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy,
            string chLicenca)
        {
            return new Servicos.SigissWeb.EnviaRPSSigissWeb().EnviarRPSSigissWeb(tpAmbiente, pathAarquivoEntrada, cdMunicipio, out retMensagem, out cStat, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }

        /// <summary>
        /// Returns a string and looks the note up by the int notaFiscal plus serie. pathXML is an
        /// input, and the msgResulGravacao and cStatGravacao pair comes back apart from retMensagem
        /// and cStat.
        /// </summary>
        public string NFSeBuscarXMLNFSeSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, out string retMensagem,
            out int cStat, string pathXML, out string msgResulGravacao, out int cStatGravacao,
            string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy, string senhaProxy,
            string chLicenca)
        {
            return new Servicos.SigissWeb.BuscaXMLNFSeSigissWeb().BuscarXMLNFSeSigissWeb(tpAmbiente, notaFiscal, serie, cdMunicipio, out retMensagem, out cStat, pathXML, out msgResulGravacao, out cStatGravacao, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }

        /// <summary>
        /// Mirrors NFSeBuscarXMLNFSeSigissWeb, but the lookup uses the int rps instead of
        /// notaFiscal.
        /// </summary>
        public string NFSeBuscarXMLRPSSigissWeb(int tpAmbiente, int rps, string serie, int cdMunicipio, out string retMensagem, out int cStat,
            string pathXML, out string msgResulGravacao, out int cStatGravacao, string CNPJCPFPrestador,
            string pw, string proxy, string usuarioProxy, string senhaProxy, string chLicenca)
        {
            return new Servicos.SigissWeb.BuscaXMLRPSSigissWeb().BuscarXMLRPSSigissWeb(tpAmbiente, rps, serie, cdMunicipio, out retMensagem, out cStat, pathXML, out msgResulGravacao, out cStatGravacao, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }

        /// <summary>
        /// Returns only the bool plus retMensagem and cStat, with no out for content. cdMinicipio
        /// is the municipality as spelled.
        /// </summary>
        public bool NFSeBuscarPDFNFSeSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMinicipio, out string retMensagem,
            out int cStat, string CNPJCPFPrestador, string pw, string proxy, string usuarioProxy,
            string senhaProxy, string chLicenca)
        {
            return new Servicos.SigissWeb.BuscaPDFNFSeSigissWeb().BuscarPDFNFSeSigissWeb(tpAmbiente, notaFiscal, serie, cdMinicipio, out retMensagem, out cStat, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }

        /// <summary>
        /// motivo is free text placed right after cdMunicipio. The outcome comes back in the bool,
        /// retMensagem and cStat.
        /// </summary>
        public bool NFSeCancelarNFSeSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, string motivo,
            out string retMensagem, out int cStat, string CNPJCPFPrestador, string pw, string proxy,
            string usuarioProxy, string senhaProxy, string chLicenca)
        {
            return new Servicos.SigissWeb.CancelaNFSeSigissWeb().CancelarNFSeSigissWeb(tpAmbiente, notaFiscal, serie, cdMunicipio, motivo, out retMensagem, out cStat, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }

        /// <summary>
        /// ccPrestador takes the place motivo has in NFSeCancelarNFSeSigissWeb. Otherwise the
        /// signature and forwarding match that method.
        /// </summary>
        public bool NFSeEnviarNFSeTomadoPrestadorSigissWeb(int tpAmbiente, int notaFiscal, string serie, int cdMunicipio, string ccPrestador,
            out string retMensagem, out int cStat, string CNPJCPFPrestador, string pw, string proxy,
            string usuarioProxy, string senhaProxy, string chLicenca)
        {
            return new Servicos.SigissWeb.EnviaNFSeTomadoPrestadorSigissWeb().EnviarNFSeTomadoPrestadorSigissWeb(tpAmbiente, notaFiscal, serie, cdMunicipio, ccPrestador, out retMensagem, out cStat, CNPJCPFPrestador, pw, proxy, usuarioProxy, senhaProxy, chLicenca);
        }
    }
}
