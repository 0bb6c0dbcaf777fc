/*
 * Rebuilds a parsed JSON dictionary with every key renamed from underscore form to an "s"-prefixed
 * camel form. It walks nested dictionaries and dictionaries inside ArrayLists. All other values
 * are copied unchanged.
 */
using System.Collections.Generic;
using System.Collections;
using System.Text;

namespace NFSeGarlerex.Ferramentas
{
    class PadronizaJSon
    {
        /// <summary>
        /// Nested dictionaries get a new copy, but an ArrayList is modified in place and reused, so
        /// the caller's original list ends up holding the renamed dictionaries. Keys that rename to
        /// the same name overwrite each other, and the later one wins.
        /// </summary>
        internal Dictionary<string, object> PadronizaNomeNoJson(Dictionary<string, object> DictOriginal)
        {
            Dictionary<string, object> retornoJson = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> node in DictOriginal)
            {
                var nomeOriginal = TrocaNomeKey(node.Key);
                var conteudo = node.Value;

                if (conteudo is Dictionary<string, object> objDicionario)
                {
                    retornoJson[nomeOriginal] = PadronizaNomeNoJson(objDicionario);
                }
                else if (conteudo is ArrayList arayList)
                {
                    Dictionary<string, object> objDic = new Dictionary<string, object>();

                    var cont = arayList.Count;

                    for (int i = 0; i < cont; i++)
                    {
                        // Items that are not dictionaries, such as numbers or strings, are left as
                        // they are.
                        if (!(arayList[i] is Dictionary<string, object>))
                        {
                            continue;
                        }
                        objDic = (Dictionary<string, object>)arayList[i];
                        objDic = PadronizaNomeNoJson(objDic);
                        arayList[i] = objDic;
                    }

                    retornoJson[nomeOriginal] = arayList;
                }
                else
                {
                    retornoJson[nomeOriginal] = conteudo;
                }
            }
            return retornoJson;
        }

        private static string TrocaNomeKey(string keyAntiga)
        {
            // Example: "valor_total" splits into "valor" and "total" and becomes "sValorTotal".
            // Empty pieces from doubled underscores are skipped, and an empty key becomes "s".
            StringBuilder novoNome = new StringBuilder(keyAntiga);

            string[] palavrasCortar = novoNome.ToString().Split('_');

            novoNome.Clear();

            novoNome.Append("s");

            foreach (string item in palavrasCortar)
            {
                if (item.Length == 0)
                {
                    continue;
                }
                novoNome.Append(item.Substring(0, 1).ToUpper());
                novoNome.Append(item.Substring(1));

            }
            return novoNome.ToString();
        }
    }
}
