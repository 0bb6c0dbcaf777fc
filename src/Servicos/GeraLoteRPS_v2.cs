/*
 * Builds a lot XML through Util.geraLoteRPS_v2 from RPS text, lot number, certificate and
 * municipality. A blank certificate name is resolved first and handed back through ref. The method
 * returns true only when Util reports 5800.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class GeraLoteRPS_v2
    {
        internal bool GerarLoteRPS_v2(string cdMunicipio, ref string certificado, string loteRPSTXT,
                                               out string xmlRetorno, string nrLote,
                                                out int cStat, out string msgResultado, out string erros, string licenca, string tipoLote)
        {
            NFSe_Util.Util nfse = new NFSe_Util.Util();

            xmlRetorno = "";
            erros = "";
            certificado = certificado.Trim();
            cdMunicipio = cdMunicipio.Trim();

            if (string.IsNullOrWhiteSpace(certificado))
            {
                cStat = nfse.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402) return false;
            }

            // tipoLote is passed to Util first and unchecked.
            xmlRetorno = nfse.geraLoteRPS_v2(tipoLote, loteRPSTXT, nrLote,
                                                              certificado, cdMunicipio, out cStat, out msgResultado, out erros,
                                                              licenca);
            if (cStat != 5800) return false;

            return true;
        }
    }
}
