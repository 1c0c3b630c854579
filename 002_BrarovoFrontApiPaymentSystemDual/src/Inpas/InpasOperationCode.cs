namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    /// <summary>
    /// Операции Инпаса.
    /// </summary>
    public enum InpasOperationCode
    {
        /// <summary>
        /// Операция Оплата товаров и услуг.
        /// </summary>
        PaymentOfGoodsAndServices = 1,

        /// <summary>
        /// Операция Отмена операции.
        /// </summary>
        OperationCancellation = 4,

        /// <summary>
        /// Команда проверки связи.
        /// </summary>
        CheckConnection = 26,

        /// <summary>
        /// Операция Возврат товаров и услуг.
        /// </summary>
        Return = 29,

        /// <summary>
        /// Аварийная отмена.
        /// </summary>
        EmergencyCancellation = 53,

        /// <summary>
        /// Операция Проверка результатов Операции.
        /// </summary>
        VerificationOfResults = 59,

        /// <summary>
        /// Операция Сервисная команда.
        /// </summary>
        ServiceCommand = 63
    }
}
