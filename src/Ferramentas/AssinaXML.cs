using System;

namespace NFSeGarlerex.Ferramentas
{
    class AssinaXML
    {
        internal string AssinarURINoEspecifico(string xml, string uri, string certificado, string tag, out int cStat, out string msgResultado)
        {
            throw new NotImplementedException();
        }

        internal string AssinarXMLAddAposElemento(string xml, string elemento, string certificado, out int cStat, out string msgResultado)
        {
            throw new NotImplementedException();
        }
    }
}
