using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NFSeGarlerex.Ferramentas
{
    class DecompactaGZip64Bits
    {
        /// <summary>
        /// Inverso de CompactarGZip64Bits: base64 de um GZip para o texto UTF-8.
        /// </summary>
        internal string DecompactarGZip64Bits(string textoGZipB64)
        {
            using (MemoryStream entrada = new MemoryStream(Convert.FromBase64String(textoGZipB64)))
            using (GZipStream gzip = new GZipStream(entrada, CompressionMode.Decompress))
            using (StreamReader leitor = new StreamReader(gzip, Encoding.UTF8))
            {
                return leitor.ReadToEnd();
            }
        }
    }
}
