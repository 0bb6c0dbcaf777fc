using System;

namespace NFSeGarlerex.Ferramentas
{
    class DecompactaGZip64Bits
    {
        internal string DecompactarGZip64Bits(string textoGZipB64)
        {
            throw new NotImplementedException();
        }
    }
}
