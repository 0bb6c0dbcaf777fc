/*
 * Turns one RPS XML into a signed PedidoEnvioLoteRPS lot and saves it to a file. The Assinatura
 * content of the RPS is signed with the store certificate and put back. A Cabecalho is then built
 * from the prestador's document and the RPS's DataEmissao, and the whole envelope is signed by
 * Util.Assinar. The result replaces XML through ref, and the file is written only when signing
 * reports 5300.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using NFSeGarlerex.Ferramentas;

namespace NFSeGarlerex.Servicos
{
    /// <summary>
    /// Classe que irá gerar o lote conforme acordado para prefeitura de São paulo
    /// </summary>
    public class GeraLoteRPSSPSP
    {
        /// <summary>
        /// Método para gerar lote de RPS conforme o acordado para prefeitura de São Paulo
        /// </summary>
        /// <param name="XML">XMl com os dados do lote</param>
        /// <param name="cdMunicipio">Código do município</param>
        /// <param name="msgRetLiteral">Msg referente ao codigo de retorno</param>
        /// <param name="cStat">Codigo de retorno</param>
        /// <param name="salvouArq">Retornar se o arquivo foi salvo </param>
        public bool GerarLoteRPSSPSP(ref string XML, int cdMunicipio, string CNPJCPFPrestador, string nomeCertificado,
                                                     string sPathArquivoSaida, out string msgRetLiteral, out int cStat, out bool salvouArq)
        {
            msgRetLiteral = String.Empty;
            cStat = 0;
            salvouArq = false;

            // Only municipality 3550308 is accepted. Any other returns false with cStat -1.
            if (cdMunicipio != 3550308)
            {
                msgRetLiteral = "Erro, município " + cdMunicipio.ToString() + "não é suportado por esta função.";
                cStat = -1;
                return false;
            }

            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);

            // nomeCertificado is passed by ref, so a name filled in by the lookup is also the one
            // Util.Assinar uses later.
            X509Certificate2 cert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgRetLiteral, out cStat, ref nomeCertificado);
            if (cert == null) return false;

            // The RPS element gets an empty default namespace so it stays out of the envelope's
            // namespace once wrapped. Cabecalho below does the same.
            XML = XML.Replace("<RPS>", "<RPS xmlns=\"\">");
            string pegaConteudoAssinatura = ManipulaXML.BuscaConteudoTag(XML, "Assinatura", "RPS");
            string assinatura = Assinatura.cSha1SP(pegaConteudoAssinatura, cert);
            string xmlComAssinatura = XML.Replace("<Assinatura>" + pegaConteudoAssinatura + "</Assinatura>", "<Assinatura>" + assinatura + "</Assinatura>");

            StringBuilder cabecalho = new StringBuilder("<PedidoEnvioLoteRPS xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">");
            cabecalho.Append("<Cabecalho Versao=\"2\" xmlns=\"\">");
            // A 14-character document is written as CNPJ. Any other length, such as 11, is written
            // as CPF.
            if (CNPJCPFPrestador.Length == 14)
            {
                cabecalho.Append("<CPFCNPJRemetente><CNPJ>" + CNPJCPFPrestador + "</CNPJ></CPFCNPJRemetente>");
            }
            else
            {
                cabecalho.Append("<CPFCNPJRemetente><CPF>" + CNPJCPFPrestador + "</CPF></CPFCNPJRemetente>");
            }
            cabecalho.Append("<transacao>true</transacao>");
            // dtInicio and dtFim both take the first 10 characters of DataEmissao. A shorter value
            // throws ArgumentOutOfRangeException.
            cabecalho.Append("<dtInicio>" + ManipulaXML.BuscaConteudoTag(XML, "DataEmissao", "RPS").Substring(0, 10) + "</dtInicio>");
            cabecalho.Append("<dtFim>" + ManipulaXML.BuscaConteudoTag(XML, "DataEmissao", "RPS").Substring(0, 10) + "</dtFim>");
            // The count is fixed at one, matching the single RPS placed in the lot.
            cabecalho.Append("<QtdRPS>1</QtdRPS>");
            cabecalho.Append("</Cabecalho>");

            StringBuilder xmlLote = new StringBuilder(cabecalho.ToString() + xmlComAssinatura);
            xmlLote.Append("</PedidoEnvioLoteRPS>");

            NFSe_Util.Util util = new NFSe_Util.Util();

            XML = util.Assinar(xmlLote.ToString(), "", "", nomeCertificado, out cStat, out msgRetLiteral);

            // On 5300 the file is written and cStat is reset to 0. salvouArq then carries the
            // write outcome, because msgRetLiteral is overwritten with the success text.
            if (cStat == 5300)
            {
                salvouArq =
                ManipulaArquivo.gravarArquivo(out msgRetLiteral, XML, sPathArquivoSaida);
                msgRetLiteral = "Lote gerado com sucesso";
                cStat = 0;
            }
            else
            {
                msgRetLiteral = "Erro ao gerar lote do RPS.";
            }


            // true is returned once a certificate was found, even if signing failed, so callers
            // must check cStat and salvouArq.
            return true;
        }
    }
}
