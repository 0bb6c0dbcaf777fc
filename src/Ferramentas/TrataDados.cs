/*
 * Strips and checks Brazilian taxpayer numbers and e-mail text. TratarCNPJCPF chooses between CNPJ
 * and CPF by length after stripping and validates the check digits. Only a valid value comes back
 * stripped; otherwise the input is returned unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace NFSeGarlerex.Ferramentas
{
    class TrataDados
    {
        /// <summary>
        /// Retorna uma string com apenas letras maiúsculas,minúsculas e números
        /// </summary>
        /// <param name="dados">String para tratar</param>
        /// <returns>String tratada</returns>
        public static string RetornaNumerosELetras(string dados)
        {
            return Regex.Replace(dados, @"[^a-zA-Z0-9]", "");
        }

        /// <summary>
        /// Retorna uma string com apenas o que for número
        /// </summary>
        /// <param name="dados"></param>
        /// <returns></returns>
        internal static string RetornaApenasNumeros(string dados)
        {
            return Regex.Replace(dados, @"[^\d]", "");
        }

        /// <summary>
        /// Trata o CNPJ ou o CPF
        /// Retorna o que for numero e letras de o que for um CNPJ
        /// Retorna apenas o que for número caso seja um CPF
        /// Caso não passar em nenhuma validação o dado será deixado como o original
        /// </summary>
        /// <param name="dados"></param>
        /// <returns></returns>
        internal static string TratarCNPJCPF(string dados)
        {
            bool valido = false;

            //Verifica se é CNPJ
            if (RetornaNumerosELetras(dados).Length == 14)
            {
                valido = ValidarCNPJ(dados);
            }
            //Verifica se é CPF
            else if (RetornaApenasNumeros(dados).Length == 11)
            {
                valido = ValidarCPF(dados);
            }

            if (valido)
            {
                // A valid value given with dots, slash and hyphen comes back as its bare
                // characters.
                return RetornaNumerosELetras(dados);
            }
            else
            {
                return dados;
            }

        }

        /// <summary>
        /// Valida um cnpj com letras e números
        /// https://www.gov.br/receitafederal/pt-br/centrais-de-conteudo/publicacoes/documentos-tecnicos/cnpj/COCAD_SUHOT_Nocao_Tecnica_037_Calculo_do_DV_do_CNPJ_Alfanumerico_ss.pdf
        /// </summary>
        /// <param name="CNPJ"></param>
        /// <returns></returns>
        internal static bool ValidarCNPJ(string CNPJ)
        {
            if (string.IsNullOrWhiteSpace(CNPJ)) return false;

            CNPJ = RetornaNumerosELetras(CNPJ);

            if (CNPJ.Length != 14) return false;

            int i = 0;
            int soma = 0;
            int rest = 0;

            //FAZ O PRIMEIRO DIGITO VERIFICADOR
            int[] mult1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] mult2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int dv1; int dv2;

            string todosNroEDV1 = CNPJ.Substring(0, 12); //Pega os 12 dígitos do CNPJ
            string todosNroEDV2 = CNPJ.Substring(0, 13); //Pega os 13 dígitos do CNPJ


            for (i = 0; i < mult1.Length; i++)
            {
                // Subtracting 48 turns '0'..'9' into 0..9 and letters into their character code
                // minus 48 (A becomes 17), so alphanumeric CNPJs use the same weights.
                soma += ((Convert.ToInt32(todosNroEDV1[i]) - 48) * mult1[i]);
            }

            rest = soma % 11;
            // Example: a weighted sum of 102 leaves remainder 3, so the digit is 11 - 3 = 8.
            // Remainders 0 and 1 give 0.
            dv1 = rest <= 1 ? 0 : 11 - rest;
            todosNroEDV1 += dv1;

            //FAZ O SEGUNDO DIGITO VERIFICADOR
            soma = 0;
            rest = 0;

            for (i = 0; i < mult2.Length; i++)
            {
                // The second digit is computed over the first 13 input characters, including the
                // supplied first check digit. The final comparison rebuilds all 14 characters from
                // dv1 and dv2, so both check digits are verified at once.
                soma += ((Convert.ToInt32(todosNroEDV2[i]) - 48) * mult2[i]);
            }

            rest = soma % 11;
            dv2 = rest <= 1 ? 0 : 11 - rest;

            return CNPJ.Equals(todosNroEDV1 + dv2);
        }

        /// <summary>
        /// Valida o CPF
        /// </summary>
        /// <param name="CPF"></param>
        /// <returns></returns>
        internal static bool ValidarCPF(string CPF)
        {
            string tratado = RetornaApenasNumeros(CPF);

            if (tratado.Length != 11)
            {
                return false;
            }

            // Converte o CPF em um array de inteiros
            int[] numbers = new int[11];
            for (int i = 0; i < 11; i++)
            {
                // Only digits remain after stripping, so each character parses to a value from 0
                // to 9.
                numbers[i] = int.Parse(tratado[i].ToString());
            }

            // Calcula o primeiro dígito verificador
            int sum = 0;
            for (int i = 0; i < 9; i++)
            {
                // Weights run from 10 down to 2 over the first nine digits. Example: a sum of 295
                // leaves remainder 9, so the tenth digit must be 11 - 9 = 2.
                sum += (10 - i) * numbers[i];
            }
            int remainder = sum % 11;
            if (remainder == 1 || remainder == 0)
            {
                if (numbers[9] != 0)
                {
                    return false;
                }
            }
            else
            {
                if (numbers[9] != 11 - remainder)
                {
                    return false;
                }
            }

            // Calcula o segundo dígito verificador
            sum = 0;
            for (int i = 0; i < 10; i++)
            {
                // The second pass uses weights from 11 down to 2 over the first ten digits,
                // including the first check digit. As before, remainders 0 or 1 require 0.
                sum += (11 - i) * numbers[i];
            }
            remainder = sum % 11;
            if (remainder == 1 || remainder == 0)
            {
                if (numbers[10] != 0)
                {
                    return false;
                }
            }
            else
            {
                if (numbers[10] != 11 - remainder)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Valida o formato do email, limitando o tempo gasto na validação
        /// </summary>
        /// <param name="email"></param>
        /// <param name="mensagemErro"></param>
        /// <returns></returns>
        internal static bool ValidaFormatoEmail(string email, out string mensagemErro)
        {
            try
            {
                mensagemErro = "";
                // The pattern requires text without spaces or @ on both sides of a single @, with
                // at least one dot in the domain part. The 250 ms timeout is the only exception
                // caught, so a null email throws from Trim.
                return Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                mensagemErro = "Excedido o tempo para validação! Operação cancelada.";
                return false;
            }
        }
    }
}
