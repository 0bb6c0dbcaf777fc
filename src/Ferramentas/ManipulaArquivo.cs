/*
 * Wraps file writes and reads so that I/O failures come back as a boolean plus a message instead
 * of exceptions. Writing replaces the whole file with the given text. Reading returns the whole
 * file, and each failure message is appended to the caller's running message string after a pipe.
 */
using System;
using System.IO;

namespace NFSeGarlerex.Ferramentas
{
    class ManipulaArquivo
    {
        /// <summary>
        /// Returns true only after the text has been written, and msgRetorno is assigned on every
        /// return path. A null path passes the folder check and then fails in CreateText as
        /// ArgumentNullException. IOExceptions other than the two subtypes caught below, such as a
        /// file held open elsewhere, are not caught and reach the caller.
        /// </summary>
        internal static bool gravarArquivo(out string msgRetorno, string texto, string path)
        {
            bool retorno;
            // A path that names an existing folder is rejected before any write is tried.
            if (Directory.Exists(path) == false)
            {
                try
                {
                    // CreateText creates the file, or truncates an existing one, and writes UTF-8
                    // text, so any earlier content is lost.
                    using (StreamWriter sw = System.IO.File.CreateText(path))
                    {
                        sw.Write(texto);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    msgRetorno = ex.Message;
                    return false;
                }
                catch (ArgumentNullException ex)
                {
                    msgRetorno = ex.Message;
                    return false;
                }
                catch (ArgumentException)
                {
                    // This catch handles empty or malformed paths. ArgumentNullException is
                    // handled above because it derives from ArgumentException and must be caught
                    // first.
                    msgRetorno = "O caminho do arquivo " + path + " é inválida.";
                    return false;
                }
                catch (PathTooLongException ex)
                {
                    msgRetorno = ex.Message;
                    return false;
                }
                catch (DirectoryNotFoundException ex)
                {
                    msgRetorno = ex.Message;
                    return false;
                }
                catch (NotSupportedException ex)
                {
                    msgRetorno = ex.Message;
                    return false;
                }
                retorno = true;
                msgRetorno = "Arquivo salvo com sucesso em " + path + ".";
            }
            else
            {
                msgRetorno = "Caminho informado não é válido (" + path + ").";
                return false;
            }
            return retorno;
        }


        /// <summary>
        /// msgRetorno is read as well as written: an existing message is kept and the new one is
        /// appended after a pipe, so "A" becomes "A|" plus the exception message. On any caught
        /// failure conteudoArquivo stays empty and the result is false.
        /// </summary>
        internal static bool LerArquivo(ref string msgRetorno, string pathNomeArquivo, out string conteudoArquivo)
        {
            var ret = true;
            conteudoArquivo = "";
            try
            {
                conteudoArquivo = File.ReadAllText(pathNomeArquivo);
            }
            catch (DirectoryNotFoundException ex)
            {
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            catch (FileNotFoundException ex)
            {
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            catch (ArgumentException ex)
            {
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            catch (PathTooLongException ex)
            {
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            catch (UnauthorizedAccessException ex)
            {
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            catch (IOException ex)
            {
                // IOException is the base of the folder, file and path-length exceptions above, so
                // it must stay last to catch only the remaining I/O errors.
                if (!string.IsNullOrEmpty(msgRetorno))
                {
                    msgRetorno = msgRetorno + "|";
                }
                msgRetorno = msgRetorno + ex.Message;
                ret = false;
            }
            return ret;
        }
    }
}
