/*
 * Checks a product licence key for a CNPJ or CPF, using a per-user registry cache before asking
 * the licence web service. ValidarLicenca normalises the inputs and hands off to
 * ConsultarValidadeLicenca. That method reads the cached expiry with LerRegistroWindows. When the
 * cached expiry is missing or past, it queries the service and stores the new expiry with
 * AddLicencaNoRegWindows. Cache names and values are Base64 text with a marker appended, so the
 * read and write sides must build them the same way.
 */
using Microsoft.Win32;
using System;
using System.Text;
using NFSeGarlerex.br.com.garlerex.Licenca;

namespace NFSeGarlerex.Ferramentas
{
    class ValidaLicenca
    {
        //CTE é 1, NFe é 3, NFSe é 4.
        internal enum Produto
        {
            /// <summary>
            /// Member names become registry key names and the numeric values are sent to the
            /// service, so renaming or renumbering a member changes both.
            /// </summary>
            NFeLibrary = 3,
            NFSeLibrary = 4,
            CTeLibrary = 1
        }

        /// <summary>
        /// This marker is appended to every cached name and value before Base64 encoding and
        /// stripped after decoding. Changing it means earlier cached entries no longer match.
        /// </summary>
        private const string hashRegistroWindows = "<HASH_REGISTRO>";

        /// <summary>
        /// Environment 2 returns true at once without any check. With consultaWS false, the method
        /// returns true after only normalising the inputs. Spaces are removed from the key, and a
        /// valid CNPJ/CPF is stripped to its characters so formatted input matches what is cached.
        /// </summary>
        internal static bool ValidarLicenca(string licenca, int tipoAmbiente, Produto libraryOrigem, out string msgRetLiteral, out int cStat, bool consultaWS = true, string cnpjCpf = "")
        {
            msgRetLiteral = "";
            cStat = 0;

            if (tipoAmbiente == 2) { return true; }
            licenca = licenca.Replace(" ", "");
            if (!string.IsNullOrEmpty(cnpjCpf))
            {
                cnpjCpf = TrataDados.TratarCNPJCPF(cnpjCpf);
            }
            if (consultaWS)
            {
                if (!ConsultarValidadeLicenca(cnpjCpf, libraryOrigem, licenca, out msgRetLiteral, out cStat))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ConsultarValidadeLicenca(string cnpjCpf, Produto libraryOrigem, string codLicenca, out string msgRetLiteral, out int cStat)
        {
            if (string.IsNullOrEmpty(codLicenca))
            {
                msgRetLiteral = "a chave da licença não foi informada.";
                cStat = -99;
                return false;
            }
            // After TratarCNPJCPF, only 14 or 11 characters are accepted. A formatted value that
            // failed validation keeps its punctuation and is rejected here.
            if (string.IsNullOrEmpty(cnpjCpf) || cnpjCpf.Length != 14 && cnpjCpf.Length != 11 )
            {
                msgRetLiteral = "o CNPJ/CPF do licenciado não é válido ou não foi informado.";
                cStat = -99;
                return false;
            }

            // A cached expiry of today or later skips the service call entirely.
            DateTime validadeDaChave = LerRegistroWindows(libraryOrigem, codLicenca, cnpjCpf);

            if (validadeDaChave == DateTime.MinValue || validadeDaChave < DateTime.Now.Date)
            {
                var chave = "";
                ControleLicencasWS wsControleLicencas = new ControleLicencasWS();
                try
                {
                    chave = wsControleLicencas.GetValidadeLicencaLibraries(codLicenca, cnpjCpf, (int)libraryOrigem);
                }
                catch (Exception)
                {
                    msgRetLiteral = "Erro ao consultar a licença." +
                        "\nNão foi possível acessar o servidor. Possíveis causas são:" +
                        "\n-Problema na conexão com a internet." +
                        "\n-Serviço indisponível no momento." +
                        "\n-Configuração do proxy." +
                        "\n-Antivírus.";
                    cStat = -99;
                    return false;
                }

                if (string.IsNullOrEmpty(chave))
                {
                    if (cnpjCpf.Length == 14)
                    {
                        // The mask pads with leading zeros, so 01234567000189 is shown as
                        // 01.234.567/0001-89.
                        cnpjCpf = Convert.ToUInt64(cnpjCpf).ToString(@"00\.000\.000\/0000\-00");
                    }
                    else if (cnpjCpf.Length == 11)
                    {
                        cnpjCpf = Convert.ToUInt64(cnpjCpf).ToString(@"000\.000\.000\-00");
                    }
                    msgRetLiteral = "falha na validação da chave." +
                        "\nDetalhe: A chave informada (" + codLicenca + ") está expirada ou não é válida para o CNPJ/CPF informado (" + cnpjCpf + "). Contate o suporte@suporte.example informando esta mensagem de erro completa.";
                    cStat = -99;
                    return false;
                }
                else
                {
                    // The service's answer is parsed in the current culture.
                    validadeDaChave = DateTime.Parse(chave);
                }

                if (validadeDaChave == DateTime.MinValue || validadeDaChave < DateTime.Now.Date)
                {
                    if (cnpjCpf.Length == 14)
                    {
                        cnpjCpf = Convert.ToUInt64(cnpjCpf).ToString(@"00\.000\.000\/0000\-00");
                    }
                    else if (cnpjCpf.Length == 11)
                    {
                        cnpjCpf = Convert.ToUInt64(cnpjCpf).ToString(@"000\.000\.000\-00");
                    }
                    msgRetLiteral = "falha na validação da chave." +
                        "\nDetalhe: A chave informada (" + codLicenca + ") está expirada ou não é válida para o CNPJ/CPF informado (" + cnpjCpf + "). Contate o suporte@suporte.example informando esta mensagem de erro completa.";
                    cStat = -99;
                    return false;
                }

                // An expiry equal to today passes but is not cached, so on that day every call
                // goes back to the service.
                if (validadeDaChave > DateTime.Now.Date)
                {
                    // The cached expiry is capped at three months from now, so the service is
                    // consulted again at least that often, even for longer licences.
                    if (DateTime.Now.AddMonths(3) < validadeDaChave)
                    {
                        validadeDaChave = DateTime.Now.AddMonths(3);
                    }
                    AddLicencaNoRegWindows(cnpjCpf, libraryOrigem, validadeDaChave, codLicenca);
                }
            }
            msgRetLiteral = libraryOrigem.ToString() + ": Licença válida.";
            cStat = 0;
            return true;
        }

        /// <summary>
        /// Searches every subkey under Software\NFSeGarlerex\&lt;product name&gt; for a value whose
        /// decoded name carries the marker and equals cnpjCpf|codLicenca. It returns that value's
        /// decoded data as a date. Returns DateTime.MinValue when a key is missing or nothing
        /// matches.
        /// </summary>
        private static DateTime LerRegistroWindows(Produto libraryOrigem, string codLicenca, string cnpjCpf)
        {
            RegistryKey dentroDoCNPJ = Registry.CurrentUser;
            string teste = "";
            string[] dados = null;

            RegistryKey pRegistryKey = null;

            try
            {
                pRegistryKey = dentroDoCNPJ.OpenSubKey("Software");
                if (pRegistryKey != null)
                {
                    pRegistryKey = pRegistryKey.OpenSubKey("NFSeGarlerex");
                }
                if (pRegistryKey != null)
                {
                    pRegistryKey = pRegistryKey.OpenSubKey(libraryOrigem.ToString());
                }
            }
            catch (Exception)
            {

            }

            if (pRegistryKey != null)
            {
                #region LockSeguranca
                bool possuiHash;
                string valor;

                #region Lsita todas as licenças registradas no windows
                foreach (var subKey in pRegistryKey.GetSubKeyNames())
                {
                    RegistryKey licencaCNPJsKey = pRegistryKey.OpenSubKey(subKey);
                    try
                    {
                        foreach (var licencaCNPJ in licencaCNPJsKey.GetValueNames())
                        {
                            try
                            {
                                // Names that are not Base64, lack the expected parts or hold an
                                // unparseable date throw here and are skipped by the empty catch
                                // below, so the search moves on to the next value.
                                valor = Encoding.Default.GetString(Convert.FromBase64String(licencaCNPJ));

                                possuiHash = valor.Contains(hashRegistroWindows);

                                //Remove o hashRegistroWindows 
                                if (possuiHash)
                                {
                                    valor = valor.Replace(hashRegistroWindows, "");

                                    //Obtem o CNPJ e a chave
                                    dados = valor.Split('|');
                                }

                                if (dados[0] == cnpjCpf && dados[1] == codLicenca)
                                {
                                    //Caso possua o hash, tenta recuperar as informações e verificar se são válidas
                                    teste = Encoding.Default.GetString(Convert.FromBase64String(licencaCNPJsKey.GetValue(licencaCNPJ).ToString()));

                                    //Somente faz a validação da hash se tiver sido encontrado ela no nome da chave
                                    if (possuiHash)
                                    {
                                        possuiHash = teste.Contains(hashRegistroWindows);
                                    }

                                    if (possuiHash)
                                    {
                                        teste = teste.Replace(hashRegistroWindows, "");
                                    }

                                    // The date was written with DateTime.ToString and is read with
                                    // DateTime.Parse, both in the current culture. After a culture
                                    // change the entry may fail to parse, and the service is asked
                                    // again.
                                    return DateTime.Parse(teste);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    finally
                    {
                        // Each opened subkey is disposed even when a match returns early from
                        // inside the loop.
                        if (licencaCNPJsKey != null)
                            ((IDisposable)licencaCNPJsKey).Dispose();
                    }
                }
                #endregion
                pRegistryKey.Close();
                return DateTime.MinValue;
                #endregion
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Writes one value under Software\NFSeGarlerex\&lt;product name&gt;\Licenca. The same
        /// cnpjCpf and key always encode to the same name, so a newer expiry overwrites the older
        /// one. Any registry failure is ignored, leaving the licence valid for this call but not
        /// cached.
        /// </summary>
        private static void AddLicencaNoRegWindows(string cnpjCpf, Produto libraryOrigem, DateTime validade, string codLicenca)
        {
            #region LockSeguranca
            var chaveRegistroWindows = Convert.ToBase64String(Encoding.Default.GetBytes(cnpjCpf + "|" + codLicenca + hashRegistroWindows));
            var validadeRegistroWindows = Convert.ToBase64String(Encoding.Default.GetBytes(validade.ToString() + hashRegistroWindows));
            #endregion
            RegistryKey dentroDoCNPJ = Registry.CurrentUser;
            try
            {
                // CreateSubKey opens a key that already exists, so repeated calls reuse the same
                // path.
                dentroDoCNPJ = dentroDoCNPJ.OpenSubKey("Software", true);
                dentroDoCNPJ = dentroDoCNPJ.CreateSubKey("NFSeGarlerex");
                dentroDoCNPJ = dentroDoCNPJ.CreateSubKey(libraryOrigem.ToString());
                dentroDoCNPJ = dentroDoCNPJ.CreateSubKey("Licenca");
                dentroDoCNPJ.SetValue(chaveRegistroWindows, validadeRegistroWindows);
            }
            catch (Exception)
            {
            }
            dentroDoCNPJ.Close();
        }
    }
}
