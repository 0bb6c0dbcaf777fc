/*
 * Drives the national NFS-e substitution and cancellation event jobs of EmissorNFSe with a proxy
 * that reaches nothing, so every result comes from local work. Substitui and CancelaEv fix the
 * municipality, key and versions, and vary only the author, environment, reason and folder.
 * RecusaSubstituicao and RecusaCancelaEv add the shared rejection checks and hand back the
 * message. The first test parses the returned XML and checks its signature with SignedXml; the
 * second feeds one bad input at a time.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>National NFS-e jobs without the network: the signed substitution event and the input checks of the events.</summary>
    public class NFBRegrasTests
    {
        // Nothing listens on port 9: a check that let a call through would fail there with another code.
        const string Proxy = "http://127.0.0.1:9";
        const string Chave = "35060031211222333000181000000000001260112345678901";
        private readonly EmissorNFSe emissor = new EmissorNFSe();

        private bool Substitui(string autor, int amb, string motivo, string pasta, out int cd, out string msg, out string enviado)
        {
            // The out arguments reach the job as message then code, the reverse of this helper's
            // parameter order; enviado receives the pedRegEvento XML the job produced.
            return emissor.NFSeCancelaSubstituicaoNFB("3506003", Comum.Certificado, Chave, amb, "1.0", "2026-01-10T10:00:00-03:00", autor, "1.00",
                motivo, 1, pasta, out msg, out cd, out string retorno, out enviado, "", Proxy, "", "");
        }

        private bool CancelaEv(string autor, int amb, string motivo, int codMotivo, out int cStat, out string msg)
        {
            return emissor.NFSeCancelaEvNFB("3506003", Comum.Certificado, Chave, amb, "1.0", "", autor, "1.00", motivo, codMotivo, Comum.PastaTemp(),
                out string dados, out msg, out cStat, out string retorno, "", Proxy, "", "");
        }

        [Fact]
        public void CancelaSubstituicaoNFB_DevolvePedRegEventoAssinadoAposInfPedReg()
        {
            // Success with code 0 while Proxy points at port 9 shows that the event is built and
            // signed without a server reply.
            Assert.True(Substitui("11.222.333/0001-81", 2, "Nota substituida por outra", "", out int cd, out string msg, out string enviado), msg);
            Assert.Equal(0, cd);

            // PreserveWhitespace keeps the text exactly as signed; dropping whitespace on load
            // could change the digested bytes and make CheckSignature fail.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(enviado);
            Assert.Equal("pedRegEvento", doc.DocumentElement.LocalName);
            XmlElement inf = (XmlElement)doc.GetElementsByTagName("infPedReg", "*")[0];
            // The event code 101101 appears twice: as the Id suffix after PRE and the key, and in
            // the e101101 element name.
            Assert.Equal("PRE" + Chave + "101101", inf.GetAttribute("Id"));
            Assert.Equal(Comum.CNPJ, inf["CNPJAutor"].InnerText);
            Assert.Equal("Nota substituida por outra", inf["e101101"]["xMotivo"].InnerText);
            XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            // With whitespace preserved, any text node between the two would become
            // PreviousSibling, so this also checks that Signature follows infPedReg directly.
            Assert.Same(inf, assinatura.PreviousSibling);
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(assinatura);
            Assert.True(signedXml.CheckSignature());
            // cMotivo was sent as 1, so writing 2 changes signed content, and the same signature
            // must now fail.
            inf["e101101"]["cMotivo"].InnerText = "2";
            Assert.False(signedXml.CheckSignature());

            Assert.True(Substitui("529.982.247-25", 2, "Nota substituida por outra", "", out cd, out msg, out enviado), msg);
            Assert.Contains("<CPFAutor>52998224725</CPFAutor>", enviado);
        }

        private string RecusaSubstituicao(string autor, int amb, string motivo, string pasta)
        {
            // Every rejection returns false and -5 with no event XML at all, and the message is
            // returned for exact comparison.
            Assert.False(Substitui(autor, amb, motivo, pasta, out int cd, out string msg, out string enviado));
            Assert.Equal(-5, cd);
            Assert.Equal("", enviado);
            return msg;
        }

        private string RecusaCancelaEv(string autor, int amb, string motivo, int codMotivo)
        {
            Assert.False(CancelaEv(autor, amb, motivo, codMotivo, out int cStat, out string msg));
            Assert.Equal(-5, cStat);
            return msg;
        }

        [Fact]
        public void EventosNFB_EntradaInvalida_Menos5SemAssinar()
        {
            string pasta = Comum.PastaTemp(), motivo = "Nota substituida por outra";
            // Each call changes one argument from the valid set used in the first test, so each
            // message belongs to one check; environment 3 is refused where 2 passed.
            Assert.Equal("parâmetro \"iTpAmbiente\" não é inválido (3).", RecusaSubstituicao(Comum.CNPJ, 3, motivo, pasta));
            // Thirteen digits is the length of neither a CNPJ nor a CPF.
            Assert.Equal("CNPJ/CPF (1122233300018) não foi informado ou não é válido.", RecusaSubstituicao("1122233300018", 2, motivo, pasta));
            // Here the reason needs 15 characters whatever the reason code.
            Assert.StartsWith("motivo do cancelamento é inválido", RecusaSubstituicao(Comum.CNPJ, 2, "Duplicada", pasta));
            // The PastaTemp folder plus -x names a folder that does not exist; the expected
            // message ends with a space.
            Assert.EndsWith("-x) não existe. ", RecusaSubstituicao(Comum.CNPJ, 2, motivo, pasta + "-x"));

            Assert.Equal("Erro: ambiente informado não é válido (3).", RecusaCancelaEv(Comum.CNPJ, 3, motivo, 1));
            Assert.Equal("Erro: CNPJ/CPF do autor do evento não é válido (1122233300018).", RecusaCancelaEv("1122233300018", 2, motivo, 1));
            Assert.Equal("Erro: código do motivo não é válido (5).", RecusaCancelaEv(Comum.CNPJ, 2, motivo, 5));
            // Duplicada has 9 characters, below the 15 required, and code 9 passes the code check,
            // so this check is reached.
            Assert.StartsWith("Erro: o motivo de cancelamento deve ter ao menos 15", RecusaCancelaEv(Comum.CNPJ, 2, "Duplicada", 9));
        }
    }
}
