// Stand-in for the municipal NFS-e web services: what every service of the stand-in server
// receives and answers, once the proxy and TLS layers (Servidor.cs) have read the request.
using System;
using System.Collections.Generic;
using System.Text;

namespace Prefeituras
{
    public class Pedido
    {
        public string Metodo;
        public string Host;
        public string Caminho;
        public Dictionary<string, string> Cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Corpo = new byte[0];

        public string Texto { get { return Encoding.UTF8.GetString(Corpo); } }

        public string Cabecalho(string nome)
        {
            string valor;
            return Cabecalhos.TryGetValue(nome, out valor) ? valor : "";
        }
    }

    public class Resposta
    {
        public int Status = 200;
        public string TipoConteudo = "text/xml; charset=utf-8";
        public byte[] Corpo = new byte[0];

        public static Resposta Texto(int status, string tipoConteudo, string texto)
        {
            return new Resposta { Status = status, TipoConteudo = tipoConteudo, Corpo = Encoding.UTF8.GetBytes(texto) };
        }
    }

    /// <summary>One family of municipal services. Tratar answers null when the request is not its own.</summary>
    public interface IServico
    {
        Resposta Tratar(Pedido pedido);
    }
}
