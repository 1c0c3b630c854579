namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    /// <summary>
    /// Способ ввода карты, передаваемый терминалу.
    /// </summary>
    public enum InpasCardEntryMode
    {
        /// <summary>
        /// Ввод реквизитов карты вручную.
        /// </summary>
        Manual = 1
    }
}
