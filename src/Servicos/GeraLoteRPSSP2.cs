/*
 * Builds a lot XML through Util.geraLoteRPSSP2 from RPS text, the lot number and the prestador's
 * CNPJ. A certificate name is looked up when blank and returned through ref. The method returns
 * true only on cStat 5800.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class GeraLoteRPSSP2
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        internal bool GerarLoteRPSSP2(string cdMunicipio, ref string certificado, string loteRPSTXT,
                                                   out string xmlRetorno, string nrLote,
                                                   out int cStat, out string msgResultado, string CNPJPrestador, out string erros, string licenca)
        {
            xmlRetorno = "";
            erros ="";
        
            certificado = certificado.Trim();
            cdMunicipio = cdMunicipio.Trim();
            // The CNPJ is reduced to digits with RetornaApenasNumeros before it goes into the lot.
            CNPJPrestador = TrataDados.RetornaApenasNumeros(CNPJPrestador);
            
            if (string.IsNullOrWhiteSpace(certificado))
            {
                cStat = NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402) return false;
            }

            xmlRetorno = NFSe.geraLoteRPSSP2(loteRPSTXT, nrLote, CNPJPrestador, certificado, cdMunicipio, out cStat, out msgResultado, out erros,  licenca);

            if (cStat != 5800) return false;

            return true;
        }
    }
}
