// Stand-in for São Paulo's LoteNFe SOAP service (nfe.prefeitura.sp.gov.br/ws/lotenfe.asmx, 3550308),
// document/literal wrapped in http://www.prefeitura.sp.gov.br/nfe: {Operacao}(VersaoSchema,
// MensagemXML) answered by {Operacao}Response/RetornoXML holding the escaped RetornoEnvioLoteRPS.
// EnvioLoteRPS turns each RPS of a valid PedidoEnvioLoteRPS into a NF-e (number per
// InscricaoPrestador, verification code) in a new batch; TesteEnvioLoteRPS makes the same checks
// and issues nothing (NumeroLote 0). The checks, each an Erro (Codigo, Descricao, ChaveRPS when
// it is an RPS's), with Sucesso false and nothing issued:
//   1001 MensagemXML is not a PedidoEnvioLoteRPS      1002 VersaoSchema differs from Cabecalho/@Versao
//   1003 the batch's XML-DSig signature is missing or does not verify
//   1004 QtdRPS differs from the RPS count            1005 a required RPS field is missing
//   1006 RPS Assinatura: not the RSA-SHA1 signature, by the batch's certificate, of the RPS's
//        86-character string: InscricaoPrestador (8, zeros) SerieRPS (5, spaces) NumeroRPS
//        (12) DataEmissao (yyyyMMdd) TributacaoRPS StatusRPS ISSRetido (S/N) ValorServicos and
//        ValorDeducoes (15 each, in cents) CodigoServico (5) tomador 1 CPF / 2 CNPJ / 3 none
//        and its CPF/CNPJ (14)
//   1007 DataEmissao outside dtInicio..dtFim           1008 RPS already turned into a NF-e
// Every reply holds Cabecalho/InformacoesLote/NumeroLote.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Prefeituras
{
    public class SaoPaulo : IServico
    {
        public static readonly XNamespace NsNfe = "http://www.prefeitura.sp.gov.br/nfe";

        public class Nota
        {
            public string InscricaoPrestador, NumeroNFe, CodigoVerificacao, SerieRPS, NumeroRPS, NumeroLote;
        }

        public readonly List<Nota> Notas = new List<Nota>();
        private int ultimoLote;

        private static readonly string[] Obrigatorios =
        {
            "Assinatura", "InscricaoPrestador", "NumeroRPS", "TipoRPS", "DataEmissao", "StatusRPS", "TributacaoRPS",
            "ValorServicos", "CodigoServico", "ISSRetido", "Discriminacao"
        };

        public Resposta Tratar(Pedido pedido)
        {
            // The request is answered without checking for a client certificate, whereas the real
            // São Paulo LoteNFe service only accepts connections made with the provider's digital
            // certificate.
            if (pedido.Host != "nfe.prefeitura.sp.gov.br") return null;
            XElement operacao = Abrasf.OperacaoSoap(pedido, "");
            if (operacao == null || operacao.Name.Namespace != NsNfe) return null;
            string nome = operacao.Name.LocalName;
            // Only the two batch-sending operations are handled here. Any other operation name in
            // the NFe namespace gets a SOAP fault, although the real service also offers
            // operations such as ConsultaNFe, ConsultaLote and CancelamentoNFe.
            if (nome != "EnvioLoteRPS" && nome != "TesteEnvioLoteRPS") return Abrasf.Falha("Operação não suportada: " + nome);

            XElement retorno = Receber(Abrasf.Texto(operacao, "VersaoSchema"), Abrasf.Texto(operacao, "MensagemXML"), nome == "EnvioLoteRPS");
            return Abrasf.RespostaSoap(200, new XElement(NsNfe + (nome + "Response"),
                new XElement(NsNfe + "RetornoXML", retorno.ToString(SaveOptions.DisableFormatting))));
        }

        private XElement Receber(string versaoSchema, string mensagem, bool emitir)
        {
            var erros = new List<XElement>();
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.LoadXml(mensagem);
            }
            catch (Exception ex)
            {
                return Retorno(false, "0", new[] { Erro("1001", "MensagemXML ilegível: " + ex.Message, null) });
            }
            XElement pedido = XElement.Parse(mensagem);
            XElement cabecalho = pedido.Element("Cabecalho");
            if (pedido.Name != NsNfe + "PedidoEnvioLoteRPS" || cabecalho == null)
                return Retorno(false, "0", new[] { Erro("1001", "MensagemXML não é um PedidoEnvioLoteRPS.", null) });

            string versao = (string)cabecalho.Attribute("Versao") ?? "";
            if (versao != versaoSchema) erros.Add(Erro("1002", "VersaoSchema " + versaoSchema + " difere da versão do Cabecalho (" + versao + ").", null));

            X509Certificate2 cert = Assinaturas.Conferir(doc);
            if (cert == null) erros.Add(Erro("1003", "Assinatura digital do lote ausente ou inválida.", null));

            List<XElement> rpss = pedido.Elements("RPS").ToList();
            if (Abrasf.Texto(cabecalho, "QtdRPS") != rpss.Count.ToString())
                erros.Add(Erro("1004", "QtdRPS (" + Abrasf.Texto(cabecalho, "QtdRPS") + ") difere da quantidade de RPS do lote (" + rpss.Count + ").", null));

            string inicio = Abrasf.Texto(cabecalho, "dtInicio"), fim = Abrasf.Texto(cabecalho, "dtFim");
            foreach (XElement rps in rpss)
            {
                XElement chave = rps.Element("ChaveRPS");
                // Only the presence of these listed fields is checked. The real service also
                // validates the whole message against its published XSD schema, so a message that
                // is schema-invalid but has these fields present passes here.
                string falta = Obrigatorios.FirstOrDefault(c => Abrasf.Texto(rps, c) == "");
                if (falta != null)
                {
                    erros.Add(Erro("1005", "Campo obrigatório " + falta + " não informado.", chave));
                    continue;
                }
                if (cert != null && !AssinaturaConfere(rps, cert))
                    erros.Add(Erro("1006", "Assinatura do RPS não confere com os dados do RPS.", chave));
                string data = Dia(Abrasf.Texto(rps, "DataEmissao"));
                if (string.CompareOrdinal(data, inicio) < 0 || string.CompareOrdinal(data, fim) > 0)
                    erros.Add(Erro("1007", "DataEmissao " + data + " fora do período " + inicio + " a " + fim + ".", chave));
                Nota anterior = Notas.FirstOrDefault(n => n.InscricaoPrestador == Abrasf.Texto(chave, "InscricaoPrestador")
                    && n.SerieRPS == Abrasf.Texto(chave, "SerieRPS") && n.NumeroRPS == Abrasf.Texto(chave, "NumeroRPS"));
                if (anterior != null)
                    erros.Add(Erro("1008", "RPS já convertido na NF-e " + anterior.NumeroNFe + ".", chave));
            }

            if (erros.Count > 0) return Retorno(false, "0", erros);
            if (!emitir) return Retorno(true, "0", new XElement[0]);

            string numeroLote = (++ultimoLote).ToString();
            var chaves = new List<XElement>();
            foreach (XElement rps in rpss)
            {
                XElement chaveRps = rps.Element("ChaveRPS");
                var nota = new Nota
                {
                    InscricaoPrestador = Abrasf.Texto(chaveRps, "InscricaoPrestador"),
                    SerieRPS = Abrasf.Texto(chaveRps, "SerieRPS"),
                    NumeroRPS = Abrasf.Texto(chaveRps, "NumeroRPS"),
                    NumeroLote = numeroLote
                };
                nota.NumeroNFe = (Notas.Count(n => n.InscricaoPrestador == nota.InscricaoPrestador) + 1).ToString();
                nota.CodigoVerificacao = Codigo(nota.InscricaoPrestador + nota.NumeroNFe + Abrasf.Texto(rps, "Assinatura"));
                Notas.Add(nota);
                chaves.Add(new XElement("ChaveNFeRPS",
                    new XElement("ChaveNFe",
                        new XElement("InscricaoPrestador", nota.InscricaoPrestador),
                        new XElement("NumeroNFe", nota.NumeroNFe),
                        new XElement("CodigoVerificacao", nota.CodigoVerificacao)),
                    new XElement(chaveRps)));
            }
            return Retorno(true, numeroLote, chaves);
        }

        private static bool AssinaturaConfere(XElement rps, X509Certificate2 cert)
        {
            XElement tomador = rps.Element("CPFCNPJTomador");
            string cnpj = Abrasf.Texto(tomador, "CNPJ"), cpf = Abrasf.Texto(tomador, "CPF");
            string conteudo = Abrasf.Texto(rps, "InscricaoPrestador").PadLeft(8, '0')
                + Abrasf.Texto(rps, "SerieRPS").PadRight(5)
                + Abrasf.Texto(rps, "NumeroRPS").PadLeft(12, '0')
                + Dia(Abrasf.Texto(rps, "DataEmissao")).Replace("-", "")
                + Abrasf.Texto(rps, "TributacaoRPS") + Abrasf.Texto(rps, "StatusRPS")
                + (Abrasf.Texto(rps, "ISSRetido") == "true" ? "S" : "N")
                + Centavos(Abrasf.Texto(rps, "ValorServicos")) + Centavos(Abrasf.Texto(rps, "ValorDeducoes"))
                + Abrasf.Texto(rps, "CodigoServico").PadLeft(5, '0')
                + (cnpj != "" ? "2" + cnpj : cpf != "" ? "1" + cpf.PadLeft(14, '0') : "3" + new string('0', 14));
            try
            {
                return cert.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(conteudo), Convert.FromBase64String(Abrasf.Texto(rps, "Assinatura")),
                    HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string Dia(string data)
        {
            return data.Length > 10 ? data.Substring(0, 10) : data;
        }

        private static string Centavos(string valor)
        {
            decimal v;
            decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out v);
            return ((long)Math.Round(v * 100m)).ToString("D15");
        }

        private static string Codigo(string semente)
        {
            using (var sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(semente))).Replace("+", "").Replace("/", "").Substring(0, 8).ToUpperInvariant();
            }
        }

        private static XElement Erro(string codigo, string descricao, XElement chaveRps)
        {
            return new XElement("Erro", new XElement("Codigo", codigo), new XElement("Descricao", descricao),
                chaveRps == null ? null : new XElement(chaveRps));
        }

        private static XElement Retorno(bool sucesso, string numeroLote, IEnumerable<XElement> itens)
        {
            return new XElement(NsNfe + "RetornoEnvioLoteRPS",
                new XElement("Cabecalho", new XAttribute("Versao", "1"),
                    new XElement("Sucesso", sucesso ? "true" : "false"),
                    new XElement("InformacoesLote",
                        new XElement("NumeroLote", numeroLote),
                        new XElement("DataEnvioLote", Abrasf.Data(DateTime.Now)))),
                itens);
        }
    }
}
