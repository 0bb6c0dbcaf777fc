/*
 * A second client for the same São Paulo SOAP address, kept in its own namespace so both LoteNFe
 * classes can coexist. Each method sends the schema version and message XML as a wrapped literal
 * request and returns the RetornoXML string.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace NFSeGarlerex.br.gov.sp.prefeitura.nfeRTC
{
    /// <summary>
    /// Proxy do webservice LoteNFe da Prefeitura de São Paulo (somente os métodos usados).
    /// </summary>
    [WebServiceBinding(Name = "LoteNFeSoap", Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    public class LoteNFe : SoapHttpClientProtocol
    {
        public LoteNFe()
        {
            this.Url = "https://nfe.prefeitura.sp.gov.br/ws/lotenfe.asmx";
        }

        [SoapDocumentMethod("http://www.prefeitura.sp.gov.br/nfe/ws/envioLoteRPS", RequestNamespace = "http://www.prefeitura.sp.gov.br/nfe", ResponseNamespace = "http://www.prefeitura.sp.gov.br/nfe", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string EnvioLoteRPS(int VersaoSchema, string MensagemXML)
        {
            // Invoke locates the method through this name, so it must match EnvioLoteRPS exactly;
            // a mismatch fails at call time, not at compile time.
            object[] results = this.Invoke("EnvioLoteRPS", new object[] { VersaoSchema, MensagemXML });
            return (string)results[0];
        }

        /// <summary>
        /// Differs from EnvioLoteRPS only in the SOAPAction, which ends in testeenvio, and in the
        /// name given to Invoke. The request and reply shapes are the same.
        /// </summary>
        [SoapDocumentMethod("http://www.prefeitura.sp.gov.br/nfe/ws/testeenvio", RequestNamespace = "http://www.prefeitura.sp.gov.br/nfe", ResponseNamespace = "http://www.prefeitura.sp.gov.br/nfe", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string TesteEnvioLoteRPS(int VersaoSchema, string MensagemXML)
        {
            object[] results = this.Invoke("TesteEnvioLoteRPS", new object[] { VersaoSchema, MensagemXML });
            return (string)results[0];
        }
    }
}
