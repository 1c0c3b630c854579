/*
 * Turns one or two raw receipt texts from the terminal into an XML print document. Each receipt
 * line becomes a text node followed by an empty np element, and a pagecut element separates the
 * second receipt from the first. When a cashier is given and a placeholder string is configured in
 * settings, every occurrence of that placeholder is replaced by the formatted cashier name before
 * the text is split into lines.
 */
namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    using System.Globalization;
    using System.Xml.Linq;
    using Data.Security;
    using Properties;
    using Resources;

    /// <summary>
    /// Класс для печати чеков эквайринга.
    /// </summary>
    public sealed class DualConnectorCheque
    {
        #region Plugin Methods

        private readonly string receipt1;
        private readonly string receipt2;

        /// <summary>
        /// Создаёт экземпляр класса <see cref="DualConnectorCheque"/>.
        /// </summary>
        /// <param name="receipt1">Первый чек.</param>
        /// <param name="receipt2">Второй чек.</param>
        public DualConnectorCheque(string receipt1, string receipt2)
        {
            this.receipt1 = receipt1;
            this.receipt2 = receipt2;
        }

        /// <summary>
        /// Получение представления чеков в формате <see cref="XElement"/>.
        /// </summary>
        /// <param name="cashier">Кассир, проводивший операцию.</param>
        /// <returns>Представление чеков в формате <see cref="XElement"/>.</returns>
        public XElement GetMarkup(IUser cashier = null)
        {
            // Without a first receipt there is nothing to print, so null is returned even when the
            // second receipt is set; callers must handle a null markup.
            if (receipt1 == null)
            {
                return null;
            }

            var doc = new XElement("doc");
            FillDoc(doc, receipt1, cashier);

            if (receipt2 != null)
            {
                doc.Add(new XElement("pagecut"));

                FillDoc(doc, receipt2, cashier);
            }

            return doc;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Разделители строк чеков.
        /// </summary>
        private static readonly string[] LineSeparators = { "\r\n", "\n" };

        /// <summary>
        /// Appends one receipt to the shared container. Both receipts pass through here with the
        /// same cashier, so the placeholder substitution applies to each of them.
        /// </summary>
        private static void FillDoc(XContainer doc, string receipt, IUser cashier)
        {
            if (cashier != null && !string.IsNullOrEmpty(Settings.Default.CashierString))
            {
                receipt = receipt.Replace(Settings.Default.CashierString, string.Format(DualConnectorLocalResources.CashierFormat, cashier.Name));
            }
            // StringSplitOptions.None keeps empty entries, so "A\nB\n" gives "A", "B" and "", and
            // the loop adds three entries, each followed by np.
            string[] lines = receipt.Split(LineSeparators, System.StringSplitOptions.None);
            foreach (string line in lines)
            {
                // Split already consumes "\r\n" and "\n", and Trim strips whitespace at the ends,
                // so this removes only the character 0x0D (carriage return) when it is left inside
                // a line, e.g. "A\rB" becomes "AB".
                char c = (char)int.Parse("0D", NumberStyles.AllowHexSpecifier);
                doc.Add(line.Trim().Replace(c.ToString(), ""));

                doc.Add(new XElement("np"));
            }
        }

        #endregion
    }
}
