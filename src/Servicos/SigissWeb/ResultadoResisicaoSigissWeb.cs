/*
 * Holds a message, a status code and a response text.
 */
namespace NFSeGarlerex.Servicos.SigissWeb
{
    class ResultadoResisicaoSigissWeb
    {
        public string mensagem { get; set; }
        public int cStat { get; set; }
        public string resposta { get; set; }
    }
}
