namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    /// <summary>
    /// Хранит данные о транзакции терминала для Dual Connector. Данные из результата проведения транзакции.
    /// </summary>
    public class DualConnectorContextData
    {
        /// <summary>
        /// Сумма транзакции в копейках.
        /// </summary>
        public string Sum { get; set; }

        /// <summary>
        /// Код валюты.
        /// </summary>
        public string CurrencyCode { get; set; }

        /// <summary>
        /// Номер авторизации
        /// </summary>
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Reference number.
        /// </summary>
        public string ReferenceNumber { get; set; }

        /// <summary>
        /// Id терминала.
        /// </summary>
        public string TerminalId { get; set; }

        /// <summary>
        /// Operation code of the transaction being voided or refunded, sent back as the original
        /// operation.
        /// </summary>
        public int OriginalOperationCode { get; set; }
    }
}
