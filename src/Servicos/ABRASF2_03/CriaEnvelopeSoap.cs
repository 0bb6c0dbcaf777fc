/*
 * Builds SOAP 1.1 envelopes as plain strings for NFSe web-service calls: cancel, lot query, NFSe
 * and RPS queries, lot reception (asynchronous and synchronous) and two NotaFiscalNacional
 * operations. Each method appends fixed text to a StringBuilder and embeds the caller's XML inside
 * CDATA, so nothing in the body is escaped. Where a method branches, the branch comes from an
 * exact string match on the header version ("2.03", "2.04", "2.00") or on a municipality code, and
 * an unmatched combination returns an empty string rather than throwing. Two layouts recur: a
 * cabecalho element with an xmlEnvio wrapper, and nfseCabecMsg and nfseDadosMsg each holding
 * CDATA. The class has no fields, so calls share no state and may come in any order.
 */
using System;

namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    internal class CriaEnvelopeSoap
    {
        /// <summary>
        /// Builds the cancel envelope. With versaoCab "2.03" the cabecalho sits as an element in
        /// the Body beside CancelarNfse, and the body goes in xmlEnvio. With "2.04" a
        /// CancelarNfseRequest carries the header and the body as separate CDATA blocks.
        /// versaoDados is written as given into either header, except for codes 3525904 and
        /// 3518800, whose header hard-codes 2.04.
        /// </summary>
        internal string CriarEnvelopeSoapCancelarNFSe(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03", string cdMunicipio = "")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            // Both versions are trimmed, so " 2.03 " still matches; a null versaoCab or
            // versaoDados throws NullReferenceException here.
            versaoCab = versaoCab.Trim();
            versaoDados = versaoDados.Trim();

            if (versaoCab == "2.03")
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
                xml.AppendLine("<soapenv:Header>");
                xml.AppendLine("</soapenv:Header>");
                xml.AppendLine("<soapenv:Body>");
                xml.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
                xml.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
                xml.AppendLine("</nfse:cabecalho>");
                xml.AppendLine("<nfse:CancelarNfse>");
                // The exact UTF-8 declaration and the exact ABRASF default-namespace attribute,
                // leading space included, are deleted before wrapping. For example, a body that
                // starts with the declaration followed by <CancelarNfseEnvio xmlns="...abrasf...">
                // ends up starting with <CancelarNfseEnvio>. Any other spelling, such as single
                // quotes or lowercase utf-8, is left in place.
                xml.AppendLine("<nfse:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></nfse:xmlEnvio>");
                xml.AppendLine("</nfse:CancelarNfse>");
                xml.AppendLine("</soapenv:Body>");
                xml.AppendLine("</soapenv:Envelope>");
            }
            else if (versaoCab == "2.04")
            {
                // The 2.04 layout binds nfse to the ABRASF namespace and, unlike 2.03, leaves the
                // Header empty. It also passes the body without stripping its declaration or
                // namespace.
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                xml.Append("<soapenv:Header/>");
                xml.Append("<soapenv:Body>");
                xml.Append("<nfse:CancelarNfseRequest>");
                xml.Append("<nfseCabecMsg>");
                // Codes 3525904 and 3518800 get a fixed p:-prefixed cabecalho with its own schema
                // location and versao 2.04, so versaoCab and versaoDados do not reach it. Every
                // other code, including the default "", gets the generic ABRASF cabecalho built
                // from the arguments.
                if (cdMunicipio == "3525904" || cdMunicipio == "3518800")
                {
                    xml.AppendLine("<![CDATA[" + "<p:cabecalho xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:p=\"http://www.giss.com.br/cabecalho-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" versao=\"2.04\" xsi:schemaLocation=\"http://www.giss.com.br/cabecalho-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/cabecalho-v2_04.xsd\"><p:versaoDados>2.04</p:versaoDados></p:cabecalho>" + "]]>");
                }
                else
                {
                    // The header is its own small document inside CDATA, declaration included, and
                    // the space before ]]> becomes part of the header text.
                    xml.AppendLine("<![CDATA[" + "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"" + versaoCab + "\"><versaoDados>" + versaoDados + "</versaoDados></cabecalho> " + "]]>");
                }
                xml.Append("</nfseCabecMsg>");
                xml.Append("<nfseDadosMsg>");
                xml.Append("<![CDATA[" + xmlBody + "]]>");
                xml.Append("</nfseDadosMsg>");
                xml.Append("</nfse:CancelarNfseRequest>");
                xml.Append("</soapenv:Body>");
                xml.Append("</soapenv:Envelope>");
            }

            // Any versaoCab other than 2.03 or 2.04 after trimming leaves the builder empty, so
            // the caller gets "".
            return xml.ToString();
        }
        /// <summary>
        /// Builds a ConsultarNfse envelope in the 2.03 layout, but only for cdMunicipio "3550407";
        /// every other code returns "". versaoCab is trimmed but not tested, so any version is
        /// copied into the cabecalho, and versaoDados is used untrimmed.
        /// </summary>
        internal string CriarEnvelopeSoapConsultarNfseServicoPrestado(string xmlBody, string cdMunicipio, string versaoCab = "2.03", string versaoDados = "2.03")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            versaoCab = versaoCab.Trim();

            if (cdMunicipio == "3550407")
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
                xml.AppendLine("<soapenv:Header>");
                xml.AppendLine("</soapenv:Header>");
                xml.AppendLine("<soapenv:Body>");
                xml.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
                xml.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
                xml.AppendLine("</nfse:cabecalho>");
                xml.AppendLine("<nfse:ConsultarNfse>");
                // Unlike the cancel and lot-query envelopes, the body is embedded unchanged,
                // declaration and namespace included.
                xml.AppendLine("<nfse:xmlEnvio><![CDATA["+ xmlBody + "]]></nfse:xmlEnvio>");
                xml.AppendLine("</nfse:ConsultarNfse>");
                xml.AppendLine("</soapenv:Body>");
                xml.AppendLine("</soapenv:Envelope>");
            }

            return xml.ToString();
        }

        /// <summary>
        /// versaoCab is compared without trimming here, so " 2.03" returns "". tpAmb picks the
        /// Mogi Mirim namespace as in the synchronous envelope.
        /// </summary>
        internal string CriarEnvelopeSoapConsulta(string xmlBody, string cdMunicipio, string versaoCab = "2.03", string versaoDados = "2.03", int tpAmb = 0)
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            // The 2.03 branch has the same shape as the cancel envelope, with ConsultarLoteRps as
            // the operation element.
            if (versaoCab == "2.03")
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
                xml.AppendLine("<soapenv:Header>");
                xml.AppendLine("</soapenv:Header>");
                xml.AppendLine("<soapenv:Body>");
                xml.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
                xml.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
                xml.AppendLine("</nfse:cabecalho>");
                xml.AppendLine("<nfse:ConsultarLoteRps>");
                xml.AppendLine("<nfse:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></nfse:xmlEnvio>");
                xml.AppendLine("</nfse:ConsultarLoteRps>");
                xml.AppendLine("</soapenv:Body>");
                xml.AppendLine("</soapenv:Envelope>");
            }
            else if (versaoCab == "2.04")
            {
                    // Codes 3525904 and 3518800 take the ABRASF namespace directly. The else
                    // branch chooses between ABRASF and the two 3530805 addresses.
                    if (cdMunicipio == "3525904" || cdMunicipio == "3518800")//Gissonline
                    {
                        xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                    }
                    else
                    {
                        // Mogi Mirim's namespace is its own address, per environment; the others take ABRASF's.
                        xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"" + (cdMunicipio != "3530805" ? "http://nfse.abrasf.org.br" : tpAmb == (int)EmissorNFSe.tpAmb.Producao ? "https://abrasfmogimirim.meumunicipio.online/ws/nfs" : "https://testemogimirimabrasf.meumunicipio.online/ws/nfs") + "\">");
                    } 
                xml.Append("<soapenv:Header/>");
                xml.Append("<soapenv:Body>");
                xml.Append("<nfse:ConsultarLoteRpsRequest>");
                xml.Append("<nfseCabecMsg>");
                // The header choice mirrors the cancel envelope: the fixed p:-prefixed 2.04
                // cabecalho for 3525904 and 3518800, otherwise the generic one.
                if (cdMunicipio == "3525904" || cdMunicipio == "3518800")//Gissonline
                {
                    xml.AppendLine("<![CDATA[" + "<p:cabecalho xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:p=\"http://www.giss.com.br/cabecalho-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" versao=\"2.04\" xsi:schemaLocation=\"http://www.giss.com.br/cabecalho-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/cabecalho-v2_04.xsd\"><p:versaoDados>2.04</p:versaoDados></p:cabecalho>" + "]]>");
                }
                else
                {
                    // For 3530805 the generic header's default namespace switches from ABRASF to
                    // that municipality's nfse.xsd, whatever tpAmb is. So "3530805" gets a
                    // different envelope namespace in production than in test, but the same header
                    // namespace in both.
                    xml.AppendLine("<![CDATA[" + "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho xmlns=\"" + (cdMunicipio == "3530805" ? "http://www.mogimirim.sp.gov.br/nfse.xsd" : "http://www.abrasf.org.br/nfse.xsd") + "\" versao=\"" + versaoCab + "\"><versaoDados>" + versaoDados + "</versaoDados></cabecalho> " + "]]>");
                }
                xml.Append("</nfseCabecMsg>");
                xml.Append("<nfseDadosMsg>");
                // As in the cancel 2.04 branch, the body goes in unchanged.
                xml.Append("<![CDATA[" + xmlBody + "]]>");
                xml.Append("</nfseDadosMsg>");
                xml.Append("</nfse:ConsultarLoteRpsRequest>");
                xml.Append("</soapenv:Body>");
                xml.Append("</soapenv:Envelope>");
            }

            return xml.ToString();
        }
        /// <summary>
        /// Builds the asynchronous lot reception envelope. The layout is chosen by cdMunicipio
        /// alone and never by versaoCab, which is copied into the header without being checked.
        /// </summary>
        internal string CriarEnvelopeSoapRecepciona(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03", string cdMunicipio = "")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            // A null or empty code gives the 2.03 layout with the cabecalho inside soapenv:Header
            // under the tem prefix. The cancel and query envelopes put it in the Body instead.
            if (String.IsNullOrEmpty(cdMunicipio))
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">");
                xml.AppendLine("<soapenv:Header>");
                xml.AppendLine("<tem:cabecalho versao=\"" + versaoCab + "\">");
                xml.AppendLine("<tem:versaoDados>" + versaoDados + "</tem:versaoDados>");
                xml.AppendLine("</tem:cabecalho>");
                xml.AppendLine("</soapenv:Header>");
                xml.AppendLine("<soapenv:Body>");
                xml.AppendLine("<tem:RecepcionarLoteRps>");
                // The body is stripped of the exact UTF-8 declaration and the ABRASF default
                // namespace, as in the cancel envelope.
                xml.AppendLine("<tem:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></tem:xmlEnvio>");
                xml.AppendLine("</tem:RecepcionarLoteRps>");
                xml.AppendLine("</soapenv:Body>");
                xml.AppendLine("</soapenv:Envelope>");
            }
            else
            {
                // When a code is given, only 3518800 and 3525904 are handled; any other non-empty
                // code leaves the builder empty and returns "".
                if (cdMunicipio == "3518800" || cdMunicipio == "3525904")
                {
                    xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                    xml.Append("<soapenv:Header/>");
                    xml.Append("<soapenv:Body>");
                    xml.Append("<nfse:RecepcionarLoteRpsRequest>");
                    xml.Append("<nfseCabecMsg>");
                    // The header is the fixed p:-prefixed 2.04 cabecalho. The body in nfseDadosMsg
                    // is sent unchanged, so it keeps its own declaration and namespaces.
                    xml.Append("<![CDATA[" + "<p:cabecalho xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:p=\"http://www.giss.com.br/cabecalho-v2_04.xsd\" xmlns:p1=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" versao=\"2.04\" xsi:schemaLocation=\"http://www.giss.com.br/cabecalho-v2_04.xsd ../Schemas_XSD_Servicos_Prestados/v2_04/cabecalho-v2_04.xsd\"><p:versaoDados>2.04</p:versaoDados></p:cabecalho>" + "]]>");
                    xml.Append("</nfseCabecMsg>");
                    xml.Append("<nfseDadosMsg>");
                    xml.Append("<![CDATA[" + xmlBody + "]]>");
                    xml.Append("</nfseDadosMsg>");
                    xml.Append("</nfse:RecepcionarLoteRpsRequest>");
                    xml.Append("</soapenv:Body>");
                    xml.Append("</soapenv:Envelope>");
                }
            }

            return xml.ToString();
        }

        /// <summary>
        /// Builds the synchronous lot envelope; versions are trimmed, and a null throws. "2.03"
        /// gives the tem layout with the cabecalho in soapenv:Header and no line breaks. "2.04" and
        /// "2.00" give RecepcionarLoteRpsSincronoRequest, and anything else returns "". The
        /// municipality is not a parameter: for 2.04 and 2.00 it is read from the body itself.
        /// </summary>
        internal string CriarEnvelopeSoapEnviarLoteRpsSincrono(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03", int tpAmb = 0)
        {
            versaoCab = versaoCab.Trim();
            versaoDados = versaoDados.Trim();
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            if (versaoCab == "2.03")
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">");
                xml.Append("<soapenv:Header>");
                xml.Append("<tem:cabecalho versao=\"" + versaoCab + "\">");
                xml.Append("<tem:versaoDados>" + versaoDados + "</tem:versaoDados>");
                xml.Append("</tem:cabecalho>");
                xml.Append("</soapenv:Header>");
                xml.Append("<soapenv:Body>");
                xml.Append("<tem:EnviarLoteRpsSincrono>");
                xml.Append("<tem:xmlEnvio>");
                // Same stripping as the other 2.03 envelopes.
                xml.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]>");
                xml.Append("</tem:xmlEnvio>");
                xml.Append("</tem:EnviarLoteRpsSincrono>");
                xml.Append("</soapenv:Body>");
                xml.Append("</soapenv:Envelope>");
            }
            else if (versaoCab == "2.04" || versaoCab == "2.00")
            {
                // The code is looked up as CodigoMunicipio under Servico. If that yields null or
                // empty, the lookup is retried with the ns2-prefixed tag names, for bodies written
                // with that prefix. The code decides only the envelope namespace here.
                string cdMunicipio = Ferramentas.ManipulaXML.BuscaConteudoTag(xmlBody, "CodigoMunicipio", "Servico");
                if (String.IsNullOrEmpty(cdMunicipio))
                {
                    cdMunicipio = Ferramentas.ManipulaXML.BuscaConteudoTag(xmlBody, "ns2:CodigoMunicipio", "ns2:Servico");
                }

                // For 3530805, tpAmb equal to Producao selects the production namespace and any
                // other value the test one. All other codes, including an empty lookup, use
                // ABRASF.
                if (cdMunicipio == "3530805")
                {
                    if (tpAmb == (int)EmissorNFSe.tpAmb.Producao)
                    {
                        xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"https://abrasfmogimirim.meumunicipio.online/ws/nfs\">");
                    }
                    else
                    {
                        xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"https://testemogimirimabrasf.meumunicipio.online/ws/nfs\">");
                    }
                }
                else
                {
                    xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                }
                xml.Append("<soapenv:Header/>");
                xml.Append("<soapenv:Body>");
                xml.Append("<nfse:RecepcionarLoteRpsSincronoRequest>");
                xml.Append("<nfseCabecMsg>");
                // Unlike the query envelope, this header always uses the ABRASF namespace, even
                // for 3530805, and has no space before ]]>. versaoCab is written trimmed, so
                // "2.00" appears as versao="2.00".
                xml.Append("<![CDATA[<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"" + versaoCab + "\"><versaoDados>" + versaoDados + "</versaoDados></cabecalho>]]>");
                xml.Append("</nfseCabecMsg>");
                xml.Append("<nfseDadosMsg>");
                // The body is embedded unchanged in this branch.
                xml.Append("<![CDATA[" + xmlBody + "]]>");
                xml.Append("</nfseDadosMsg>");
                xml.Append("</nfse:RecepcionarLoteRpsSincronoRequest>");
                xml.Append("</soapenv:Body>");
                xml.Append("</soapenv:Envelope>");
            }

            return xml.ToString();
        }
        /// <summary>
        /// Builds a recepcionarLoteRpsSincrono call without conditions. The body, stripped of the
        /// exact UTF-8 declaration and the ABRASF default namespace, goes as CDATA inside an
        /// unprefixed xml element, and no cabecalho is written.
        /// </summary>
        internal string CriarEnvelopeSoaprecepcionarLoteRpsSincrono(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
            xml.Append("<soapenv:Header/>");
            xml.Append("<soapenv:Body>");
            xml.Append("<nfse:recepcionarLoteRpsSincrono>");
            xml.Append("<xml>");
            xml.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]>");
            xml.Append("</xml>");
            xml.Append("</nfse:recepcionarLoteRpsSincrono>");
            xml.Append("</soapenv:Body>");
            xml.Append("</soapenv:Envelope>");


            return xml.ToString();
        }

        /// <summary>
        /// Builds a NotaFiscalNacionalGerar call with its own web-prefixed namespace and no header.
        /// Only the exact UTF-8 declaration is removed, so the body keeps its default namespace.
        /// </summary>
        internal string CriarEnvelopeSoapNotaFiscalNacionalSincrono(string xmlBody, string versaoCab = "1.00", string versaoDados = "1.00")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:web=\"http://webservices.sil.com/\">");
            xml.Append("<soapenv:Header/>");
            xml.Append("<soapenv:Body>");
            xml.Append("<web:NotaFiscalNacionalGerar>");
            xml.Append("<xml>");
            xml.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + "]]>");
            xml.Append("</xml>");
            xml.Append("</web:NotaFiscalNacionalGerar>");
            xml.Append("</soapenv:Body>");
            xml.Append("</soapenv:Envelope>");

            return xml.ToString();
        }
        /// <summary>
        /// Builds the matching NotaFiscalNacionalCancelar call in the same shape as the Gerar
        /// envelope, with the body stripped of the declaration only.
        /// </summary>
        internal string CriarEnvelopeSoapNotaFiscalNacional(string xmlBody, string operacao, string versaoCab = "1.00", string versaoDados = "1.00")
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:web=\"http://webservices.sil.com/\">");
            xml.Append("<soapenv:Header/>");
            xml.Append("<soapenv:Body>");
            xml.Append("<web:NotaFiscalNacionalCancelar>");
            xml.Append("<xml>");
            xml.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + "]]>");
            xml.Append("</xml>");
            xml.Append("</web:NotaFiscalNacionalCancelar>");
            xml.Append("</soapenv:Body>");
            xml.Append("</soapenv:Envelope>");

            return xml.ToString();
        }

        /// <summary>
        /// Builds a ConsultarNfsePorRpsRequest with the generic ABRASF header when versaoCab is
        /// "2.04" after trimming; any other version returns "". The body goes in unchanged.
        /// </summary>
        internal string CriarEnvelopeSoapConsultarNfseRpsEnvio(string xmlBody, string versaoCab = "2.04", string versaoDados = "2.04")
        {
            versaoCab = versaoCab.Trim();
            versaoDados = versaoDados.Trim();
            System.Text.StringBuilder xml = new System.Text.StringBuilder();

            if (versaoCab == "2.04")
            {
                xml.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                xml.Append("<soapenv:Header/>");
                xml.Append("<soapenv:Body>");
                xml.Append("<nfse:ConsultarNfsePorRpsRequest>");
                xml.Append("<nfseCabecMsg>");
                xml.AppendLine("<![CDATA[" + "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"" + versaoCab + "\"><versaoDados>" + versaoDados + "</versaoDados></cabecalho> " + "]]>");
                xml.Append("</nfseCabecMsg>");
                xml.Append("<nfseDadosMsg>");
                xml.Append("<![CDATA[" + xmlBody + "]]>");
                xml.Append("</nfseDadosMsg>");
                xml.Append("</nfse:ConsultarNfsePorRpsRequest>");
                xml.Append("</soapenv:Body>");
                xml.Append("</soapenv:Envelope>");
            }

            return xml.ToString();
        }
    }
}
