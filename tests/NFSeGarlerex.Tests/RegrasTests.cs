/*
 * Checks helpers that need no server: the file details of the library's own DLL, the CPF and CNPJ
 * check-digit and formatting rules in TrataDados, and the early refusal of NFSeGeraLoteRPSv2. Each
 * test calls the job or static method directly and compares its returned text and status with
 * exact values.
 */
using System.IO;
using NFSeGarlerex.Ferramentas;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The rules the jobs rest on, and the jobs that run without network or certificate.</summary>
    public class RegrasTests
    {
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        [Fact]
        public void PegaInfoArquivo_DaDllEDeArquivoInexistente()
        {
            string dll = typeof(EmissorNFSe).Assembly.Location;
            Assert.True(emissor.NFSePegaInfoArquivo(ref dll, out string versao, out string criacao, out string alteracao, out string msg));
            Assert.Equal(typeof(EmissorNFSe).Assembly.GetName().Version.ToString(), versao);
            // The expected time uses ToString() with no format, so it follows the current culture,
            // as the job's text must too.
            Assert.Equal(File.GetLastWriteTime(dll).ToString(), alteracao);
            Assert.Equal("Consulta realizada com sucesso.", msg);

            string inexistente = Path.Combine(Comum.PastaTemp(), "nada.dll");
            // A missing file gives false and a message that starts with Arquivo não localizado.
            // and may go on after it.
            Assert.False(emissor.NFSePegaInfoArquivo(ref inexistente, out versao, out criacao, out alteracao, out msg));
            Assert.StartsWith("Arquivo não localizado.", msg);
        }

        [Fact]
        public void TrataDados_DigitosDeCPFeCNPJ_AlfanumericoEInvalidoMantido()
        {
            Assert.True(TrataDados.ValidarCNPJ("11.222.333/0001-81"));
            Assert.False(TrataDados.ValidarCNPJ("11.222.333/0001-82"));
            // Letters are accepted in the body of a CNPJ; swapping the two check digits, 35 to 53,
            // must fail.
            Assert.True(TrataDados.ValidarCNPJ("12.ABC.345/01DE-35"));
            Assert.False(TrataDados.ValidarCNPJ("12.ABC.345/01DE-53"));
            Assert.True(TrataDados.ValidarCPF("529.982.247-25"));
            Assert.False(TrataDados.ValidarCPF("529.982.247-52"));

            // Punctuation is stripped only from valid numbers; an invalid one comes back exactly
            // as given.
            Assert.Equal("12ABC34501DE35", TrataDados.TratarCNPJCPF("12.ABC.345/01DE-35"));
            Assert.Equal("52998224725", TrataDados.TratarCNPJCPF("529.982.247-25"));
            Assert.Equal("11.222.333/0001-82", TrataDados.TratarCNPJCPF("11.222.333/0001-82"));
        }

        [Fact]
        public void GeraLoteRPSV203_ProvedorEMunicipioNaoSuportados_Recusa()
        {
            string pasta = Comum.PastaTemp();
            string rps = Path.Combine(pasta, "rps.xml");
            File.WriteAllText(rps, "<EnviarLoteRpsEnvio><Rps><Prestador><CpfCnpj><Cnpj>" + Comum.CNPJ + "</Cnpj></CpfCnpj></Prestador></Rps></EnviarLoteRpsEnvio>");
            string certificado = Comum.Certificado;

            // Municipality 9999999 with provider OUTRO and version 203 is refused with -5, and the
            // message names the job.
            bool ok = emissor.NFSeGeraLoteRPSv2("9999999", rps, "OUTRO", ref certificado, Path.Combine(pasta, "lote.xml"), "1",
                out string xml, out string msg, out int cStat, out string msgGravacao, out int cStatGravacao, "203");

            Assert.False(ok);
            Assert.Equal(-5, cStat);
            Assert.Equal("NFSeGeraLoteRPSv2: provedor e código município informado não é suportado.", msg);
        }
    }
}
