// Stand-in for NFSe_Util.dll, the outside NFS-e utility library that NFSeGarlerex calls and that
// can't be had here. Only the members the project calls, in the forms its callers use.
using System;

namespace NFSe_Util
{
    public class Util
    {
        public int PegaNomeCertificado(ref string nome, out string msg)
        {
            throw new NotImplementedException();
        }

        public string Assinar(string xml, string tag, string id, string certificado, out int cStat, out string msg)
        {
            throw new NotImplementedException();
        }

        public int ValidaXML(string xml, string cdMunicipio, out string msg, out int qtdErros, out string erros)
        {
            throw new NotImplementedException();
        }

        public string geraLoteRPS(string loteRPSTXT, string nrLote, string certificado, string cdMunicipio,
                                  out int cStat, out string msg, out string erros, string licenca)
        {
            throw new NotImplementedException();
        }

        public string geraLoteRPSSP2(string loteRPSTXT, string nrLote, string CNPJPrestador, string certificado, string cdMunicipio,
                                     out int cStat, out string msg, out string erros, string licenca)
        {
            throw new NotImplementedException();
        }

        public string geraLoteRPSDSF(string loteRPSTXT, string nrLote, string CNPJRemetente, string razaoSocialPrestador, string certificado,
                                     string cdMunicipio, out int cStat, out string msg, out string erros, string licenca)
        {
            throw new NotImplementedException();
        }

        public string geraLoteRPS_v2(string tipoLote, string loteRPSTXT, string nrLote, string certificado, string cdMunicipio,
                                     out int cStat, out string msg, out string erros, string licenca)
        {
            throw new NotImplementedException();
        }

        public string EnviaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string envioLoteRPS,
                                   out int cStat, out string msg, string CNPJPrestador,
                                   out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno,
                                   string proxy, string usuario, string senha, string licenca)
        {
            throw new NotImplementedException();
        }

        public string EnviaLoteRPSSincrono_v2(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string msgDados,
                                              out int cStat, out string msg, string CNPJPrestador,
                                              out string nrLote, out string dtRecebimento, out string protocolo, out string listaNFSe,
                                              out string listaMensagemAlertaRetorno, out string listaMensagemRetorno, out string listaMensagemRetornoLote,
                                              out string soapMsgTx, out string soapMsgRx,
                                              string proxy, string usuario, string senha, string licenca)
        {
            throw new NotImplementedException();
        }

        public string GerarNFSeEnvio_v2(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string envio,
                                        out int cStat, out string msg, out string listaNFSe, out string listaMensagemAlertaRetorno,
                                        out string listaMensagemRetorno, out string soapMsgTx, out string soapMsgRx,
                                        string proxy, string usuario, string senha, string licenca)
        {
            throw new NotImplementedException();
        }

        public string ConsultaLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string xmlEnvio,
                                      out int cStat, out string msg, string CNPJPrestador, string IMPrestador, string protocolo,
                                      out string listaMensagemRetorno, string proxy, string usuario, string senha, string licenca)
        {
            throw new NotImplementedException();
        }

        public string ConsultaNFSeRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string xmlEnvio,
                                      out int cStat, out string msg, string CNPJPrestador, string IMPrestador,
                                      string nrRPS, string serieRPS, string tpRPS,
                                      out string listaMensagemRetorno, string proxy, string usuario, string senha, string licenca)
        {
            throw new NotImplementedException();
        }
    }
}
