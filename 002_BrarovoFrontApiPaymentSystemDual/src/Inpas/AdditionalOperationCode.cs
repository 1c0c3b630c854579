namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    /// <summary>
    /// Sub-command codes sent in CommandMode2 with the service command operation.
    /// </summary>
    public enum AdditionalOperationCode
    {
        /// <summary>
        /// Короткий отчет
        /// </summary>
        ShortReport = 20,

        /// <summary>
        /// Полный отчет
        /// </summary>
        FullReport = 21,

        /// <summary>
        /// Копия чека
        /// </summary>
        ChequeCopy = 22,

        /// <summary>
        /// Подтверждение изменения суммы заказа на кассе (ответ на запрос терминала 63/27).
        /// </summary>
        ConfirmOrderChange = 27
    }
}
