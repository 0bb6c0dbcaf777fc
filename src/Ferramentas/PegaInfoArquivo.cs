/*
 * Reports the file version and the creation and last-write times of a given file. When no file is
 * named, it defaults to the library's own DLL in the executable's folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NFSeGarlerex.Ferramentas
{
    class PegaInfoArquivo
    {
        internal bool PegarInfoArquivo(ref string nomeArq, out string versaoArq, out string dataArquivo, out string dtUltAlteracao, out string msgResultado)
        {
            versaoArq = "";
            dataArquivo = "";
            dtUltAlteracao = "";
            msgResultado = "";

            try
            {
                if (string.IsNullOrEmpty(nomeArq))
                {
                    var cmds = Environment.GetCommandLineArgs();
                    // The folder is cut from the first command-line argument at its last
                    // backslash, and the built path is returned to the caller through the ref
                    // parameter.
                    nomeArq = cmds[0].Substring(0, cmds[0].LastIndexOf("\\") + 1) + "NFSeGarlerex.dll";
                }

                // A missing file makes GetVersionInfo throw, which leads to false. The dates are
                // formatted in the current culture.
                FileVersionInfo versao = FileVersionInfo.GetVersionInfo(nomeArq);
                FileInfo arquivoInfo = new FileInfo(nomeArq);

                versaoArq = versao.FileVersion;
                dataArquivo = arquivoInfo.CreationTime.ToString();
                dtUltAlteracao = arquivoInfo.LastWriteTime.ToString();
            }
            catch (Exception ex)
            {
                msgResultado = "Arquivo não localizado. (" + ex.Message + ")";
                return false;
            }
            msgResultado = "Consulta realizada com sucesso.";
            return true;
        }
    }
}
