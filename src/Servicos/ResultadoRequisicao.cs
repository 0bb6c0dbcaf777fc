/*
 * Holds plain data for a request result. ResultadoRequisicao holds header values as strings and a
 * lote of RetornoEvento entries. Each entry carries its own erros list of Mgs code and description
 * pairs. Only ResultadoRequisicao has the ComVisible attribute.
 */
using NFSeGarlerex.Servicos.SigissWeb;
using System.Collections.Generic;

namespace NFSeGarlerex.Servicos
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ResultadoRequisicao
    {
        public List<RetornoEvento> lote { get; set; }
        public string tpAmbiente { get; set; }
        public string versaoAplicativo { get; set; }
        public string dataHoraProcessamento { get; set; }
        public string protocolo { get; set; }
        public string processado { get; set; }


    }

    public class RetornoEvento
    {
        public string id { get; set; }
        public string chaveAcesso { get; set; }
        public string statusProcessamento { get; set; }
        public string xmlGZipB64 { get; set; }
        public string codAutenticidade { get; set; }
        public List<Mgs> erros { get; set; }


    }

    public class Mgs
    {
        public string codigo { get; set; }
        public string descricao { get; set; }

    }
}
