using System;

namespace NFSeGarlerex.Servicos
{
    internal class ValidaXML
    {
        NFSe_Util.Util NFSe = new NFSe_Util.Util();
        /// <summary>
        /// Valida o XML recebido conforme xsd na pasta. pega o caminho inteiro em no aquioEntrada
        /// </summary>
        /// <param name="arquivoXML">Caminho do arquivo xml.Pode ser: (LoteRPS,EnviaLoteRPS, PedidoCancelamentoNFe e CancelamentoLoteRPS)</param>
        /// <param name="cdMunicipioPrest">Codigo do municipio do prestador</param>
        /// <param name="cStat">Código de retorno, 5501 para sucesso e 5506 para schema nao suportado</param>
        /// <param name="msgResultado">Mensagem de retorno do que ocorreu na requisição</param>
        /// <param name="erros">Os erros que ocorreram na validação do xml (lines=erro#nomearquivo)</param>
        /// <param name="qtdErros">Quantidade de erros na validação do xml</param>
        internal bool ValidarXML(string arquivoXML, string cdMunicipioPrest,
                                                    out int cStat, out string msgResultado, out string erros, out int qtdErros)
        {
            msgResultado = "";
            erros = "";
            // cStat stays -1 when the path check fails.
            cStat = -1;
            qtdErros = 0;


            if (ValidaValidarXML("NFSeValidaXML:", arquivoXML, ref msgResultado))
            {
                return false;
            }

            string xml = System.IO.File.ReadAllText(arquivoXML);
            cStat = NFSe.ValidaXML(xml, cdMunicipioPrest, out msgResultado, out qtdErros, out erros);

            if (cStat != 5501 && cStat != 5506)
            {
                return false;
            }

            return true;
        }

        private bool ValidaValidarXML(string NOME_FUNCAO, string arquivoXML, ref string msgResultado)
        {
            // A blank path and a missing file get the same message.
            if (String.IsNullOrWhiteSpace(arquivoXML) || !System.IO.File.Exists(arquivoXML))
            {
                msgResultado = NOME_FUNCAO + " caminho do arquivo que será validado não foi informado ou não é válido (" + arquivoXML + ").";
                return true;
            }
            return false;
        }

    }
}
