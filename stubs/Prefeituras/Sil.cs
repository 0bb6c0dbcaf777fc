// Stand-in for SIL's NotaFiscalNacional SOAP service (Bauru, 3506003): NotaFiscalNacionalGerar
// turns a signed DPS into a national NFS-e (access key, number), NotaFiscalNacionalCancelar takes
// the e101101 cancellation event, NotaFiscalNacionalConsultar returns the NFS-e XML by key.
// The DPS and the event are refused unless signed, every signature verifying (E0714, E1235).
// Each reply is ns2:{Operacao}Response/return holding the escaped Retorno XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Prefeituras
{
    public class Sil : IServico
    {
        public static readonly XNamespace NsNfse = "http://www.sped.fazenda.gov.br/nfse";
        public static readonly XNamespace NsSil = "http://webservices.sil.com/";

        public class Nota
        {
            public string Host, Chave, Numero, IdDps, Cnpj;
            public DateTime DataProcessamento, DataCancelamento;
            public bool Cancelada;
            public XElement Dps;
        }

        public readonly List<Nota> Notas = new List<Nota>();

        public Resposta Tratar(Pedido pedido)
        {
            XElement operacao = Abrasf.OperacaoSoap(pedido, "");
            if (operacao == null || operacao.Name.Namespace != NsSil || !operacao.Name.LocalName.StartsWith("NotaFiscalNacional")) return null;
            string nome = operacao.Name.LocalName;

            XElement xml = operacao.Elements().FirstOrDefault(e => e.Name.LocalName == "xml");
            XElement envio;
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                string texto = (xml == null ? "" : xml.Value).Trim();
                envio = XElement.Parse(texto);
                doc.LoadXml(texto);
            }
            catch (Exception ex)
            {
                return Retorno(nome, Erro("XML de envio inválido: " + ex.Message));
            }

            XElement retorno;
            switch (nome)
            {
                case "NotaFiscalNacionalGerar": retorno = Gerar(pedido.Host, envio, doc); break;
                case "NotaFiscalNacionalCancelar": retorno = Cancelar(pedido.Host, envio, doc); break;
                case "NotaFiscalNacionalConsultar": retorno = Consultar(pedido.Host, envio); break;
                default: return Abrasf.Falha("Operação desconhecida: " + nome);
            }
            return Retorno(nome, retorno);
        }

        private XElement Gerar(string host, XElement dps, XmlDocument doc)
        {
            XElement inf = dps.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infDPS");
            if (inf == null) return Erro("E0001 - Elemento infDPS não encontrado.");
            if (Assinaturas.Conferir(doc) == null) return Erro("E0714 - DPS sem assinatura digital válida.");

            string ambiente = Abrasf.Texto(inf, "tpAmb");
            string ambienteHost = host.StartsWith("homologacao.") ? "2" : "1";
            if (ambiente != ambienteHost) return Erro("E0004 - Ambiente da DPS (" + ambiente + ") difere do ambiente do serviço (" + ambienteHost + ").");

            string id = (string)inf.Attribute("Id") ?? "";
            XElement prest = Abrasf.Filho(inf, "prest");
            string cnpj = Abrasf.Texto(prest, "CNPJ");
            string cpf = Abrasf.Texto(prest, "CPF");
            if (cnpj == "" && cpf == "") return Erro("E0121 - CNPJ/CPF do prestador não informado.");
            var anterior = Notas.FirstOrDefault(n => n.Host == host && n.IdDps == id);
            if (anterior != null) return Erro("E0014 - DPS " + id + " já foi convertida na NFS-e " + anterior.Numero + ".");

            var nota = new Nota { Host = host, IdDps = id, Cnpj = cnpj != "" ? cnpj : cpf, DataProcessamento = DateTime.Now, Dps = dps };
            nota.Numero = (Notas.Count(n => n.Host == host) + 1).ToString();
            string municipio = Abrasf.Texto(inf, "cLocEmi");
            nota.Chave = Chave(municipio, "1", cnpj != "" ? "2" : "1", nota.Cnpj.PadLeft(14, '0'), nota.Numero, nota.DataProcessamento);
            Notas.Add(nota);

            return new XElement("Retorno",
                new XElement("Status", "PROCESSADO_COM_SUCESSO"),
                new XElement("chaveAcesso", nota.Chave),
                new XElement("nNFSe", nota.Numero));
        }

        private XElement Cancelar(string host, XElement evento, XmlDocument doc)
        {
            XElement infPedReg = evento.Descendants().FirstOrDefault(e => e.Name.LocalName == "infPedReg");
            if (infPedReg == null) return Erro("E1801 - Pedido de registro de evento (infPedReg) não encontrado.");
            if (Assinaturas.Conferir(doc) == null) return Erro("E1235 - Evento sem assinatura digital válida.");
            if (Abrasf.Filho(infPedReg, "e101101") == null) return Erro("E1802 - Evento não suportado: somente e101101 (cancelamento).");

            string chave = Abrasf.Texto(infPedReg, "chNFSe");
            var nota = Notas.FirstOrDefault(n => n.Host == host && n.Chave == chave);
            if (nota == null) return Erro("E1803 - NFS-e de chave " + chave + " não encontrada.");
            if (nota.Cancelada) return Erro("E1804 - NFS-e " + nota.Numero + " já está cancelada (" + Abrasf.Data(nota.DataCancelamento) + ").");

            nota.Cancelada = true;
            nota.DataCancelamento = DateTime.Now;
            return new XElement("Retorno",
                new XElement("Status", "PROCESSADO_COM_SUCESSO"),
                new XElement("chaveAcesso", nota.Chave),
                new XElement("nNFSe", nota.Numero));
        }

        private XElement Consultar(string host, XElement consulta)
        {
            string chave = Abrasf.Texto(consulta, "chaveAcesso");
            string cnpj = Abrasf.Texto(Abrasf.Filho(consulta, "consul"), "CNPJ");
            var nota = Notas.FirstOrDefault(n => n.Host == host && n.Chave == chave);
            if (nota == null) return Erro("E1803 - NFS-e de chave " + chave + " não encontrada.");
            if (nota.Cnpj != cnpj) return Erro("E1805 - Consulta não permitida: " + cnpj + " não é o emitente da NFS-e.");

            XElement dpsInf = nota.Dps.DescendantsAndSelf().First(e => e.Name.LocalName == "infDPS");
            // vLiq is copied straight from the DPS vServ here, while in the national NFS-e it is
            // the net value after discounts, deductions and withheld taxes.
            var nfse = new XElement(NsNfse + "NFSe", new XAttribute("versao", "1.00"),
                new XElement(NsNfse + "infNFSe", new XAttribute("Id", "NFS" + nota.Chave),
                    new XElement(NsNfse + "nNFSe", nota.Numero),
                    new XElement(NsNfse + "cLocIncid", Abrasf.Texto(dpsInf, "cLocEmi")),
                    new XElement(NsNfse + "ambGer", "1"),
                    new XElement(NsNfse + "cStat", nota.Cancelada ? "101" : "100"),
                    new XElement(NsNfse + "dhProc", Abrasf.Data(nota.DataProcessamento)),
                    new XElement(NsNfse + "emit", new XElement(NsNfse + (nota.Cnpj.Length == 14 ? "CNPJ" : "CPF"), nota.Cnpj)),
                    new XElement(NsNfse + "valores", new XElement(NsNfse + "vLiq", Abrasf.Texto(dpsInf, "vServ"))),
                    new XElement(nota.Dps)));

            return new XElement("Retorno",
                new XElement("Status", "PROCESSADO_COM_SUCESSO"),
                new XElement("XML", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + nfse.ToString(SaveOptions.DisableFormatting)));
        }

        private static XElement Erro(string mensagem)
        {
            return new XElement("Retorno", new XElement("Status", "ERRO"), new XElement("MensagemErro", mensagem));
        }

        private static Resposta Retorno(string operacao, XElement retorno)
        {
            return Abrasf.RespostaSoap(200, new XElement(NsSil + (operacao + "Response"), new XAttribute(XNamespace.Xmlns + "ns2", NsSil.NamespaceName),
                new XElement("return", retorno.ToString(SaveOptions.DisableFormatting))));
        }

        /// <summary>
        /// National NFS-e access key (50 digits): municipality (7), generating environment (1),
        /// registration type (1), CNPJ/CPF (14), NFS-e number (13), year and month (4), numeric
        /// code (9), check digit (1, modulo 11).
        /// </summary>
        internal static string Chave(string municipio, string ambiente, string tipoInscricao, string inscricao, string numero, DateTime data)
        {
            string semente = municipio + inscricao + numero + data.Ticks;
            string codigo;
            using (var sha = SHA1.Create())
            {
                codigo = (BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(semente)), 0) % 1000000000u).ToString("D9");
            }
            string chave = municipio.PadLeft(7, '0') + ambiente + tipoInscricao + inscricao + numero.PadLeft(13, '0') + data.ToString("yyMM") + codigo;
            int soma = 0, peso = 2;
            for (int i = chave.Length - 1; i >= 0; i--)
            {
                soma += (chave[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return chave + (resto < 2 ? 0 : 11 - resto);
        }
    }
}
