using System;
using System.IO;

namespace NFSeGarlerex.Tests
{
    /// <summary>What the tests share: the test certificate (stubs/certificados.sh) and a scratch folder.</summary>
    static class Comum
    {
        internal const string Certificado = "CN=EMPRESA TESTE NFSE LTDA:11222333000181";
        internal const string CNPJ = "11222333000181";

        internal static string PastaTemp()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "nfse-testes", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }
}
