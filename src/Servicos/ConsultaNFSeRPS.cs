/*
 * Queries NFS-e by RPS number, series and type, using a request read from the file arquivoLote.
 * The reply is written to arquivoSaida. The inputs are trimmed and a certificate name is looked up
 * when absent. The licence is checked except for one municipality code. The environment and both
 * paths are validated before the file is read, and the reply from NFSe.ConsultaNFSeRPS is written
 * only when the status is 5000.
 */
using System;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos
{
    internal class ConsultaNFSeRPS
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        internal bool ConsultarNFSeRPS(string cdMunPrestador,
                                       string certificado,
                                       int tpAmbiente,
                                       string versao,
                                       ref string xmlEnvio,
                                       string arquivoLote,
                                       string arquivoSaida,
                                       out int cStat,
                                       out string msgResultado,
                                       out string xmlRetorno,
                                       string CNPJPrestador,
                                       string IMPrestador,
                                       string nrRPS,
                                       string serieRPS,
                                       string tpRPS,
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
            cdMunPrestador = cdMunPrestador.Trim();
            arquivoLote = arquivoLote.Trim();
            arquivoSaida = arquivoSaida.Trim();
            // The licence environment is separate from tpAmbiente so the emulator codes can force
            // it to 1, while the query still gets the caller's value.
            int licencaTpAmbiente = tpAmbiente;
            string cMun = cdMunPrestador;

            //Pega o certificado
            if (string.IsNullOrWhiteSpace(certificado))
            {
                // A status above 5402 returns false here. Otherwise the name written into
                // certificado is used.
                cStat = NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402)
                {
                    return false;
                }
            }
            //Comando para o Emulador
            if (cdMunPrestador == "3102605" || cdMunPrestador == "2222222")
            {
                licencaTpAmbiente = 1;
            }

            //Verifica se a Biblioteca está licenciada
            if (cdMunPrestador != "3522604")
            {
                if (!ValidaLicenca.ValidarLicenca(licenca, licencaTpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, false, CNPJPrestador))
                {
                    msgResultado = "NFSeConsultaNFSeRPS: " + msgResultado;
                    return false;
                }
            }

            //Executa a consulta
            if (ValidaConsultarLoteRPS("NFSeConsultaNFSeRPS:", tpAmbiente, arquivoLote, arquivoSaida, ref msgResultado))
            {
                // The validator returns true on failure, having already set msgResultado.
                return false;
            }
            //Comando para o Emulador
            xmlEnvio = System.IO.File.ReadAllText(arquivoLote);
            if (cdMunPrestador == "3102605")
            {
                cMun = "2222222";
            }
            // cMun differs from cdMunPrestador only for 3102605, which is sent as 2222222.
            xmlRetorno = NFSe.ConsultaNFSeRPS(cMun, certificado, tpAmbiente, versao, ref xmlEnvio, out cStat, out msgResultado, CNPJPrestador, IMPrestador, nrRPS, serieRPS, tpRPS, out listaMensagemRetorno, proxy, usuario, senha, licenca);
            if (cStat != 5000)
            {
                // On failure the helper's message gets a prefix, and arquivoSaida is not written.
                msgResultado = "Falha na consulta: " + msgResultado;
                return false;
            }

            // The reply is saved in arquivoSaida; a failed write replaces msgResultado and the
            // query still returns true.
            string msgRetEscreverArquivo;
            if (!ManipulaArquivo.gravarArquivo(out msgRetEscreverArquivo, xmlRetorno, arquivoSaida))
            {
                msgResultado = msgRetEscreverArquivo;
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first failed check. The checks are: the environment is not Producao
        /// or HomologacaoAssistida, arquivoLote is empty or missing, or arquivoSaida has no
        /// existing directory.
        /// </summary>
        private bool ValidaConsultarLoteRPS(string NOME_FUNCAO, int tpAmbiente, string arquivoLote, string arquivoSaida, ref string msgResultado)
        {
            if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao && tpAmbiente != (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }

            if (string.IsNullOrEmpty(arquivoLote) || !System.IO.File.Exists(arquivoLote))
            {
                msgResultado = NOME_FUNCAO + " Arquivo " + arquivoLote + " não localizado!";
                return true;
            }

            // Path.GetDirectoryName of a bare file name such as saida.xml is an empty string, and
            // Directory.Exists on it is false, so arquivoSaida must include an existing directory.
            if (string.IsNullOrEmpty(arquivoSaida) || !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoSaida)))
            {
                msgResultado = NOME_FUNCAO + " Diretório informado no camínho " + arquivoSaida + " não foi localizado!";
                return true;
            }

            return false;
        }
    }
}
