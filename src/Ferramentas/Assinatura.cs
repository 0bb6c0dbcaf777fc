using System;
using System.Security.Cryptography.X509Certificates;

namespace NFSeGarlerex.Ferramentas
{
    class Assinatura
    {
        internal string Assinar(string xml, string tag, string atributoId, string certificado, out int cStat, out string msgResultado)
        {
            throw new NotImplementedException();
        }

        internal static string cSha1SP(string conteudo, X509Certificate2 cert)
        {
            throw new NotImplementedException();
        }
    }
}
