namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    /// <summary>
    /// Возможные статусы операций, передаваемые функцией проверки статуса последней операции.
    /// </summary>
    public enum InpasTransactionStatus
    {
        /// <summary>
        /// Операция не была инициирована или уже завершена. 
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Операция завершена успешно (по операции получен код авторизации). 
        /// </summary>
        Approved = 1,

        /// <summary>
        /// Операция завершена неуспешно (операция отклонена банком).  
        /// </summary>
        Refused = 16,

        /// <summary>
        /// Операция была выполнена в offline-1. 
        /// </summary>
        ExecutedInOfflineOne = 17,

        /// <summary>
        /// Нет связи.
        /// </summary>
        NoConnection = 34,

        /// <summary>
        /// Операция прервана клиентом (клиент нажал кнопку Отмена в процессе выполнения операции). 
        /// </summary>
        OperationIsInterrupted = 53
    }
}
