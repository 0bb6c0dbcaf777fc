/*
 * Sends NFS-e web service calls for a fixed set of municipality codes: cancelling a note,
 * receiving an RPS lot, receiving a lot synchronously, querying by service rendered, by lot or by
 * RPS, and cancelling a national-model note. Every method follows the same path. It picks a
 * SOAPAction and endpoint from cdMunicipio and tpAmbiente, forces TLS 1.2 on the process-wide
 * ServicePointManager, and wraps the caller's XML with a CriaEnvelopeSoap builder. It then loads
 * the certificate through Ferramentas.PegaCertRepositorX509Store and posts with
 * Requisicao.SendRequest. The raw response comes back as the return value with out cStat and
 * msgResultado; local failures set a negative cStat and return an empty string.
 */
namespace NFSeGarlerex.Servicos.ABRASF2_03
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Has no fields, so the methods share no state and can be called in any order. The only thing
    /// they touch in common is the global TLS protocol setting, which each branch rewrites before
    /// sending. Only HomologacaoAssistida and Producao are accepted as environments; any other
    /// tpAmbiente value yields cStat -5 before any request is made.
    /// </summary>
    internal class Servicos
    {
        /// <summary>
        /// Cancels an NFS-e for codes 3550407, 3533403, 3518800 and 3525904 and returns the
        /// service's raw reply. Local codes are -1 (no certificate), -5 (bad environment), -7 (no
        /// endpoint) and -8 (unsupported code). This method has no try block, so exceptions from
        /// envelope building, certificate lookup or SendRequest reach the caller.
        /// </summary>
        internal string NFSeCancelaNFSe(string cdMunicipio, string XML, out string msgResultado, out int cStat, string certificado, string versaoDados, int tpAmbiente, string proxy, string usuario, string senha, string licencaDll)
        {
            // -9999 is only a start value here; each path below either returns its own code or
            // gets cStat from SendRequest.
            cStat = -9999;
            msgResultado = "";
            string resposta = "";
            // Checked before any branch, so a null or empty certificate returns -1 and "" for
            // every municipality code, including unsupported ones, and no request is attempted.
            if (string.IsNullOrEmpty(certificado))
            {
                cStat = -1;
                msgResultado = "Obrigatório informar o certificado digital.";
                return "";
            }
            string SOAPAction = "";
            string URLCidade = "";
            string soap = "";
            int cStatCertificado = 0;
            X509Certificate2 certificateToUse = null;
            // This code uses a tempuri-style SOAPAction and plain-HTTP endpoints, unlike the
            // ABRASF-namespace actions used by the other branches.
            if (cdMunicipio == "3550407")
            {
                SOAPAction = "http://tempuri.org/INFSEGeracao/CancelarNfse";
                URLCidade = "";
                // Environment choice, traced: tpAmbiente equal to HomologacaoAssistida picks the
                // test service path; Producao falls to the else and picks the production path; any
                // other value returns -5 there.
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    URLCidade = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                }
                // ServicePointManager.SecurityProtocol is static, so this assignment affects every
                // later outgoing request in the process, not only this call. It must run before
                // SendRequest so the connection negotiates TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                var env = new CriaEnvelopeSoap();
                // versaoDados fills both version arguments. The empty last argument is the
                // municipality slot; only the 3518800/3525904 branch passes its code there.
                soap = env.CriarEnvelopeSoapCancelarNFSe(XML, versaoDados, versaoDados, "");
                var req = new Requisicao();
                cStatCertificado = 0;
                // The certificate is passed by ref, so the lookup may rewrite the caller's
                // certificado string. Its status goes to cStatCertificado, which this method does
                // not check. The lookup's msgResultado is then replaced by whatever SendRequest
                // reports.
                certificateToUse = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
                // SendRequest assigns both msgResultado and cStat, so the values it returns are
                // the ones the caller finally sees on this path.
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, soap, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if (cdMunicipio == "3533403")
            {
                // This branch has the same structure as the one above but uses the ABRASF
                // namespace action and HTTPS endpoints.
                SOAPAction = "http://nfse.abrasf.org.br/CancelarNfse";
                URLCidade = "";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    URLCidade = "https://tributacao.smarapd.com.br/novaodessa_homolog/services/nfseSOAP";   // Homologação
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "https://smarapd.novaodessa.sp.gov.br/tb/services/nfseSOAP";     // Produção
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                CriaEnvelopeSoap env = new CriaEnvelopeSoap();
                soap = env.CriarEnvelopeSoapCancelarNFSe(XML, versaoDados, versaoDados, "");
                Requisicao req = new Requisicao();
                cStatCertificado = 0;
                certificateToUse = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, soap, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if ((cdMunicipio == "3518800") || (cdMunicipio == "3525904"))
            {
                // Both codes share one homologation endpoint and one SOAPAction; they differ only
                // in their production endpoint, chosen below.
                SOAPAction = "http://nfse.abrasf.org.br/CancelarNfse";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    URLCidade = "https://v2-ws-homologacao.giss.com.br/service-ws/nf/nfse-ws?wsdl";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    // Production endpoint per code. For example, cdMunicipio "3525904" with
                    // Producao skips the first test and takes the second assignment.
                    if (cdMunicipio == "3518800")
                    {
                        URLCidade = "https://ws-guarulhos.giss.com.br/service-ws/nf/nfse-ws";        // Produção
                    }
                    else if (cdMunicipio == "3525904")
                    {
                        URLCidade = "https://ws-jundiai.giss.com.br/service-ws/nf/nfse-ws";          // Produção
                    }
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Guard for a branch that leaves URLCidade empty: it returns -7 with a message
                // naming both the code and the tpAmbiente value. It comes after the TLS
                // assignment, so the global setting has already changed even on this return.
                if (URLCidade == "")
                {
                    cStat = -7;
                    msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                    return "";
                }
                msgResultado = "";
                CriaEnvelopeSoap env = new CriaEnvelopeSoap();
                // Unlike the other cancel branches, this one passes cdMunicipio into the envelope
                // builder, so the envelope can vary between the two codes that share this branch.
                soap = env.CriarEnvelopeSoapCancelarNFSe(XML, versaoDados, versaoDados, cdMunicipio);
                Requisicao req = new Requisicao();
                // Same lookup as the other branches, but into a fresh local; certificateToUse
                // stays null on this path.
                X509Certificate2 certificate = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
                resposta = req.SendRequest(URLCidade, SOAPAction, certificate, soap, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else
            {
                // Unsupported code: no envelope, no certificate lookup and no request are made,
                // and the empty resposta is returned with cStat -8.
                msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                cStat = -8;
            }
            return resposta;
        }

        /// <summary>
        /// Sends an RPS lot asynchronously for 3550407, 3518800 and 3525904. It differs from the
        /// cancel method in two ways: cStat starts at 0 instead of -9999, and only WebException is
        /// caught. That exception is turned into cStat -6 with a message saying the web service did
        /// not respond. Other exception types still propagate.
        /// </summary>
        internal string NFSerecepcaoRps(string cdMunicipio, string XML, out string msgResultado, out int cStat, string certificado, string versaoDados, int tpAmbiente, string proxy, string usuario, string senha, string licencaDll)
        {
            cStat = 0;
            msgResultado = "";
            string resposta = "";
            string URLCidade = "";
            // The empty-certificate check runs before the try, so it returns -1 without touching
            // the network for any code.
            if (string.IsNullOrEmpty(certificado))
            {
                cStat = -1;
                msgResultado = "Obrigatório informar o certificado digital.";
                return "";
            }
            // The try covers endpoint selection, envelope building, certificate lookup and
            // SendRequest. Only a WebException from any of these is translated into -6.
            try
            {
                if (cdMunicipio == "3550407")
                {
                    string SOAPAction = "http://tempuri.org/INFSEGeracao/RecepcionarLoteRps";
                    if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                    {
                        URLCidade = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                    }
                    else
                    {
                        if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                        URLCidade = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                    }
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    msgResultado = "";
                    // The builder is created inline and used once. Passing "" as the last argument
                    // matches the 3550407 cancel branch.
                    var soap = new CriaEnvelopeSoap().CriarEnvelopeSoapRecepciona(XML, versaoDados, versaoDados, "");
                    var req = new Requisicao();
                    var cStatCertificado = 0;
                    var certificateToUse = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
                    resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, soap, out msgResultado, out cStat, proxy, usuario, senha);
                }
                else if ((cdMunicipio == "3518800") || (cdMunicipio == "3525904"))
                {
                    // The GISS-style codes reuse the ABRASF RecepcionarLoteRps action. Here the
                    // homologation endpoint is written without the query suffix used by the cancel
                    // and lot-query methods.
                    string SOAPAction = "http://nfse.abrasf.org.br/RecepcionarLoteRps";
                    if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                    {
                        URLCidade = "https://v2-ws-homologacao.giss.com.br/service-ws/nf/nfse-ws";
                    }
                    else
                    {
                        if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                        if (cdMunicipio == "3518800")
                        {
                            URLCidade = "https://ws-guarulhos.giss.com.br/service-ws/nf/nfse-ws";
                        }
                        else if (cdMunicipio == "3525904")
                        {
                            URLCidade = "https://ws-jundiai.giss.com.br/service-ws/nf/nfse-ws";
                        }
                    }
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    // Returns -7 if neither production assignment ran. With the outer condition
                    // limited to these two codes, one of them always runs for Producao.
                    if (URLCidade == "")
                    {
                        cStat = -7;
                        msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                        return "";
                    }
                    msgResultado = "";
                    CriaEnvelopeSoap env = new CriaEnvelopeSoap();
                    // As in cancellation, cdMunicipio goes into the envelope for this pair of
                    // codes.
                    var soap = env.CriarEnvelopeSoapRecepciona(XML, versaoDados, versaoDados, cdMunicipio);
                    var req = new Requisicao();
                    var cStatCertificado = 0;
                    X509Certificate2 certificate = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
                    resposta = req.SendRequest(URLCidade, SOAPAction, certificate, soap, out msgResultado, out cStat, proxy, usuario, senha);
                }
                else
                {
                    // This branch is inside the try but makes no call; it just sets -8 and lets
                    // resposta stay "".
                    msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                    cStat = -8;
                }
            }
            catch (System.Net.WebException exception)
            {
                // The exception text gets a fixed suffix. resposta keeps the value it had before
                // the failure, which is "" because the exception interrupts the assignment from
                // SendRequest.
                msgResultado = exception.Message + ". Webservice não respondeu.";
                cStat = -6;
            }
            return resposta;
        }

        /// <summary>
        /// Sends an RPS lot synchronously and also returns, through retSoapEnviadaWs, the exact
        /// envelope that was posted, so the caller can log or inspect it. It supports 3550407,
        /// 3533403, 3506003, 3530805 and 3522604. There is no empty-certificate check here.
        /// </summary>
        internal string NFSerecepcaoRpsSincrono(string cdMunicipio, string XML, out string msgResultado, out int cStat, out string retSoapEnviadaWs, string versao, int tpAmbiente, string proxy, string usuario, string senha, string certificado)
        {
            // retSoapEnviadaWs is set to "" first, so the caller gets an empty envelope on every
            // early return and on unsupported codes.
            retSoapEnviadaWs = "";
            msgResultado = "Erro não inesperado.";
            cStat = -9999;
            string resposta = "";
            string SOAPAction = "";
            string URLCidade = "";
            int cStatCertificado = 0;
            CriaEnvelopeSoap env = null;
            // The certificate is loaded before the municipality is examined. The lookup therefore
            // runs even for unsupported codes and for bad tpAmbiente values, and its msgResultado
            // is overwritten by whichever branch runs next.
            X509Certificate2 certificateToUse = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
            if (cdMunicipio == "3550407")
            {
                SOAPAction = "http://tempuri.org/INFSEGeracao/EnviarLoteRpsSincrono";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida) // Homolog
                {
                    URLCidade = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc"; // Produção
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                // For the first two codes, the last builder argument is the literal 0. The 3530805
                // and 3522604 branches pass tpAmbiente in that position instead.
                retSoapEnviadaWs = env.CriarEnvelopeSoapEnviarLoteRpsSincrono(XML, versao, versao, 0);
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if (cdMunicipio == "3533403")
            {
                // This code uses the ABRASF namespace action, while 3550407 above uses a tempuri
                // action for the same synchronous operation.
                SOAPAction = "http://nfse.abrasf.org.br/RecepcionarLoteRpsSincrono";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida) // Homolog
                {
                    URLCidade = "https://tributacao.smarapd.com.br/novaodessa_homolog/services/nfseSOAP";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "https://smarapd.novaodessa.sp.gov.br/tb/services/nfseSOAP";
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                retSoapEnviadaWs = env.CriarEnvelopeSoapEnviarLoteRpsSincrono(XML, versao, versao, 0);
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if (cdMunicipio == "3506003")
            {
                // A bare operation name is sent as SOAPAction, with a different builder method
                // (national-note model). This differs from the ABRASF-style branches.
                SOAPAction = "NotaFiscalNacionalGerar";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida) // Homolog
                {
                    URLCidade = "https://homologacao.siltecnologia.com.br/tbbauru/services/NotaFiscalNacional";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "https://tributario.bauru.sp.gov.br/services/NotaFiscalNacional"; // Produção
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Both assignments above are non-empty literals, so with a valid tpAmbiente this
                // guard passes. It still returns -7 if URLCidade is empty.
                if (URLCidade == "")
                {
                    cStat = -7;
                    msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                    return "";
                }
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                // Uses the fixed version "1.00" for both version arguments in place of versao, and
                // takes no municipality or environment argument.
                retSoapEnviadaWs = env.CriarEnvelopeSoapNotaFiscalNacionalSincrono(XML, "1.00", "1.00");
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if (cdMunicipio == "3530805")
            {
                // Bare action name again, this time the ABRASF operation name without a namespace
                // prefix.
                SOAPAction = "RecepcionarLoteRpsSincrono";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    URLCidade = "https://testemogimirimabrasf.meumunicipio.online/ws/nfs";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "https://abrasfmogimirim.meumunicipio.online/ws/nfs";
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                if (URLCidade == "")
                {
                    cStat = -7;
                    msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                    return "";
                }
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                // Fixed schema version "2.04" in place of versao, with tpAmbiente passed so the
                // builder receives the chosen environment.
                retSoapEnviadaWs = env.CriarEnvelopeSoapEnviarLoteRpsSincrono(XML, "2.04", "2.04", tpAmbiente);
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else if (cdMunicipio == "3522604")
            {
                // This code is routed to exactly the same action, endpoints and envelope call as
                // 3530805. The two branches differ only in the code they match.
                SOAPAction = "RecepcionarLoteRpsSincrono";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                {
                    URLCidade = "https://testemogimirimabrasf.meumunicipio.online/ws/nfs";
                }
                else
                {
                    if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }
                    URLCidade = "https://abrasfmogimirim.meumunicipio.online/ws/nfs";
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                if (URLCidade == "")
                {
                    cStat = -7;
                    msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                    return "";
                }
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                retSoapEnviadaWs = env.CriarEnvelopeSoapEnviarLoteRpsSincrono(
                    XML,
                    "2.04",
                    "2.04",
                    tpAmbiente
                );
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else
            {
                msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                cStat = -8;
            }
            // If cStat still holds the -9999 start value after the branch, the method returns ""
            // even when SendRequest produced a body. Unsupported codes set -8 and already carry an
            // empty resposta.
            if (cStat == -9999)
            {
                return "";
            }
            return resposta;
        }

        /// <summary>
        /// Queries notes by service rendered for 3550407 and 3506003, using a switch to pick the
        /// action and endpoint. Any exception from the switch through SendRequest is caught and
        /// reported as -6 with the exception message. Note the parameter order: certificado and
        /// tpAmbiente come before the XML, and cStat and msgResultado come after it.
        /// </summary>
        internal string ConsultarNfseServicoPrestado(string cdMunicipio, string certificado, int tpAmbiente, string XMLConsulta, string versaoDados, out int cStat, out string msgResultado, string proxy, string usuario, string senha, string licenca)
        {
            msgResultado = "Erro não inesperado.";
            cStat = -9999;
            string resposta = "";
            try
            {
                string SOAPAction = null;
                string URLCidade = null;
                // Each case either sets both SOAPAction and URLCidade and breaks, or returns
                // early. Execution below the switch is therefore reached only with both values
                // set.
                switch (cdMunicipio)
                {
                    case "3550407":
                        SOAPAction = "http://tempuri.org/INFSEConsultas/ConsultarNfseServicoPrestado";
                        // Here the environment check is an if / else-if / else chain rather than a
                        // nested test, but the outcome is the same: only the two known
                        // environments pass, and anything else returns -5.
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            URLCidade = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return resposta;
                        }
                        break;
                    case "3506003":
                        // For this code the action is namespaced under the Abrasf23 service path,
                        // matching the endpoint's service name.
                        SOAPAction = "http://nfse.abrasf.org.br/Abrasf23/consultarNfseServicoPrestado";
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "https://homologacao.siltecnologia.com.br/tbbauru/services/Abrasf23";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            URLCidade = "https://tributario.bauru.sp.gov.br/services/Abrasf23";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return resposta;
                        }
                        break;
                    // Unsupported codes return -8 from inside the switch, before TLS is set or any
                    // certificate is loaded.
                    default:
                        msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                        cStat = -8;
                        return resposta;
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                CriaEnvelopeSoap soap = new CriaEnvelopeSoap();
                // In this builder call cdMunicipio comes before the two version arguments, unlike
                // the receive and cancel builders, where it comes last.
                string UrlSoapEnvelope = soap.CriarEnvelopeSoapConsultarNfseServicoPrestado(XMLConsulta, cdMunicipio, versaoDados, versaoDados);
                // The certificate lookup writes straight into cStat and msgResultado. Both are
                // then overwritten by SendRequest, so on this path the caller only sees the
                // lookup's outcome if SendRequest throws.
                X509Certificate2 certificate = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                var req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificate, UrlSoapEnvelope, out msgResultado, out cStat, proxy, usuario, senha);
            }
            catch (Exception exception)
            {
                cStat = -6;
                msgResultado = exception.Message;
            }
            return resposta;
        }

        /// <summary>
        /// Queries an RPS lot's status for five codes. An outer membership test rejects everything
        /// else with -8; inner branches choose the action and endpoint per code. As in the
        /// service-rendered query, any exception becomes -6 with its message.
        /// </summary>
        internal string ConsultarRPS(string cdMunicipio, string certificado, int tpAmbiente, string XMLConsulta, string versaoDados, out int cStat, out string msgResultado, string proxy, string usuario, string senha, string licenca)
        {
            msgResultado = "Erro não inesperado.";
            cStat = -9999;
            string resposta = "";
            try
            {
                string SOAPAction = string.Empty;
                string URLCidade = string.Empty;

                // This list must stay in sync with the inner branches. A code added here without
                // an inner branch would reach the request with SOAPAction and URLCidade still
                // string.Empty.
                if (cdMunicipio == "3550407" || cdMunicipio == "3533403" || cdMunicipio == "3530805" || cdMunicipio == "3525904" || cdMunicipio == "3518800")
                {
                    if (cdMunicipio == "3550407")
                    {
                        SOAPAction = "http://tempuri.org/INFSEConsultas/ConsultarLoteRps";
                        URLCidade = "";
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            URLCidade = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            // This early return yields resposta, which is still "" at this point,
                            // so it is equivalent to the literal "" used by the sibling branches.
                            return resposta;
                        }
                    }
                    else if (cdMunicipio == "3533403")
                    {
                        SOAPAction = "http://nfse.abrasf.org.br/ConsultarLoteRps";
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "https://tributacao.smarapd.com.br/novaodessa_homolog/services/nfseSOAP";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            URLCidade = "https://smarapd.novaodessa.sp.gov.br/tb/services/nfseSOAP";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                    }
                    else if (cdMunicipio == "3530805")
                    {
                        // Bare operation name as SOAPAction, consistent with how this code's
                        // synchronous lot reception is sent.
                        SOAPAction = "ConsultarLoteRps";
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "https://testemogimirimabrasf.meumunicipio.online/ws/nfs";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            URLCidade = "https://abrasfmogimirim.meumunicipio.online/ws/nfs";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                    }
                    else if ((cdMunicipio == "3525904") || (cdMunicipio == "3518800"))
                    {
                        // The two codes share the ABRASF action and the homologation endpoint.
                        // Only production differs per code.
                        SOAPAction = "http://nfse.abrasf.org.br/ConsultarLoteRps";
                        if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida)
                        {
                            URLCidade = "https://v2-ws-homologacao.giss.com.br/service-ws/nf/nfse-ws?wsdl";
                        }
                        else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao)
                        {
                            // Traced: "3518800" with Producao fails the first test and takes the
                            // second. The final else cannot be reached for this pair, since the
                            // enclosing condition allows only these two codes.
                            if (cdMunicipio == "3525904")
                            {
                                URLCidade = "https://ws-jundiai.giss.com.br/service-ws/nf/nfse-ws";
                            }
                            else if (cdMunicipio == "3518800")
                            {
                                URLCidade = "https://ws-guarulhos.giss.com.br/service-ws/nf/nfse-ws";
                            }
                            else
                            {
                                cStat = -5;
                                msgResultado = "parâmetro iTpAmbiente inválido.";
                                return "";
                            }
                        }
                    }

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    msgResultado = "";
                    CriaEnvelopeSoap soap = new CriaEnvelopeSoap();
                    // This consult builder takes tpAmbiente as a last argument, so the envelope
                    // can depend on the chosen environment as well as on the code and version.
                    string UrlSoapEnvelope = soap.CriarEnvelopeSoapConsulta(XMLConsulta, cdMunicipio, versaoDados, versaoDados, tpAmbiente);
                    // As in the service-rendered query, the lookup's cStat and message are
                    // replaced by SendRequest's unless SendRequest throws.
                    X509Certificate2 certificate = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                    var req = new Requisicao();
                    resposta = req.SendRequest(URLCidade, SOAPAction, certificate, UrlSoapEnvelope, out msgResultado, out cStat, proxy, usuario, senha);
                }
                else
                {
                    msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                    cStat = -8;
                }
            }
            catch (Exception exception)
            {
                cStat = -6;
                msgResultado = exception.Message;
            }
            return resposta;
        }

        /// <summary>
        /// Queries an NFS-e by its RPS for code 3533403 only. Like the synchronous lot method, it
        /// returns the posted envelope through retSoapEnviadaWs, loads the certificate before
        /// checking the code, and has no empty-certificate check and no try block.
        /// </summary>
        internal string ConsultarNfseRpsEnvio(string cdMunicipio, string XML, out string msgResultado, out int cStat, out string retSoapEnviadaWs, string versao, int tpAmbiente, string proxy, string usuario, string senha, string certificado)
        {
            retSoapEnviadaWs = "";
            msgResultado = "Erro não inesperado.";
            cStat = -9999;
            string resposta = "";
            string SOAPAction = "";
            string URLCidade = "";
            int cStatCertificado = 0;
            CriaEnvelopeSoap env = null;
            // Runs for every call, including unsupported codes, and assigns msgResultado before
            // the branch decides anything.
            X509Certificate2 certificateToUse = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatCertificado, ref certificado);
            if (cdMunicipio == "3533403")
            {
                SOAPAction = "http://nfse.abrasf.org.br/ConsultarNfsePorRps";
                if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida) // Homolog
                {
                    URLCidade = "https://tributacao.smarapd.com.br/novaodessa_homolog/services/nfseSOAP";
                }
                else if (tpAmbiente == (int)EmissorNFSe.tpAmb.Producao) // Produção
                {
                    URLCidade = "https://smarapd.novaodessa.sp.gov.br/tb/services/nfseSOAP";
                }
                else
                {
                    cStat = -5;
                    msgResultado = "parâmetro iTpAmbiente inválido.";
                    return "";
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                msgResultado = "";
                env = new CriaEnvelopeSoap();
                // This builder takes only the XML and the version, which fills both version slots;
                // the municipality and environment are not passed.
                retSoapEnviadaWs = env.CriarEnvelopeSoapConsultarNfseRpsEnvio(XML, versao, versao);
                Requisicao req = new Requisicao();
                resposta = req.SendRequest(URLCidade, SOAPAction, certificateToUse, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
            }
            else
            {
                msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                cStat = -8;
            }
            // Same rule as in the synchronous reception: a cStat still at -9999 after the branch
            // forces an empty return.
            if (cStat == -9999)
            {
                return "";
            }
            return resposta;
        }

        /// <summary>
        /// Cancels a note through the national-model service for code 3506003 only. It returns the
        /// posted envelope through retSoapEnviadaWs and catches every exception as -6. Unlike the
        /// ABRASF cancel method, it does not check for an empty certificate.
        /// </summary>
        internal string CancelamentoNFB(string cdMunicipio, string XML, out string msgResultado, out int cStat, out string retSoapEnviadaWs, string versao, int tpAmbiente, string proxy, string usuario, string senha, string certificado)
        {
            msgResultado = "Erro não inesperado.";
            cStat = -9999;
            string resposta = "";
            retSoapEnviadaWs = "";
            CriaEnvelopeSoap env = null;
            try
            {
                string SOAPAction = null;
                string URLCidade = null;
                if (cdMunicipio == "3506003")
                {
                    // The same bare-name style and endpoints as the synchronous national-model
                    // submission, but with the cancel operation.
                    SOAPAction = "NotaFiscalNacionalCancelar";
                    if (tpAmbiente == (int)EmissorNFSe.tpAmb.HomologacaoAssistida) // Homolog
                    {
                        URLCidade = "https://homologacao.siltecnologia.com.br/tbbauru/services/NotaFiscalNacional";
                    }
                    else
                    {
                        if (tpAmbiente != (int)EmissorNFSe.tpAmb.Producao)
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                        URLCidade = "https://tributario.bauru.sp.gov.br/services/NotaFiscalNacional"; // Produção
                    }
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    // With both assignments above being non-empty, this -7 return is reached only
                    // if URLCidade is empty after the environment choice.
                    if (URLCidade == "")
                    {
                        cStat = -7;
                        msgResultado = "Munícípio (" + cdMunicipio + ") não possui ambiente informado (" + tpAmbiente + ").";
                        return "";
                    }
                    msgResultado = "";
                    env = new CriaEnvelopeSoap();
                    // All three version arguments are fixed at "1.00", and the versao parameter is
                    // not passed.
                    retSoapEnviadaWs = env.CriarEnvelopeSoapNotaFiscalNacional(XML, "1.00", "1.00", "1.00");
                    // The certificate is loaded only after the envelope is built. Its cStat is
                    // overwritten by SendRequest on the next line.
                    X509Certificate2 certificate = Ferramentas.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, ref certificado);
                    Requisicao req = new Requisicao();
                    resposta = req.SendRequest(URLCidade, SOAPAction, certificate, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
                }
                else
                {
                    msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                    cStat = -8;
                }
            }
            catch (Exception exception)
            {
                // An exception from the builder, lookup or request leaves retSoapEnviadaWs with
                // whatever it held at that point. If the builder had already returned, that is the
                // envelope it built.
                cStat = -6;
                msgResultado = exception.Message;
            }
            return resposta;
        }
    }
}
