/*
 * Queries the status of an RPS batch. The inputs are trimmed, a certificate name is looked up when
 * none is given, and the licence and the environment are checked. The request then goes to
 * NFSe.ConsultaLoteRPS, and its status code becomes the boolean result. All out values start empty
 * or zero, so an early return leaves whatever the failing step wrote.
 */
using System;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos
{
    internal class ConsultaLoteRPS
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        internal bool ConsultarLoteRPS(string cdMunicipio,
                                       string certificado,
                                       int tpAmbiente,
                                       string versao,
                                       ref string XMLEnvio,
                                       out string xmlRetorno,
                                       out int cStat,
                                       out string msgResultado,
                                       string CNPJPrestador,
                                       string IMPrestador,
                                       string Protocolo,
                                       out string listaMensagemRetorno,
                                       string proxy,
                                       string usuario,
                                       string senha,
                                       string licenca)
        {
            xmlRetorno = "";
            msgResultado = "";
            listaMensagemRetorno = "";
            cStat = 0;
            certificado = certificado.Trim();
            versao = versao.Trim();
            CNPJPrestador = TrataDados.RetornaApenasNumeros(CNPJPrestador);
            IMPrestador = IMPrestador.Trim();
            Protocolo = Protocolo.Trim();
            licenca = licenca.Trim();
            // The licence environment is kept apart from tpAmbiente so the emulator codes can
            // force it to 1, while the query still receives the caller's tpAmbiente.
            int licencaTpAmbiente = tpAmbiente;
            string cMun = cdMunicipio;

            //Pega o certificado
            if (string.IsNullOrWhiteSpace(certificado))
            {
                // PegaNomeCertificado writes the name into certificado by ref. A status above 5402
                // stops here with that status and message, and 5402 or lower continues with the
                // name it wrote.
                cStat = NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402)
                {
                    return false;
                }
            }
            //Comando para o Emulador
            if (cdMunicipio == "3102605" || cdMunicipio == "2222222")
            {
                licencaTpAmbiente = 1;
            }

            //Verifica se a Biblioteca está licenciada
            if (!ValidaLicenca.ValidarLicenca(licenca, licencaTpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, false, CNPJPrestador))
            {
                msgResultado = "NFSeConsultaLoteRPS: " + msgResultado;
                return false;
            }

            //Executa a consulta
            if (ValidaConsultarLoteRPS("NFSeConsultaLoteRPS:", tpAmbiente, ref msgResultado))
            {
                // ValidaConsultarLoteRPS returns true when the check fails, so true means stop,
                // with msgResultado already set.
                return false;
            }

            // Code 3102605 is licensed like the emulator and is also sent as 2222222, while
            // 2222222 itself passes through unchanged.
            if (cdMunicipio == "3102605")
            {
                cMun = "2222222";
            }
            listaMensagemRetorno = "";
            xmlRetorno = NFSe.ConsultaLoteRPS(cMun, certificado, tpAmbiente, versao, ref XMLEnvio, out cStat, out msgResultado, CNPJPrestador, IMPrestador, Protocolo, out listaMensagemRetorno, proxy, usuario, senha, licenca);
            // Only status 5000 returns true, and any other status comes back in cStat with the
            // helper's message.
            if (cStat != 5000)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true, with a message prefixed by NOME_FUNCAO, when tpAmbiente is neither
        /// Producao nor HomologacaoAssistida.
        /// </summary>
        private bool ValidaConsultarLoteRPS(string NOME_FUNCAO, int tpAmbiente, ref string msgResultado)
        {
            if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao && tpAmbiente != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }

            return false;
        }
    }
}
