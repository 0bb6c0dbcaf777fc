namespace NFSeGarlerex.Ferramentas
{
    class AssinaXML
    {
        /// <summary>
        /// Assina o elemento de Id uri (Reference "#uri"), ou o documento inteiro com uri vazio.
        /// Com tag (o elemento que tem o Id), a Signature vai logo após ele; sem tag, no fim da raiz.
        /// </summary>
        internal string AssinarURINoEspecifico(string xml, string uri, string certificado, string tag, out int cStat, out string msgResultado)
        {
            return Assinatura.AssinarXML(xml, certificado, string.IsNullOrEmpty(uri) ? "" : tag, "Id", uri, out cStat, out msgResultado);
        }

        /// <summary>
        /// Assina o elemento de nome elemento pelo seu atributo Id e põe a Signature logo após ele.
        /// </summary>
        internal string AssinarXMLAddAposElemento(string xml, string elemento, string certificado, out int cStat, out string msgResultado)
        {
            return Assinatura.AssinarXML(xml, certificado, elemento, "Id", "", out cStat, out msgResultado);
        }
    }
}
