/*
 * Parses a tag-delimited receipt string into card type, card holder and two receipt parts; the
 * private constructor leaves Parse as the only way to build one.
 */
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    public sealed class InpasOperationData
    {
        /// <summary>
        /// Groups are the optional code after 0x, the name, and the value up to the next ~; e.g.
        /// "0xDE^Type^VISA~" gives code DE and value VISA. Singleline lets values span line breaks.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"(?:0x(\w+))?\^(.*?)\^(.*?)~", RegexOptions.Compiled | RegexOptions.Singleline);

        private InpasOperationData()
        {
        }

        public string CardType { get; private set; }
        public string CardHolder { get; private set; }
        public string Receipt1 { get; private set; }
        public string Receipt2 { get; private set; }

        public static InpasOperationData Parse(string receiptData)
        {
            var data = new InpasOperationData();

            // Null or empty input gives an object whose properties are all null.
            if (string.IsNullOrEmpty(receiptData))
            {
                return data;
            }

            // Парсинг полей вида (0x<код>?^Имя^Значение~)+
            foreach (Match match in TagPattern.Matches(receiptData))
            {
                var value = match.Groups[3].Value;
                // Fields without 0x have an empty code and are skipped; a repeated code keeps its
                // last value.
                switch (match.Groups[1].Value)
                {
                    // Тип карты
                    case "DE": data.CardType = value; break;
                    // Имя владельца карты
                    case "DD": data.CardHolder = value; break;
                    // Чек первой части чека
                    case "DF": data.Receipt1 = value; break;
                    // Чек второй части чека
                    case "DA": data.Receipt2 = value; break;
                }
            }

            return data;
        }
    }
}
