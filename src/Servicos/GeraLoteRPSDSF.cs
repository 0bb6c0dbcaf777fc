/*
 * Builds a lot XML in the DSF layout from RPS text through Util.geraLoteRPSDSF. Before that it
 * normalises the sender's CNPJ and resolves a certificate name when none is given. It returns true
 * only when Util reports 5800, with the XML, messages and errors in the out values.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class GeraLoteRPSDSF
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        internal bool GerarLoteRPSDSF(string cdMunicipio, string certificado, string loteRPSTXT,
                                                   out string xmlRetorno, string nrLote, string CNPJRemetente, string razaoSocialPrestador,
                                                   out int cStat, out string msgResultado, out string erros, string licenca)
        {
            xmlRetorno = "";
            erros = "";

            certificado = certificado.Trim();
            cdMunicipio = cdMunicipio.Trim();
            CNPJRemetente = TrataDados.TratarCNPJCPF(CNPJRemetente);

            if (string.IsNullOrWhiteSpace(certificado))
            {
                cStat = NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                // Any lookup code up to 5402 lets the build go on. Above 5402 it stops, with cStat
                // and msgResultado from the lookup.
                if (cStat > 5402) return false;
            }

            xmlRetorno = NFSe.geraLoteRPSDSF(loteRPSTXT, nrLote, CNPJRemetente, razaoSocialPrestador,
                                             certificado, cdMunicipio, out cStat, out msgResultado, out erros, licenca);

            if (cStat != 5800) return false;

            return true;
        }
    }
}
