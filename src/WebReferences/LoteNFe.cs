/*
 * Calls the São Paulo SOAP service through the framework's SoapHttpClientProtocol, which builds a
 * document/literal wrapped request from the arguments and reads the reply element back. The
 * constructor sets the address, and Url stays settable before a call.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace NFSeGarlerex.br.gov.sp.prefeitura.nfe
{
    /// <summary>
    /// Proxy do webservice LoteNFe da Prefeitura de São Paulo (somente o método usado).
    /// </summary>
    [WebServiceBinding(Name = "LoteNFeSoap", Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    public class LoteNFe : SoapHttpClientProtocol
    {
        public LoteNFe()
        {
            this.Url = "https://nfe.prefeitura.sp.gov.br/ws/lotenfe.asmx";
        }

        [SoapDocumentMethod("http://www.prefeitura.sp.gov.br/nfe/ws/consultaNFeRecebidas", RequestNamespace = "http://www.prefeitura.sp.gov.br/nfe", ResponseNamespace = "http://www.prefeitura.sp.gov.br/nfe", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string ConsultaNFeRecebidas(int VersaoSchema, string MensagemXML)
        {
            // Invoke finds this method by the name given, so that string must equal the C# method
            // name. RetornoXML is the single result, returned as a string.
            object[] results = this.Invoke("ConsultaNFeRecebidas", new object[] { VersaoSchema, MensagemXML });
            return (string)results[0];
        }
    }
}
