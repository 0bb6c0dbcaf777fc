// Stand-in for the SigissWeb REST service (ws{municipality}.sigissweb.com in production; wshml for
// login and sending and wshml2 for the rest in homologação, which share one state: a host's name
// less its trailing digits is its base).
//   POST rest/login {"login": .., "senha": ..}: 200 with a new token as the whole body when the
//     login was registered with that senha through Cadastrar (tests register theirs; Program takes
//     login=senha on its command line), else 401.
//   With the header Authorization: <token> (an optional "Bearer " is dropped), a missing or unknown
//     token giving 401:
//   POST rest/nfes, body the RPS XML: any root, with the children numero_rps, serie_rps,
//     cnpj_cpf_prestador (must be the token's login), valor (and optional cnpj_cpf_tomador,
//     email_tomador, descricao). Issues the next note number of that login in series serie_rps and
//     answers <retorno><numero_nf>, <serie_nf>, <codigo_verificacao>; an RPS lacking a field, of
//     another provider or already issued gets 400 with <retorno><erro>.
//   GET rest/nfes/pegaxmlpelonumeronf/{nf}/serienf/{serie} and rest/nfes/pegaxml/{rps}/serierps/{serie}:
//     the note's XML (<nfse>: number, series, code, dates, situation, the RPS received).
//   GET rest/nfes/nfimpressa/{nf}/serie/{serie}: a one-page PDF written from the note's data.
//   GET rest/nfes/cancela/{nf}/serie/{serie}/motivo/{motivo}: cancels (400 if already cancelled).
//   GET rest/nfes/envianf/{nf}/serie/{serie}/comcopiaprestador/{cc}: records the forwarding to
//     email_tomador (cc S, s, 1 or true: with a copy to the provider); 400 for a cancelled note
//     or one without email_tomador.
// A note the login does not have, or an unknown path, gets 404; 401 and 404 are Tomcat-like HTML
// pages whose <title> the callers cut out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Prefeituras
{
    public class SigissWeb : IServico
    {
        public class Nota
        {
            public string Base, Login, Numero, Serie, CodigoVerificacao, NumeroRps, SerieRps, MotivoCancelamento;
            public DateTime DataEmissao, DataCancelamento;
            public bool Cancelada;
            public XElement Rps;
            public readonly List<string> Envios = new List<string>();
        }

        public readonly List<Nota> Notas = new List<Nota>();
        private readonly Dictionary<string, string> senhas = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> tokens = new Dictionary<string, string[]>();

        /// <summary>Registers a login (a provider's CNPJ/CPF) and its password on every host.</summary>
        public void Cadastrar(string login, string senha)
        {
            lock (this)
            {
                senhas[login] = senha;
            }
        }

        public Resposta Tratar(Pedido pedido)
        {
            if (!pedido.Host.StartsWith("ws") || !pedido.Host.EndsWith(".sigissweb.com")) return null;
            string baseHost = Regex.Replace(pedido.Host.Split('.')[0], "[0-9]+$", "");
            string[] partes = pedido.Caminho.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            if (partes.Length == 2 && partes[0] == "rest" && partes[1] == "login" && pedido.Metodo == "POST")
                return Login(baseHost, pedido.Texto);
            if (partes.Length < 2 || partes[0] != "rest" || partes[1] != "nfes") return Pagina(404, "Not Found");

            string auth = pedido.Cabecalho("Authorization");
            if (auth.StartsWith("Bearer ")) auth = auth.Substring(7);
            string[] sessao;
            if (!tokens.TryGetValue(auth, out sessao) || sessao[0] != baseHost) return Pagina(401, "Unauthorized");
            string login = sessao[1];

            if (partes.Length == 2 && pedido.Metodo == "POST") return Emitir(baseHost, login, pedido.Texto);
            if (pedido.Metodo != "GET" || partes.Length < 6) return Pagina(404, "Not Found");

            string operacao = partes[2];
            Nota nota = Notas.FirstOrDefault(n => n.Base == baseHost && n.Login == login && (operacao == "pegaxml"
                ? n.NumeroRps == partes[3] && n.SerieRps == partes[5]
                : n.Numero == partes[3] && n.Serie == partes[5]));
            if (nota == null) return Pagina(404, "Not Found");

            switch (operacao)
            {
                case "pegaxmlpelonumeronf":
                case "pegaxml":
                    return Resposta.Texto(200, "application/xml; charset=utf-8", XmlNota(nota).ToString(SaveOptions.DisableFormatting));
                case "nfimpressa":
                    return new Resposta { Status = 200, TipoConteudo = "application/pdf", Corpo = Pdf(nota) };
                case "cancela":
                    if (partes.Length < 8) break;
                    if (nota.Cancelada) return Retorno(400, new XElement("erro", "NFS-e " + nota.Numero + " já está cancelada."));
                    nota.Cancelada = true;
                    nota.DataCancelamento = DateTime.Now;
                    nota.MotivoCancelamento = partes[7];
                    return Retorno(200, new XElement("mensagem", "NFS-e " + nota.Numero + " série " + nota.Serie + " cancelada."));
                case "envianf":
                    if (partes.Length < 7) break;
                    string email = Texto(nota.Rps, "email_tomador");
                    if (nota.Cancelada) return Retorno(400, new XElement("erro", "NFS-e " + nota.Numero + " está cancelada."));
                    if (email == "") return Retorno(400, new XElement("erro", "Tomador da NFS-e " + nota.Numero + " sem e-mail."));
                    bool copia = new[] { "S", "s", "1", "true" }.Contains(partes.Length > 7 ? partes[7] : "");
                    nota.Envios.Add(email + (copia ? " +prestador" : ""));
                    return Retorno(200, new XElement("mensagem", "NFS-e " + nota.Numero + " enviada para " + email + (copia ? " com cópia ao prestador." : ".")));
            }
            return Pagina(404, "Not Found");
        }

        private Resposta Login(string baseHost, string corpo)
        {
            string login, senha, cadastrada;
            try
            {
                JObject cr = JObject.Parse(corpo);
                login = (string)cr["login"] ?? "";
                senha = (string)cr["senha"] ?? "";
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return Pagina(400, "Bad Request");
            }
            if (!senhas.TryGetValue(login, out cadastrada) || cadastrada != senha) return Pagina(401, "Unauthorized");

            string token = Resumo(baseHost + login + senha + DateTime.Now.Ticks + tokens.Count);
            tokens[token] = new[] { baseHost, login };
            return Resposta.Texto(200, "text/plain; charset=utf-8", token);
        }

        private Resposta Emitir(string baseHost, string login, string corpo)
        {
            XElement rps;
            try
            {
                rps = XElement.Parse(corpo);
            }
            catch (Exception ex)
            {
                return Retorno(400, new XElement("erro", "XML do RPS inválido: " + ex.Message));
            }
            string falta = new[] { "numero_rps", "serie_rps", "cnpj_cpf_prestador", "valor" }.FirstOrDefault(c => Texto(rps, c) == "");
            if (falta != null) return Retorno(400, new XElement("erro", "Campo " + falta + " não informado."));
            if (Texto(rps, "cnpj_cpf_prestador") != login)
                return Retorno(400, new XElement("erro", "Prestador " + Texto(rps, "cnpj_cpf_prestador") + " difere do usuário " + login + "."));
            Nota anterior = Notas.FirstOrDefault(n => n.Base == baseHost && n.Login == login && n.NumeroRps == Texto(rps, "numero_rps") && n.SerieRps == Texto(rps, "serie_rps"));
            if (anterior != null) return Retorno(400, new XElement("erro", "RPS já convertido na NFS-e " + anterior.Numero + "."));

            var nota = new Nota
            {
                Base = baseHost, Login = login, Rps = rps, DataEmissao = DateTime.Now,
                NumeroRps = Texto(rps, "numero_rps"), SerieRps = Texto(rps, "serie_rps"), Serie = Texto(rps, "serie_rps")
            };
            nota.Numero = (Notas.Count(n => n.Base == baseHost && n.Login == login) + 1).ToString();
            nota.CodigoVerificacao = Resumo(login + nota.Numero + corpo).Substring(0, 10);
            Notas.Add(nota);
            return Retorno(200, new XElement("numero_nf", nota.Numero), new XElement("serie_nf", nota.Serie),
                new XElement("codigo_verificacao", nota.CodigoVerificacao));
        }

        private static XElement XmlNota(Nota nota)
        {
            return new XElement("nfse",
                new XElement("numero_nf", nota.Numero),
                new XElement("serie_nf", nota.Serie),
                new XElement("codigo_verificacao", nota.CodigoVerificacao),
                new XElement("data_emissao", Abrasf.Data(nota.DataEmissao)),
                new XElement("situacao", nota.Cancelada ? "CANCELADA" : "NORMAL"),
                nota.Cancelada ? new XElement("data_cancelamento", Abrasf.Data(nota.DataCancelamento)) : null,
                nota.Cancelada ? new XElement("motivo_cancelamento", nota.MotivoCancelamento) : null,
                new XElement("rps", nota.Rps.Elements()));
        }

        /// <summary>A one-page PDF (Helvetica, WinAnsi) listing the note's data, with a correct xref table.</summary>
        private static byte[] Pdf(Nota nota)
        {
            var linhas = new[]
            {
                "NFS-e " + nota.Numero + " serie " + nota.Serie + (nota.Cancelada ? " - CANCELADA" : ""),
                "Codigo de verificacao: " + nota.CodigoVerificacao,
                "Emissao: " + Abrasf.Data(nota.DataEmissao),
                "RPS " + nota.NumeroRps + " serie " + nota.SerieRps,
                "Prestador: " + nota.Login,
                "Tomador: " + Texto(nota.Rps, "cnpj_cpf_tomador"),
                "Valor: " + Texto(nota.Rps, "valor"),
                "Servico: " + Texto(nota.Rps, "descricao")
            };
            var texto = new StringBuilder("BT /F1 12 Tf 50 800 Td 16 TL");
            foreach (string l in linhas) texto.Append(" (").Append(TextoPdf(l)).Append(") Tj T*");
            texto.Append(" ET");

            string[] objetos =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + texto.Length + " >>\nstream\n" + texto + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int p in posicoes) pdf.Append(p.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>A PDF string literal's text: ASCII, with \ ( ) escaped and other characters as WinAnsi octal codes.</summary>
        private static string TextoPdf(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c >= 32 && c < 127) sb.Append(c);
                else sb.Append('\\').Append(Convert.ToString(c < 256 ? c : '?', 8).PadLeft(3, '0'));
            }
            return sb.ToString();
        }

        private static string Texto(XElement pai, string nome)
        {
            XElement e = pai.Elements().FirstOrDefault(x => x.Name.LocalName == nome);
            return e == null ? "" : e.Value.Trim();
        }

        private static string Resumo(string texto)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(texto))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static Resposta Retorno(int status, params XElement[] conteudo)
        {
            return Resposta.Texto(status, "application/xml; charset=utf-8", new XElement("retorno", conteudo).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Tomcat-like error page: the callers keep only what is inside its title.</summary>
        private static Resposta Pagina(int status, string razao)
        {
            string titulo = "HTTP Status " + status + " \u2013 " + razao;
            return Resposta.Texto(status, "text/html;charset=utf-8", "<!doctype html><html lang=\"en\"><head><title>" + titulo +
                "</title></head><body><h1>" + WebUtility.HtmlEncode(titulo) + "</h1></body></html>");
        }
    }
}
