/*
 * Builds a lot XML from RPS text through Util.geraLoteRPS, passing some municipality codes under
 * another code and adjusting the Signature element for one of them. The certificate name is
 * trimmed or looked up and handed back through ref. The method returns true only when cStat is
 * 5800.
 */
using NFSeGarlerex.Ferramentas;
using System;

namespace NFSeGarlerex.Servicos
{
    internal class GeraLoteRPSSP
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        internal bool GerarLoteRPS(string cdMunicipio, ref string certificado, string loteRPSTXT,
                                                   out string xmlRetorno, string nrLote,
                                                   out int cStat, out string msgResultado, out string erros, string licenca)
        {
            xmlRetorno = "";
            erros = "";

            // codMun is copied before the Trim below, so it keeps the caller's exact text unless a
            // remap replaces it.
            string codMun = cdMunicipio;
            certificado = certificado.Trim();
            cdMunicipio = cdMunicipio.Trim();

            if (string.IsNullOrWhiteSpace(certificado))
            {
                cStat = NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402) return false;
            }

            // The code 3102605 is generated as 2222222, and 3522604 and 3530706 as 3506003. Any
            // other code passes through unchanged.
            if (cdMunicipio == "3102605")
            {
                codMun = "2222222";
            }
            else if (cdMunicipio == "3522604" || cdMunicipio == "3530706")
            {
                codMun = "3506003";
            }

            xmlRetorno = NFSe.geraLoteRPS(loteRPSTXT, nrLote,
                                                            certificado, codMun, out cStat, out msgResultado, out erros,
                                                            licenca);
            // For 3102605 the xmldsig namespace declaration is removed from Signature by text
            // replacement. This runs before the cStat check, so a failed result is altered too.
            if (cdMunicipio == "3102605")
            {
                xmlRetorno = xmlRetorno.Replace("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", "<Signature>");
            }

            if (cStat != 5800) return false;

            return true;
        }
    }
}
