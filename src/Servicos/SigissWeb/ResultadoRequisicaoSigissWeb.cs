/*
 * Carries a request outcome: RequisitarWebServerAsync fills cStat and mensagem.
 */
namespace NFSeGarlerex.Servicos.SigissWeb
{
    class ResultadoRequisicaoSigissWeb
    {
        public string mensagem { get; set; }
        public int cStat { get; set; }
        public string resposta { get; set; }
    }
}
