using System.Linq;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    [Collection("Servidor")]
    public class AbrasfTests
    {
        private readonly ServidorFixture fx;

        public AbrasfTests(ServidorFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void ConsultaLote_ProtocoloDesconhecido_RpsNaoRecebido()
        {
            var emissor = new EmissorNFSe();

            bool ok = emissor.NFSeConsultaLoteRPS_V2("3530805", Comum.Certificado, 2, out string enviado, out int cStat, out string msg,
                Comum.CNPJ, "", "999000", out string mensagens, out string situacao, out string nrNFSe, out string codVerif,
                "2.04", out string resposta, fx.Proxy, "", "", "");

            Assert.True(ok, msg);
            Assert.Equal(-1001, cStat);
            Assert.Equal("1", situacao);
            Assert.StartsWith("E86|", mensagens);
            Assert.Contains("999000", mensagens);
        }
    }
}
