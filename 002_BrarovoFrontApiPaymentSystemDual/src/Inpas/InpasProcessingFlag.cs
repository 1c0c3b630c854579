namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    /// <summary>
    /// Признак обработки операций СБП (QR).
    /// </summary>
    public enum InpasProcessingFlag
    {
        /// <summary>
        /// Начало оплаты по QR коду.
        /// </summary>
        StartOperationsSbp = 1,

        /// <summary>
        /// Запрос статуса оплаты по QR коду.
        /// </summary>
        StatusRequestSbp = 2,

        /// <summary>
        /// Возврат оплаты по QR коду.
        /// </summary>
        CanceledOperationsSbp = 3
    }
}
