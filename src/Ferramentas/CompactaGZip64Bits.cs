using System;

namespace NFSeGarlerex.Ferramentas
{
    class CompactaGZip64Bits
    {
        internal string CompactarGZip64Bits(string texto)
        {
            throw new NotImplementedException();
        }
    }
}
