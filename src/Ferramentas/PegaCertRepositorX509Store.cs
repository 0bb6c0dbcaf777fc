/*
 * Obtains the signing certificate either from a PFX file named in the input or from the current
 * user's personal certificate store. From the store, only certificates valid now and carrying the
 * digital-signature key usage are considered. One of these is then picked by subject name or
 * through a selection dialog.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace NFSeGarlerex.Ferramentas
{
    class PegaCertRepositorX509Store
    {
        /// <summary>
        /// certificaNome is trimmed and written back. When the dialog is used, the chosen subject
        /// is stored in it so the caller can pass it next time. Returns null with cStat -1 when no
        /// certificate matches or nothing is selected.
        /// </summary>
        internal static X509Certificate2 PegarCertRepositorX509Store(out string msgRet, out int cStat, ref string certificaNome)
        {
            cStat = 0;
            msgRet = "";
            certificaNome = certificaNome.Trim();
            
            if ((certificaNome.Length > 0) && certificaNome.StartsWith("ARQUIVO|", StringComparison.Ordinal))
            {
                certificaNome = certificaNome.Replace("ARQUIVO|", "");
                var indTraco = certificaNome.IndexOf("|");

                // Input of the form ARQUIVO|C:\a.pfx|abc gives the path C:\a.pfx and the password
                // abc. Everything after the first remaining pipe is the password, and a missing
                // pipe makes Substring throw.
                var dadosCertificado = certificaNome.Substring(0, indTraco);
                var senhaCertificado = certificaNome.Substring(indTraco + 1);

                return new X509Certificate2(dadosCertificado, senhaCertificado);
            }
            else
            {
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection certificates = store.Certificates;

                //Define se busca somente certificados válidos na data atual
                certificates = certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);

                //Busca dos certificados existentes na store o certificado pela distiguishedname
                X509Certificate2Collection certificadosPFX = certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);
                X509Certificate2Collection collection = null;
                if (!string.IsNullOrEmpty(certificaNome))
                {
                    collection = certificadosPFX.Find(X509FindType.FindBySubjectDistinguishedName, certificaNome, true);
                }
                else
                {
                    collection = X509Certificate2UI.SelectFromCollection(certificadosPFX, "Certificado(s) Digital(is) diponível(is)", "Selecione o Certificado Digital para uso no aplicatiovo", X509SelectionFlag.SingleSelection);
                }

                if (collection.Count > 0)
                {
                    //ATENÇÃO! Guarda para o cliente o nome do certificado selecionado. Assim ele pode informar o nome na próxima utilização da DLL
                    if (certificaNome == "")
                    {
                        certificaNome = collection[0].Subject;
                    }

                    msgRet = "Certificado digital foi selecionado.";
                    return collection[0];
                }
                else
                {
                    cStat = -1;
                    msgRet = "Erro nenhum certificado digital foi selecionado.";
                    return null;
                }
            }
        }
    }
}
