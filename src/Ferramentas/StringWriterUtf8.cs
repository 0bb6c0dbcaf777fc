/*
 * A StringWriter that reports UTF-8 as its encoding, so XML writers declare UTF-8.
 */
using System.IO;
using System.Text;

namespace NFSeGarlerex.Ferramentas
{
    class StringWriterUtf8 : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
