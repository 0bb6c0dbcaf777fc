/*
 * Parses a date string in the current culture and returns it as hyphenated year-month-day text
 * with a two-digit month and day.
 */
using System;

namespace NFSeGarlerex.Ferramentas
{
    class TrataDatas
    {
        internal static string DataYyyMmDd(string dataOrigem)
        {
            DateTime tempDate = Convert.ToDateTime(dataOrigem);

            return string.Format("{0:yyy-MM-dd}", tempDate);
        }
    }
}
