/*
 * Trims the certificate name and passes it by ref to Util.PegaNomeCertificado, returning that
 * call's status code and message.
 */
using System;

namespace NFSeGarlerex.Servicos
{
    internal class PegaNomeCertificado
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();

        internal int PegarNomeCertificado(ref string nomeCertificado, out string msgResultado)
        {
            nomeCertificado = nomeCertificado.Trim();

            return NFSe.PegaNomeCertificado(ref nomeCertificado, out msgResultado);
        }
    }
}
