// Stand-in for São Pedro's national NFS-e REST API (3550407): POST .../NotaNacional/EnviarSincrono
// on nfse.saopedro.sp.gov.br (production, tpAmb 1) and reformatributaria.cidade360.cloud
// (homologação, tpAmb 2), body {"loteXmlGZipB64": [DPS, ...]} with each DPS GZip-compressed, then
// base64. Each DPS becomes one lote[] entry: SUCESSO with the issued NFS-e (xmlGZipB64, GZip then
// base64), its 50-digit access key and an authenticity code, or ERRO with erros[] when the DPS is
// rejected. A DPS is rejected when
//   E0001 it cannot be unpacked or read, or holds no infDPS
//   E0002 a required field is absent: infDPS/@Id, tpAmb, dhEmi, serie, nDPS, dCompet, cLocEmi,
//         prest/CNPJ or CPF, cTribNac, vServ (one error per absent field)
//   E0003 infDPS/@Id is not "DPS" + cLocEmi + 2 (CNPJ) or 1 (CPF) + CNPJ/CPF (14) + serie (5) +
//         nDPS (15)
//   E0004 tpAmb differs from the host's environment
//   E0714 the XML-DSig signature of infDPS is missing or does not verify
//   E0014 a DPS of the same Id was already turned into an NFS-e
// A body that is not that JSON gets 400 with erros[].
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prefeituras
{
    public class SaoPedro : IServico
    {
        public const string HostProducao = "nfse.saopedro.sp.gov.br";
        public const string HostHomologacao = "reformatributaria.cidade360.cloud";

        public class Nota
        {
            public string Host, Chave, Numero, IdDps, CodAutenticidade;
            public XElement NFSe;
        }

        public readonly List<Nota> Notas = new List<Nota>();

        public Resposta Tratar(Pedido pedido)
        {
            if ((pedido.Host != HostProducao && pedido.Host != HostHomologacao) || !pedido.Caminho.EndsWith("/NotaNacional/EnviarSincrono")) return null;
            if (pedido.Metodo != "POST") return Json(405, Erros(new[] { Erro("E0000", "Método " + pedido.Metodo + " não permitido.") }));

            JArray lote;
            try
            {
                lote = JObject.Parse(pedido.Texto)["loteXmlGZipB64"] as JArray;
            }
            catch (JsonException)
            {
                lote = null;
            }
            if (lote == null || lote.Count == 0)
                return Json(400, Erros(new[] { Erro("E0000", "O corpo deve ser um JSON com a lista loteXmlGZipB64.") }));

            DateTime agora = DateTime.Now;
            string ambiente = pedido.Host == HostProducao ? "1" : "2";
            var itens = lote.Select(dps => Processar(pedido.Host, ambiente, (string)dps, agora)).ToList();
            return Json(200, new JObject(
                new JProperty("tpAmbiente", ambiente),
                new JProperty("versaoAplicativo", "Prefeituras-1.0"),
                new JProperty("dataHoraProcessamento", agora.ToString("yyyy-MM-ddTHH:mm:sszzz")),
                new JProperty("lote", new JArray(itens))));
        }

        private JObject Processar(string host, string ambiente, string gzipB64, DateTime agora)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.LoadXml(Descompactar(gzipB64 ?? ""));
            }
            catch (Exception ex)
            {
                return Item("", null, new[] { Erro("E0001", "DPS ilegível: " + ex.Message) });
            }
            XElement dps = XElement.Parse(doc.OuterXml);
            XElement inf = dps.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infDPS");
            if (inf == null) return Item("", null, new[] { Erro("E0001", "Elemento infDPS não encontrado.") });

            string id = (string)inf.Attribute("Id") ?? "";
            string cnpj = Abrasf.Texto(Abrasf.Filho(inf, "prest"), "CNPJ"), cpf = Abrasf.Texto(Abrasf.Filho(inf, "prest"), "CPF");
            var erros = new List<JObject>();
            if (id == "") erros.Add(Erro("E0002", "Campo obrigatório infDPS/@Id não informado."));
            foreach (string campo in new[] { "tpAmb", "dhEmi", "serie", "nDPS", "dCompet", "cLocEmi", "cTribNac", "vServ" })
            {
                if (Abrasf.Texto(inf, campo) == "") erros.Add(Erro("E0002", "Campo obrigatório " + campo + " não informado."));
            }
            if (cnpj == "" && cpf == "") erros.Add(Erro("E0002", "Campo obrigatório prest/CNPJ ou prest/CPF não informado."));
            if (erros.Count > 0) return Item(id, null, erros);

            string esperado = "DPS" + Abrasf.Texto(inf, "cLocEmi") + (cnpj != "" ? "2" : "1")
                + (cnpj != "" ? cnpj : cpf).PadLeft(14, '0') + Abrasf.Texto(inf, "serie").PadLeft(5, '0') + Abrasf.Texto(inf, "nDPS").PadLeft(15, '0');
            if (id != esperado) erros.Add(Erro("E0003", "Id da DPS (" + id + ") difere do formado pelos seus campos (" + esperado + ")."));
            if (Abrasf.Texto(inf, "tpAmb") != ambiente)
                erros.Add(Erro("E0004", "Ambiente da DPS (" + Abrasf.Texto(inf, "tpAmb") + ") difere do ambiente do serviço (" + ambiente + ")."));
            if (Assinaturas.Conferir(doc, id) == null) erros.Add(Erro("E0714", "Assinatura digital da DPS ausente ou inválida."));
            Nota anterior = Notas.FirstOrDefault(n => n.Host == host && n.IdDps == id);
            if (anterior != null) erros.Add(Erro("E0014", "DPS " + id + " já foi convertida na NFS-e " + anterior.Numero + "."));
            if (erros.Count > 0) return Item(id, null, erros);

            var nota = new Nota { Host = host, IdDps = id };
            nota.Numero = (Notas.Count(n => n.Host == host) + 1).ToString();
            nota.Chave = Sil.Chave(Abrasf.Texto(inf, "cLocEmi"), ambiente, cnpj != "" ? "2" : "1", (cnpj != "" ? cnpj : cpf).PadLeft(14, '0'), nota.Numero, agora);
            nota.CodAutenticidade = Resumo(nota.Chave + id).Substring(0, 16);
            // The issued NFSe is built without any XML-DSig signature. In the national NFS-e
            // layout, the issuing authority signs the returned NFS-e document.
            nota.NFSe = new XElement(Sil.NsNfse + "NFSe", new XAttribute("versao", "1.00"),
                new XElement(Sil.NsNfse + "infNFSe", new XAttribute("Id", "NFS" + nota.Chave),
                    new XElement(Sil.NsNfse + "nNFSe", nota.Numero),
                    new XElement(Sil.NsNfse + "cLocIncid", Abrasf.Texto(inf, "cLocEmi")),
                    new XElement(Sil.NsNfse + "ambGer", ambiente),
                    new XElement(Sil.NsNfse + "cStat", "100"),
                    new XElement(Sil.NsNfse + "dhProc", agora.ToString("yyyy-MM-ddTHH:mm:sszzz")),
                    new XElement(Sil.NsNfse + "emit", new XElement(Sil.NsNfse + (cnpj != "" ? "CNPJ" : "CPF"), cnpj != "" ? cnpj : cpf)),
                    new XElement(Sil.NsNfse + "valores", new XElement(Sil.NsNfse + "vLiq", Abrasf.Texto(inf, "vServ"))),
                    dps));
            Notas.Add(nota);
            return Item(id, nota, new JObject[0]);
        }

        private static JObject Item(string id, Nota nota, IEnumerable<JObject> erros)
        {
            return new JObject(
                new JProperty("id", id),
                new JProperty("chaveAcesso", nota == null ? null : nota.Chave),
                new JProperty("statusProcessamento", nota == null ? "ERRO" : "SUCESSO"),
                new JProperty("xmlGZipB64", nota == null ? null : Compactar(nota.NFSe.ToString(SaveOptions.DisableFormatting))),
                new JProperty("codAutenticidade", nota == null ? null : nota.CodAutenticidade),
                new JProperty("erros", new JArray(erros)));
        }

        private static JObject Erro(string codigo, string descricao)
        {
            return new JObject(new JProperty("codigo", codigo), new JProperty("descricao", descricao));
        }

        private static JObject Erros(IEnumerable<JObject> erros)
        {
            return new JObject(new JProperty("erros", new JArray(erros)));
        }

        private static Resposta Json(int status, JObject corpo)
        {
            return Resposta.Texto(status, "application/json; charset=utf-8", corpo.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static string Descompactar(string gzipB64)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(gzipB64)), CompressionMode.Decompress))
            using (var leitor = new StreamReader(gzip, Encoding.UTF8))
            {
                return leitor.ReadToEnd();
            }
        }

        private static string Compactar(string texto)
        {
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            using (var saida = new MemoryStream())
            {
                using (var gzip = new GZipStream(saida, CompressionMode.Compress))
                {
                    gzip.Write(dados, 0, dados.Length);
                }
                return Convert.ToBase64String(saida.ToArray());
            }
        }

        private static string Resumo(string texto)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(texto))).Replace("-", "");
            }
        }
    }
}
