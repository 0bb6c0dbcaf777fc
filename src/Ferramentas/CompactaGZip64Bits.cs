using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NFSeGarlerex.Ferramentas
{
    class CompactaGZip64Bits
    {
        /// <summary>
        /// Compacta em GZip os bytes UTF-8 do texto e devolve o resultado em base64.
        /// </summary>
        internal string CompactarGZip64Bits(string texto)
        {
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            using (MemoryStream saida = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(saida, CompressionMode.Compress))
                {
                    gzip.Write(dados, 0, dados.Length);
                }
                return Convert.ToBase64String(saida.ToArray());
            }
        }
    }
}
