namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    internal class CriaEnvelopeSoapV2
    {
        /// <summary>
        /// Any empty argument returns "". xmlnsNfes is placed straight after xmlns:nfse= and the
        /// cabecalho's xmlns=, so it must carry its own quotes. servico names the request element
        /// used for both the open and close tags.
        /// </summary>
        internal string CriarEnvelopeSoapNFSe(string xmlBody, string versaoCab, string versaoDados, string xmlnsNfes, string servico)
        {
            if (xmlBody == "" || versaoCab == "" || versaoDados == "" || xmlnsNfes == "" || servico == "")
            {
                return "";
            }

            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=" + xmlnsNfes + ">");
            xml.AppendLine("<soapenv:Header/>");
            xml.AppendLine("<soapenv:Body>");
            xml.AppendLine("<nfse:" + servico +">");
            xml.AppendLine("<nfseCabecMsg>");
            xml.AppendLine("<![CDATA[" + "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho xmlns=" + xmlnsNfes + " versao=\"" + versaoCab + "\"><versaoDados>" + versaoDados + "</versaoDados></cabecalho> " + "]]>");
            xml.AppendLine("</nfseCabecMsg>");
            xml.AppendLine("<nfse:nfseDadosMsg>");
            xml.AppendLine("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]>");
            xml.AppendLine("</nfse:nfseDadosMsg>");
            xml.AppendLine("</nfse:" + servico + ">");
            xml.AppendLine("</soapenv:Body>");
            xml.AppendLine("</soapenv:Envelope>");

            return xml.ToString();
        }
    }
}
