/*
 * Builds an RPS batch XML around a single RPS file, validates it against an XSD and writes it to
 * disk. GerarLoteRPSV203 resolves the certificate, loads the RPS, pulls the provider's CNPJ or CPF
 * and municipal registration out of its text by fixed markers, checks the inputs with
 * ValidarGerarLoteRPSV203, then builds one layout chosen by versaoXml: 201 signs the RPS and wraps
 * it in GerarNfseEnvio, while 203 and 204 wrap it unsigned in EnviarLoteRpsEnvio, with a p:/p1:
 * prefixed form for two cities. The result is reparsed to confirm it is well-formed, then
 * validated and saved.
 */
using NFSeGarlerex.Ferramentas;
using System;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    internal class GeraLoteRPSV203
    {
        private const string NOME_FUNCAO = "NFSeGeraLoteRPSv2";

        /// <summary>
        /// Searched with IndexOf, so any substring of this text, such as 3151800, counts as a
        /// supported city.
        /// </summary>
        private string Municipios { get; } = "[3525904-Jundiaí][3151800-Poços de Caldas][3518800-Guarulhos]";

        /// <summary>
        /// Searched the same way with the upper-cased, trimmed provider, e.g. PRONIM.
        /// </summary>
        private string Provedores { get; } = "[SIL][PRONIM][SMARAPD]";

        /// <summary>
        /// nomeCertificado is passed by ref, so the caller gets back the subject picked from the
        /// store when it was empty. pathArquivoXMLRPS is the input RPS and pathArquivoXML the batch
        /// output. lote becomes both the batch Id and NumeroLote, and versaoXml defaults to 203.
        /// </summary>
        internal bool GerarLoteRPSV203(string codMunicipio, string pathArquivoXMLRPS, string provedor, ref string nomeCertificado,
            string pathArquivoXML, string lote, out string retXMLgerado, out string msgResultado, out int cStat, out string msgResulGravacao, out int cStatGravacao,
            string versaoXml = "203")
        {
            cStat = 0;
            cStatGravacao = 0;
            retXMLgerado = "";
            msgResultado = "";
            msgResulGravacao = "";

            provedor = provedor.ToUpper().Trim();
            nomeCertificado = nomeCertificado.Trim();
            versaoXml = versaoXml.Trim();

            // Only cStat -1 from the store lookup stops the call.
            if (string.IsNullOrEmpty(nomeCertificado))
            {
                var certificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref nomeCertificado);
                if (cStat == -1)
                {
                    return false;
                }
                nomeCertificado = certificado.Subject;
            }

            /* Documento de RPS de entrada */
            XmlDocument xDoc = new XmlDocument();   //step : lendo o arquivo XML

            // Only a malformed document is turned into cStat -3 here; other exceptions from
            // reading the path are not caught by this block.
            try
            {
                using (var xtr = new XmlTextReader(pathArquivoXMLRPS))
                {
                    xDoc.Load(xtr);
                }
                // The RPS goes inside the batch, so its own XML declaration is dropped.
                if (xDoc.FirstChild is XmlDeclaration)
                    xDoc.RemoveChild(xDoc.FirstChild);
            }
            catch (XmlException)
            {
                cStat = -3;
                msgResultado = "Erro ao gerar arquivo XML.";
                return false;
            }

            string sCNPJCPFPrest = "";
            // Markers are tried in the order CNPJ inside CpfCnpj, bare Cnpj, then CPF, and a fixed
            // count of characters is taken after the marker: 26 is the length of
            // <Prestador><CpfCnpj><Cnpj> and 14 the digits of a CNPJ; 17 and 25 are the lengths of
            // the other two markers, with 11 digits for a CPF. The tags must be adjacent, with no
            // whitespace between them; if none matches, the value stays empty and validation
            // rejects it.
            if (xDoc.InnerXml.IndexOf("<Prestador><CpfCnpj><Cnpj>") > -1)
            {
                sCNPJCPFPrest = xDoc.InnerXml.Substring(xDoc.InnerXml.IndexOf("<Prestador><CpfCnpj><Cnpj>") + 26, 14);
            }
            else if (xDoc.InnerXml.IndexOf("<Prestador><Cnpj>") > -1)
            {
                sCNPJCPFPrest = xDoc.InnerXml.Substring(xDoc.InnerXml.IndexOf("<Prestador><Cnpj>") + 17, 14);
            }
            else if (xDoc.InnerXml.IndexOf("<Prestador><CpfCnpj><Cpf>") > -1)
            {
                sCNPJCPFPrest = xDoc.InnerXml.Substring(xDoc.InnerXml.IndexOf("<Prestador><CpfCnpj><Cpf>") + 25, 11);
            }

            sCNPJCPFPrest = TrataDados.TratarCNPJCPF(sCNPJCPFPrest);


            //Valida os parametros de entrada
            if (this.ValidarGerarLoteRPSV203(out msgResultado, out cStat, pathArquivoXML, provedor, sCNPJCPFPrest, codMunicipio, versaoXml))
                return false;

            // The registration is the text after </CpfCnpj><InscricaoMunicipal> (30 characters) up
            // to the next </InscricaoMunicipal></Prestador>; it is read only when both markers are
            // present, otherwise it stays empty and the InscricaoMunicipal tag is left out of the
            // batch.
            string sinscmun;
            sinscmun = "";
            if (xDoc.InnerXml.IndexOf("</InscricaoMunicipal></Prestador>") > -1 && xDoc.InnerXml.IndexOf("</CpfCnpj><InscricaoMunicipal>") > -1)
            {
                sinscmun = xDoc.InnerXml.Substring(xDoc.InnerXml.IndexOf("</CpfCnpj><InscricaoMunicipal>") + 30);
                sinscmun = sinscmun.Substring(0, sinscmun.IndexOf("</InscricaoMunicipal></Prestador>"));
            }
            XmlNodeList elemRPS = xDoc.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
            string sLoteXML = "";
            // A 14-character value is written as Cnpj and any other as Cpf; validation has already
            // limited the length to 11 or 14.
            string tagCnpjCpf = sCNPJCPFPrest.Length == 14 ? "<CpfCnpj><Cnpj>" + sCNPJCPFPrest + "</Cnpj></CpfCnpj>" : "<CpfCnpj><Cpf>" + sCNPJCPFPrest + "</Cpf></CpfCnpj>";
            // For Jundiaí and Guarulhos every < in these strings becomes <p1:, and the resulting
            // <p1:/ is turned back into </p1:, e.g. </Cnpj> becomes </p1:Cnpj>, matching the
            // prefixed 2.04 layout.
            if (codMunicipio == "3525904" || codMunicipio == "3518800") /* Jundiai | Guarulhos */
            {
                sCNPJCPFPrest = sCNPJCPFPrest.Replace("<", "<p1:").Replace("<p1:/","</p1:");
                sinscmun = sinscmun.Replace("<", "<p1:").Replace("<p1:/", "</p1:");
                tagCnpjCpf = tagCnpjCpf.Replace("<", "<p1:").Replace("<p1:/", "</p1:");
            }

            // The input file is reloaded as an XDocument only to read the Id; Element finds it
            // only when InfDeclaracaoPrestacaoServico is the root. A nonzero cStat from the signer
            // ends the call.
            if (versaoXml == "201")
            {
                var rpstag = "<Rps>" + xDoc.InnerXml + "</Rps>";

                // carregando XML como "XDocument"
                XDocument xDocRPS = XDocument.Load(pathArquivoXMLRPS);
                // declarando o namespace
                XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
                // buscando o atributo "id" de cada tag que será assinada

                // assinando tag Rps
                string idRPS = xDocRPS.Element(ns + "InfDeclaracaoPrestacaoServico")?.Attribute("Id")?.Value;  

                AssinaXML axmlrps = new AssinaXML();
                rpstag = axmlrps.AssinarURINoEspecifico(rpstag, idRPS,
                        nomeCertificado, "", out cStat, out msgResultado);
                if (cStat != 0)
                    return false;

                sLoteXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><GerarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + rpstag + "</GerarNfseEnvio>";
            }

            // The 201 block stands apart from this 203/204 chain, so exactly one layout is built
            // for any version that passed validation. In 203 the CNPJ or CPF sits directly under
            // LoteRps, not inside Prestador, and the Id and NumeroLote both use the trimmed lote,
            // unpadded.
            if (versaoXml == "203")
            {
                // relação de parâmetros de entrada para a montagem do Lote RPS ( provedor, codMunicipio, tagCnpjCpf, numeroLote, versao, sCNPJCPFPrest, sinscmun )

                if (sCNPJCPFPrest.Length == 14)
                {
                    sLoteXML = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                        $"<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        $"<LoteRps Id=\"{lote.Trim()}\" versao=\"2.03\">" +
                        $"<NumeroLote>{lote.Trim()}</NumeroLote>" +
                        $"<CpfCnpj><Cnpj>{sCNPJCPFPrest}</Cnpj></CpfCnpj>" +
                        (sinscmun == "" ? "" : "<InscricaoMunicipal>" + sinscmun + "</InscricaoMunicipal>") +
                        "<QuantidadeRps>1</QuantidadeRps>" +
                        "<ListaRps><Rps>" + xDoc.InnerXml + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
                }
                else if (sCNPJCPFPrest.Length == 11)
                {
                    sLoteXML = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                        $"<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        $"<LoteRps Id=\"{lote.Trim()}\" versao=\"2.03\">" +
                        $"<NumeroLote>{lote.Trim()}</NumeroLote>" +
                        $"<CpfCnpj><Cpf>{sCNPJCPFPrest}</Cpf></CpfCnpj>" +
                        (sinscmun == "" ? "" : "<InscricaoMunicipal>" + sinscmun + "</InscricaoMunicipal>") +
                        "<QuantidadeRps>1</QuantidadeRps>" +
                        "<ListaRps><Rps>" + xDoc.InnerXml + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
                }
            }
            else if (versaoXml == "204")
            {
                // Prefixed layout: no XML declaration, root prefixed p:, every inner element
                // prefixed p1:, including the RPS body, which is rewritten with the same
                // replacement. versaoXml.Insert(1, ".") turns 204 into 2.04, and NumeroLote is
                // left-padded to 15 characters, e.g. 42 gives 000000000000042, while the Id keeps
                // the unpadded value.
                if (codMunicipio == "3518800" || codMunicipio == "3525904") /* Guarulhos | Jundiaí */
                {
                    StringBuilder stringRps = new StringBuilder(xDoc.InnerXml);
                    stringRps.Replace("<", "<p1:");
                    stringRps.Replace("<p1:/", "</p1:");

                    sLoteXML = "<p:EnviarLoteRpsEnvio xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" "
                    + "xmlns:p=\"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                    + "xsi:schemaLocation=\"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/enviar-lote-rps-envio-v2_04.xsd \">" +
                    $"<p:LoteRps Id=\"{lote.Trim()}\" versao=\"{versaoXml.Insert(1, ".")}\">" +
                    $"<p1:NumeroLote>{lote.Trim().PadLeft(15, '0')}</p1:NumeroLote>" +
                    $"<p1:Prestador>{tagCnpjCpf}" +
                    (sinscmun == "" ? "" : "<p1:InscricaoMunicipal>" + sinscmun + "</p1:InscricaoMunicipal>") +
                    "</p1:Prestador>" +
                    "<p1:QuantidadeRps>1</p1:QuantidadeRps>" +
                    "<p1:ListaRps><p1:Rps>" + stringRps.ToString() + "</p1:Rps></p1:ListaRps></p:LoteRps></p:EnviarLoteRpsEnvio>";
                }
                else
                {
                    // Standard 2.04: same version text and padding, but unprefixed, with the CNPJ
                    // or CPF inside Prestador and QuantidadeRps written as 0001.
                    sLoteXML = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    $"<LoteRps Id=\"{lote.Trim()}\" versao=\"{versaoXml.Insert(1, ".")}\">" +
                    $"<NumeroLote>{lote.Trim().PadLeft(15,'0')}</NumeroLote>" +
                    $"<Prestador>{tagCnpjCpf}" +
                    (sinscmun == "" ? "" : "<InscricaoMunicipal>" + sinscmun + "</InscricaoMunicipal>") +
                    "</Prestador>" +
                    "<QuantidadeRps>0001</QuantidadeRps>" +
                    "<ListaRps><Rps>" + xDoc.InnerXml + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
                }
            }

            #region Gerar XML e Validar XML
            //Body da requisição HTTP
            XmlDocument xRetorno = new XmlDocument();
            try
            {
                xRetorno.LoadXml(sLoteXML);         //step : carregando o XML string gerado em XMLDocument ( se esse carregamento não der certo deu existe algum erro no mesmo;
            }                                       //por isso o try ) e que assim não possa ser enviado pra requisição Soap e seja aqui barrado
            catch (XmlException)
            {
                cStat = -3;
                msgResultado = "Erro ao carregar o arquivo XML.";
                return false;
            }

            //validar o xml do POST do webservice pelo xsd
            var nmspace = "http://www.abrasf.org.br/nfse.xsd";
            var schema = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory).ToString();
            string pathSchema = string.Empty;

            // The schema choice follows the layout: the prefixed schema and its namespace only for
            // the two cities that got the p:/p1: form, a separate schema for 3530805, and the
            // standard ones otherwise.
            if (versaoXml == "201")
            {
                pathSchema = schema + @"\NFSe_Util\NFSe_Schemas\2.01\v2.01.xsd";
            }
            else if (versaoXml == "203")
            {
                pathSchema = schema + @"\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd";
            }
            else if (versaoXml == "204")
            {
                if (codMunicipio == "3518800" || codMunicipio == "3525904") // Guarulhos & Jundiai
                {
                    pathSchema = schema + @"\NFSe_Util\NFSe_Schemas\2.04\GissOnline\enviar-lote-rps-envio-v2_04.xsd";
                    nmspace = "http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd";
                }
                else if (codMunicipio == "3530805") /* Mogi Mirim */
                {
                    pathSchema = schema + @"\NFSe_Util\NFSe_Schemas\2.04\MogiMirim\schema_2.04_MogiMirim.xsd";
                }
                else
                {
                    pathSchema = schema + @"\NFSe_Util\NFSe_Schemas\2.04\v2.04_Padrao.xsd";
                }
            }

            // On failure, msgResultado and cStat come from the validator, replacing anything set
            // earlier.
            bool validSchema = ManipulaXML.ValidaXMLSchema(pathSchema, nmspace, sLoteXML, out msgResultado, out cStat);

            if (!validSchema) return false;

            #endregion Gerar XML e Validar XML

            //Se for válido, grava em disco local
            retXMLgerado = sLoteXML;

            // retXMLgerado is filled before the write, so the caller has the valid batch even when
            // saving fails; that case is reported by cStatGravacao -2 and a false return.
            if (!ManipulaArquivo.gravarArquivo(out msgResulGravacao, sLoteXML, pathArquivoXML))
            {
                cStatGravacao = -2;
                return false;
            }

            // 5800 is the code this method returns for a generated and saved file.
            cStat = 5800;
            msgResultado = "Arquivo XML gerado com sucesso.";
            cStatGravacao = 0;
            return true;
        }

        /// <summary>
        /// Returns true when a check fails, always with cStat -5 and a message prefixed by
        /// NOME_FUNCAO; checks stop at the first failure, in the order output path, provider,
        /// supported city or provider, CNPJ/CPF presence and length, version.
        /// </summary>
        private bool ValidarGerarLoteRPSV203(out string msgResultado, out int cStat, string pathArquivoXML, string provedor, string CNPJCPFPretador, string codMunicipio, string versaoXml)
        {
            cStat = 0;
            msgResultado = "";

            // The output path needs an existing directory and an .xml extension in any letter
            // case, e.g. C:\out\lote.XML passes.
            if (string.IsNullOrEmpty(pathArquivoXML) || !Directory.Exists(Path.GetDirectoryName(pathArquivoXML)) || !pathArquivoXML.ToUpper().EndsWith(".XML"))
            {
                msgResultado = $"{NOME_FUNCAO}: local informado no parâmetro sArquivoXML não é válido ({pathArquivoXML}).";
                cStat = -5;
                return true;
            }

            if (string.IsNullOrEmpty(provedor))
            {
                msgResultado = $"{NOME_FUNCAO}: não foi informado o nome do provedor do serviço para o qual será gerado o arquivo RPS.";
                cStat = -5;
                return true;
            }

            // Passes when either the city or the provider is listed, so an unlisted city is
            // accepted with a listed provider, and the other way round.
            if (Municipios.IndexOf(codMunicipio) == -1 && Provedores.IndexOf(provedor) == -1)
            {
                msgResultado = $"{NOME_FUNCAO}: provedor e código município informado não é suportado.";
                cStat = -5;
                return true;
            }

            if (string.IsNullOrEmpty(CNPJCPFPretador))
            {
                msgResultado = $"{NOME_FUNCAO}: obrigatório informar o CNPJ ou CPF do prestador.";
                cStat = -5;
                return true;
            }

            // The length is tested on the value after TratarCNPJCPF, so 11 leads to the CPF forms
            // and 14 to the CNPJ forms built later.
            if (CNPJCPFPretador.Length != 11 && CNPJCPFPretador.Length != 14)
            {
                msgResultado = $"{NOME_FUNCAO}: CNPJ/CPF do prestador informado é inválido ({CNPJCPFPretador}).";
                cStat = -5;
                return true;
            }

            // Only the compact forms are accepted; 2.03 written with a dot fails here.
            if (string.IsNullOrEmpty(versaoXml) || (versaoXml != "201" && versaoXml != "203" && versaoXml != "204"))
            {
                msgResultado = $"{NOME_FUNCAO}: versão do XML não foi informada ou não é válida ({versaoXml}). Informe 201, 203 ou 204.";
                cStat = -5;
                return true;
            }

            return false;
        }
    }
}
