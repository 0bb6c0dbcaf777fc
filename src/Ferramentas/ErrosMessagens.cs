namespace NFSeGarlerex.Ferramentas
{
    class ErrosMessagens
    {
        /// <summary>
        /// Códigos de retorno do webservice usados pela Requisicao.
        /// </summary>
        internal enum CodigoRetWebService
        {
            RequisicaoProcessadaPeloWS = 1001
        }
    }
}
