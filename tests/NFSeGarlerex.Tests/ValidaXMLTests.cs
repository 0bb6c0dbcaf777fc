/*
 * Checks that NFSeValidaXML rejects a path that does not exist. It must return false with cStat -1
 * and a message about the file path.
 */
using System.IO;
using Xunit;

namespace NFSeGarlerex.Tests
{
    public class ValidaXMLTests
    {
        [Fact]
        public void ValidaXML_ArquivoInexistente_RecusaComMensagemDoCaminho()
        {
            var emissor = new EmissorNFSe();
            // The random file name in the temp folder keeps the path from matching any existing
            // file.
            string arquivo = Path.Combine(Path.GetTempPath(), "nao-existe-" + Path.GetRandomFileName() + ".xml");

            // The city code is passed, but the test expects the missing file to be reported.
            bool ok = emissor.NFSeValidaXML(arquivo, "3550308", out int cStat, out string msg, out string erros, out int qtdErros);

            Assert.False(ok);
            Assert.Equal(-1, cStat);
            Assert.Contains("caminho do arquivo que será validado não foi informado ou não é válido", msg);
        }
    }
}
