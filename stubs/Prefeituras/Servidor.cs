// Stand-in for the municipal NFS-e web services: the server core. It listens on 127.0.0.1 as an
// HTTP proxy (the jobs' own `proxy` parameter points here), answers CONNECT with TLS using the test
// server certificate ($HOME/.nfse-teste/servidor.pfx, made by stubs/certificados.sh), reads the
// HTTP requests inside and hands each one to the services (IServico) of this assembly.
// It never connects outward.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Prefeituras
{
    /// <summary>
    /// Accepts connections on a loopback port, giving each its own background thread, and reads
    /// HTTP requests from it until the client closes or asks to close. A CONNECT on the plain
    /// connection opens a TLS tunnel whose requests are read the same way. The server certificate
    /// is loaded once, under a lock, on first use. Each request becomes a Pedido and goes to the
    /// services in the order of their full type names, one locked call at a time per service; the
    /// first non-null answer is sent back. A throwing service gives 500, and no taker gives 404.
    /// </summary>
    public class Servidor : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Thread threadAceite;
        private volatile bool encerrando;
        private X509Certificate2 certificado;
        private readonly object travaCertificado = new object();

        /// <summary>Every service of this assembly, created once for this server.</summary>
        public readonly List<IServico> Servicos;

        public int Porta { get; private set; }
        public string Proxy { get { return "http://127.0.0.1:" + Porta; } }

        public static string ArquivoCertificado
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".nfse-teste", "servidor.pfx"); }
        }

        public Servidor(int porta = 0)
        {
            Servicos = typeof(Servidor).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IServico).IsAssignableFrom(t))
                .OrderBy(t => t.FullName)
                .Select(t => (IServico)Activator.CreateInstance(t))
                .ToList();

            listener = new TcpListener(IPAddress.Loopback, porta);
            listener.Start();
            Porta = ((IPEndPoint)listener.LocalEndpoint).Port;

            threadAceite = new Thread(Aceitar) { IsBackground = true, Name = "Prefeituras:" + Porta };
            threadAceite.Start();
        }

        /// <summary>The service of type T kept by this server (tests look at its state).</summary>
        public T Servico<T>() where T : IServico
        {
            return Servicos.OfType<T>().First();
        }

        private void Aceitar()
        {
            while (!encerrando)
            {
                TcpClient cliente;
                try
                {
                    cliente = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (encerrando) return;
                    continue;
                }
                var t = new Thread(() => Atender(cliente)) { IsBackground = true };
                t.Start();
            }
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    cliente.ReceiveTimeout = 60000;
                    Stream fluxo = cliente.GetStream();
                    AtenderRequisicoes(fluxo, null);
                }
                catch (Exception ex)
                {
                    if (!encerrando) Console.Error.WriteLine("Prefeituras: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads requests from the stream until it closes. hostTunel is the host of the CONNECT
        /// that opened this TLS tunnel (null for the plain proxy connection).
        /// </summary>
        private void AtenderRequisicoes(Stream fluxo, string hostTunel)
        {
            while (true)
            {
                string linha = LerLinha(fluxo);
                while (linha == "") linha = LerLinha(fluxo);
                if (linha == null) return;

                string[] partes = linha.Split(' ');
                if (partes.Length < 3) return;
                string metodo = partes[0].ToUpperInvariant();
                string alvo = partes[1];

                var cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string cab;
                while (!string.IsNullOrEmpty(cab = LerLinha(fluxo)))
                {
                    int p = cab.IndexOf(':');
                    if (p > 0) cabecalhos[cab.Substring(0, p).Trim()] = cab.Substring(p + 1).Trim();
                }

                // Unlike a real HTTP proxy, CONNECT is never forwarded to its target. TLS ends
                // here with the test certificate, and any client certificate the peer sends is
                // accepted by the validation callback.
                if (metodo == "CONNECT" && hostTunel == null)
                {
                    EscreverTexto(fluxo, "HTTP/1.1 200 Connection established\r\n\r\n");
                    string host = alvo.Contains(":") ? alvo.Substring(0, alvo.LastIndexOf(':')) : alvo;
                    using (var ssl = new SslStream(fluxo, false, (s, c, ch, e) => true))
                    {
                        ssl.AuthenticateAsServer(Certificado(), true, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                        AtenderRequisicoes(ssl, host);
                    }
                    return;
                }

                byte[] corpo = LerCorpo(fluxo, cabecalhos);

                var pedido = new Pedido { Metodo = metodo, Cabecalhos = cabecalhos, Corpo = corpo };
                Uri uri;
                if (Uri.TryCreate(alvo, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    pedido.Host = uri.Host;
                    pedido.Caminho = uri.PathAndQuery;
                }
                else
                {
                    string host = hostTunel ?? (cabecalhos.ContainsKey("Host") ? cabecalhos["Host"] : "");
                    if (host.Contains(":") && !host.StartsWith("[")) host = host.Substring(0, host.LastIndexOf(':'));
                    pedido.Host = host;
                    pedido.Caminho = alvo;
                }

                Resposta resposta = Despachar(pedido);
                bool fechar = (cabecalhos.ContainsKey("Connection") && cabecalhos["Connection"].Equals("close", StringComparison.OrdinalIgnoreCase))
                    || partes[2] == "HTTP/1.0";
                EscreverResposta(fluxo, resposta, fechar);
                if (fechar) return;
            }
        }

        private Resposta Despachar(Pedido pedido)
        {
            foreach (var servico in Servicos)
            {
                Resposta r;
                try
                {
                    lock (servico)
                    {
                        r = servico.Tratar(pedido);
                    }
                }
                catch (Exception ex)
                {
                    // A fault of the stand-in itself: answered as a server error, never retried.
                    return Resposta.Texto(500, "text/plain; charset=utf-8", servico.GetType().Name + ": " + ex);
                }
                if (r != null) return r;
            }
            return Resposta.Texto(404, "text/html; charset=utf-8",
                "<html><body><h1>404</h1><p>Nenhum servi&#231;o para " + WebUtility.HtmlEncode(pedido.Metodo + " " + pedido.Host + pedido.Caminho) + "</p></body></html>");
        }

        private X509Certificate2 Certificado()
        {
            lock (travaCertificado)
            {
                if (certificado == null)
                    certificado = new X509Certificate2(ArquivoCertificado, "1234", X509KeyStorageFlags.Exportable);
                return certificado;
            }
        }

        private static byte[] LerCorpo(Stream fluxo, Dictionary<string, string> cabecalhos)
        {
            string valor;
            if (cabecalhos.TryGetValue("Transfer-Encoding", out valor) && valor.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var ms = new MemoryStream();
                while (true)
                {
                    string tam = LerLinha(fluxo) ?? "0";
                    int p = tam.IndexOf(';');
                    if (p >= 0) tam = tam.Substring(0, p);
                    int n = Convert.ToInt32(tam.Trim(), 16);
                    if (n == 0)
                    {
                        while (!string.IsNullOrEmpty(LerLinha(fluxo))) { }
                        break;
                    }
                    byte[] pedaco = LerBytes(fluxo, n);
                    ms.Write(pedaco, 0, pedaco.Length);
                    LerLinha(fluxo);
                }
                return ms.ToArray();
            }
            if (cabecalhos.TryGetValue("Content-Length", out valor))
                return LerBytes(fluxo, int.Parse(valor.Trim()));
            return new byte[0];
        }

        private static byte[] LerBytes(Stream fluxo, int n)
        {
            byte[] buf = new byte[n];
            int lidos = 0;
            while (lidos < n)
            {
                int r = fluxo.Read(buf, lidos, n - lidos);
                if (r <= 0) throw new EndOfStreamException("Corpo incompleto.");
                lidos += r;
            }
            return buf;
        }

        /// <summary>One CRLF-ended line, byte by byte so the body that follows stays unread. Null at end of stream.</summary>
        private static string LerLinha(Stream fluxo)
        {
            var ms = new MemoryStream();
            while (true)
            {
                int b;
                try
                {
                    b = fluxo.ReadByte();
                }
                catch (IOException)
                {
                    b = -1;
                }
                if (b < 0) return ms.Length == 0 ? null : Encoding.ASCII.GetString(ms.ToArray());
                if (b == '\n') break;
                if (b != '\r') ms.WriteByte((byte)b);
            }
            return Encoding.ASCII.GetString(ms.ToArray());
        }

        private static void EscreverTexto(Stream fluxo, string texto)
        {
            byte[] b = Encoding.ASCII.GetBytes(texto);
            fluxo.Write(b, 0, b.Length);
            fluxo.Flush();
        }

        private static void EscreverResposta(Stream fluxo, Resposta resposta, bool fechar)
        {
            string razao = System.Text.RegularExpressions.Regex.Replace(((HttpStatusCode)resposta.Status).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(resposta.Status).Append(' ').Append(razao).Append("\r\n");
            sb.Append("Content-Type: ").Append(resposta.TipoConteudo).Append("\r\n");
            sb.Append("Content-Length: ").Append(resposta.Corpo.Length).Append("\r\n");
            sb.Append("Connection: ").Append(fechar ? "close" : "keep-alive").Append("\r\n\r\n");
            byte[] cab = Encoding.ASCII.GetBytes(sb.ToString());
            fluxo.Write(cab, 0, cab.Length);
            fluxo.Write(resposta.Corpo, 0, resposta.Corpo.Length);
            fluxo.Flush();
        }

        public void Dispose()
        {
            encerrando = true;
            try { listener.Stop(); } catch (Exception) { }
        }
    }
}
