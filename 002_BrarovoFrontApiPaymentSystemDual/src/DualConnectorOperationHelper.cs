/*
 * Runs single request/response exchanges with a payment terminal through InpasExchangeOperation.
 * Each public method fills a request: operation code, amount in minor units, currency, terminal id
 * and, in most of them, a fresh terminal transaction id from DualConnectorData. It then calls
 * Exchange with a timeout from settings and usually checks that the exchange succeeded.
 * BuildResult maps the request and response into an OperationData plus a DualConnectorCheque built
 * from the receipt text. Each operation object is disposed by a using block once its result has
 * been built.
 */
namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Exceptions;
    using Inpas;
    using Properties;
    using Resources;

    /// <summary>
    /// Производит непосредственный разбор строки с описанием ошибки и операции.
    /// </summary>
    internal sealed class DualConnectorOperationHelper
    {
        #region Static Methods

        /// <summary>
        /// Checks only whether the exchange itself succeeded. On failure it logs the code and
        /// description and throws, so BuildResult is never reached with a failed exchange.
        /// </summary>
        private static void CheckExchangeResult(InpasExchangeOperation operation)
        {
            if (!operation.IsSuccess)
            {
                PluginContext.Log.WarnFormat("Exchange error! Code: {0}; Description: {1}", operation.ErrorCode, operation.ErrorDescription);
                throw new PaymentActionFailedException(
                    string.Format(DualConnectorLocalResources.ExchangeOperationErrorFormat, operation.ErrorCode, operation.ErrorDescription), false);
            }
        }

        /// <summary>
        /// Проверяет результат выполнения операции. Если все хорошо, ничего не происходит. Если нет, то выбрасывается исключение.
        /// </summary>
        /// <param name="operationData">Результат выполнения операции.</param>
        /// <exception cref="PaymentActionFailedException">Операция завершилась с ошибкой.</exception>
        public static void CheckOperationResult(OperationData operationData)
        {
            // Any status other than Approved throws. The message carries the numeric status, its
            // localized name from GetStatusName and the terminal's text response.
            if (operationData.Status != InpasTransactionStatus.Approved)
            {
                throw new PaymentActionFailedException(
                    string.Format(
                        DualConnectorLocalResources.OperationNotExecutedFormat,
                        operationData.Status,
                        GetStatusName(operationData.Status),
                        operationData.TextResponse),
                    false);
            }
        }

        private const int CardNumberNonMaskedDigits = 4;
        private const char CardNumberMaskChar = '*';

        /// <summary>
        /// Keeps only the last four characters visible. For example, a 16-digit number gives 12
        /// asterisks followed by its last 4 digits, "123" gives "***", and null gives an empty
        /// string.
        /// </summary>
        private static string MaskCardNumber(string cardNumber)
        {
            if (cardNumber == null)
            {
                return string.Empty;
            }

            if (cardNumber.Length <= CardNumberNonMaskedDigits)
            {
                return new string(CardNumberMaskChar, cardNumber.Length);
            }

            var maskLength = cardNumber.Length - CardNumberNonMaskedDigits;
            return new string(CardNumberMaskChar, maskLength) + cardNumber.Substring(maskLength);
        }

        private static ( OperationData operationData, DualConnectorCheque cheque) BuildResult(InpasExchangeOperation operation)
        {
            // The receipt data is parsed once; it supplies the cardholder, the card type and the
            // two receipt texts passed to the cheque.
            var operationData = InpasOperationData.Parse(operation.Response.ReceiptData);
            // Terminal date/time, terminal id, terminal transaction id and operation code are
            // taken from the request that was sent. All other fields come from the response, and
            // the status is cast directly from the response's numeric value.
            return (new OperationData
            {
                Sum = operation.Response.Amount,
                CurrencyCode = operation.Response.CurrencyCode,
                CardNumber = MaskCardNumber(operation.Response.PAN),
                AuthorizationCode = operation.Response.AuthorizationCode,
                HostDateTime = operation.Response.DateTimeHost,
                HostResponseCode = operation.Response.ResponseCodeHost,
                HostTransactionId = operation.Response.HostTrxID,
                ReferenceNumber = operation.Response.ReferenceNumber,
                TerminalDateTime = operation.Request.TerminalDateTime,
                TerminalId = operation.Request.TerminalID,
                TerminalTransactionId = operation.Request.TerminalTrxID,
                TransactionId = operation.Response.TrxID,
                OperationCode = operation.Request.OperationCode,
                OriginalOperationCode = operation.Response.OrigOperation,
                Status = (InpasTransactionStatus)operation.Response.Status,
                TextResponse = operation.Response.TextResponse,
                CardHolder = operationData.CardHolder,
                CardType = operationData.CardType,
                CommandMode2 = operation.Response.CommandMode2,
                ResponseOperationCode = operation.Response.OperationCode,
                AdditionalData = operation.Response.AdditionalData
            }
            ,new DualConnectorCheque(operationData.Receipt1, operationData.Receipt2)
           );
        }

        /// <summary>
        /// Converts to minor units and drops fractions of a kopeck instead of rounding: 12.345
        /// becomes 1234.5, truncated to 1234, and is sent as "1234". Negative values truncate
        /// toward zero.
        /// </summary>
        private static string FormatSum(decimal sum)
        {
            return Math.Truncate(sum * 100).ToString("f0");
        }

        /// <summary>
        /// Выполняет транзакцию для выдачи денег в терминале.
        /// </summary>
        /// <param name="sum">Сумма транзакции.</param>
        /// <returns>Описание транзакции.</returns>
        public static ( OperationData operationData, DualConnectorCheque cheque) PayOut(decimal sum)
        {
            using (var operation = new InpasExchangeOperation())
            {
                // Sends a payment-of-goods request for the given amount, using the configured
                // currency and terminal and a newly taken transaction id.
                operation.Request.OperationCode = (int)InpasOperationCode.PaymentOfGoodsAndServices;
                operation.Request.Amount = FormatSum(sum);
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                // Taking the id saves the counter before the exchange, so the id is used up even
                // if the exchange fails.
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Exchange(Settings.Default.OperationTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Same request as PayOut, marked with the SBP start flag. The reference number is the Guid
        /// as 32 hex digits with the dashes removed.
        /// </summary>
        public static ( OperationData operationData, DualConnectorCheque cheque) PayQr(Guid tid, decimal sum)
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.PaymentOfGoodsAndServices;
                operation.Request.Amount = FormatSum(sum);
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.ReferenceNumber = tid.ToString().Replace("-", "");
                operation.Request.ProcessingFlag = (int)InpasProcessingFlag.StartOperationsSbp;

                operation.Exchange(Settings.Default.OperationTimeout);
                // There is no CheckExchangeResult call here, so the result is returned even when
                // the exchange failed, and the caller has to inspect it.
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Выполняет транзакцию для аннулирования операции.
        /// </summary>
        /// <param name="operationData">Данные о транзакции.</param>
        /// <returns>Описание транзакции.</returns>
        public static ( OperationData operationData, DualConnectorCheque cheque) VoidOperation(DualConnectorContextData operationData)
        {
            using (var operation = new InpasExchangeOperation())
            {
                // Cancels an earlier transaction by replaying its stored amount (already a
                // minor-units string), currency, authorization code, reference number, terminal id
                // and original operation code. It adds the current local time and a fresh
                // transaction id.
                operation.Request.OperationCode = (int)InpasOperationCode.OperationCancellation;
                operation.Request.Amount = operationData.Sum;
                operation.Request.CurrencyCode = operationData.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.AuthorizationCode = operationData.AuthorizationCode;
                operation.Request.ReferenceNumber = operationData.ReferenceNumber;
                operation.Request.TerminalID = operationData.TerminalId;
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat);
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.OrigOperation = operationData.OriginalOperationCode;
                operation.Exchange(Settings.Default.OperationTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Refund, only for sbp, v.1.2, part 3.2
        /// </summary>
        public static ( OperationData operationData, DualConnectorCheque cheque) RefundSbp(DualConnectorContextData operationData)
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.Return;
                operation.Request.Amount = operationData.Sum;
                operation.Request.CurrencyCode = operationData.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                // The original transaction's reference number is sent as the authorization code,
                // and a new dashless Guid becomes this request's reference number.
                operation.Request.AuthorizationCode = operationData.ReferenceNumber;
                operation.Request.ReferenceNumber = Guid.NewGuid().ToString().Replace("-", "");
                operation.Request.TerminalID = operationData.TerminalId;
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat);
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.OrigOperation = operationData.OriginalOperationCode;

                operation.Request.ProcessingFlag = (int) InpasProcessingFlag.CanceledOperationsSbp;
                // Builds a nested tag-length-value block holding the configured cashier password.
                // The outer length is the inner length plus 2, covering the inner tag byte and its
                // length byte. BitConverter gives dash-separated uppercase hex, and the dashes are
                // stripped. For example, password "abc" gives F6 05 D2 03 61 62 63, sent as
                // "F605D203616263".
                var dataString = new List<byte>();
                dataString.Add((byte)0xF6); //0xF6  null +2 
                dataString.Add((byte)(Settings.Default.CashierPassword.Length + 2));
                dataString.Add((byte)(0xD2));
                dataString.Add((byte)Settings.Default.CashierPassword.Length );
                dataString.AddRange(Encoding.UTF8.GetBytes(Settings.Default.CashierPassword));
                operation.Request.AdditionalData = BitConverter.ToString(dataString.ToArray()).Replace("-","");

                operation.Exchange(Settings.Default.OperationTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }


        /// <summary>
        /// Подтверждает, что сумма была успешно изменена на кассе.
        /// </summary>
        /// <param name="sum">Сумма.</param>
        public static ( OperationData operationData, DualConnectorCheque cheque) ChangeSum(decimal sum)
        {
            using (var operation = new InpasExchangeOperation())
            {
                // A service command with the confirm-order-change mode and the new amount. Unlike
                // the other operations, it sets no terminal id, currency or transaction id.
                operation.Request.OperationCode = (int)InpasOperationCode.ServiceCommand;
                operation.Request.Amount = FormatSum(sum);
                operation.Request.CommandMode2 = (int)AdditionalOperationCode.ConfirmOrderChange;
                operation.Request.CommandResult = 0; // Если все хорошо, должно быть 0

                operation.Exchange(Settings.Default.OperationTimeout);
                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Прерывает транзакцию.
        /// </summary>
        /// <returns>Описание транзакции.</returns>
        public static ( OperationData operationData, DualConnectorCheque cheque) AbortOperation(OperationData operationData)
        {
            using (var operation = new InpasExchangeOperation())
            {
                // Uses the data of the operation being aborted, including its own terminal
                // transaction id and date/time, instead of taking a new id.
                operation.Request.OperationCode = (int)InpasOperationCode.EmergencyCancellation;
                operation.Request.Amount = operationData.Sum;
                operation.Request.CurrencyCode = operationData.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.TerminalID = operationData.TerminalId;
                operation.Request.TerminalTrxID = operationData.TerminalTransactionId;
                operation.Request.TerminalDateTime = operationData.TerminalDateTime;
                operation.Exchange(Settings.Default.OperationTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Выполняет операцию для проверки терминала.
        /// </summary>
        /// <returns>Описание транзакции.</returns>
        public static ( OperationData operationData, DualConnectorCheque cheque) Verify()
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.VerificationOfResults;
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat);
                // Verify and CheckConnection use the separate VerifyTimeout, not OperationTimeout.
                operation.Exchange(Settings.Default.VerifyTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        public static ( OperationData operationData, DualConnectorCheque cheque) CheckConnection()
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.CheckConnection;
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat);
                operation.Exchange(Settings.Default.VerifyTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// ShortReport, FullReport and ChequeCopy differ only in the mode passed to ServiceCommand.
        /// </summary>
        public static ( OperationData operationData, DualConnectorCheque cheque) ShortReport()
        {
            return ServiceCommand(AdditionalOperationCode.ShortReport);
        }

        public static ( OperationData operationData, DualConnectorCheque cheque) FullReport()
        {
            return ServiceCommand(AdditionalOperationCode.FullReport);
        }

        public static ( OperationData operationData, DualConnectorCheque cheque) ChequeCopy()
        {
            return ServiceCommand(AdditionalOperationCode.ChequeCopy);
        }

        /// <summary>
        /// The report or copy is selected through CommandMode2. No amount or currency is sent, and
        /// the printable text comes back as receipt data through BuildResult.
        /// </summary>
        private static ( OperationData operationData, DualConnectorCheque cheque) ServiceCommand(AdditionalOperationCode code)
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.ServiceCommand;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.CommandMode2 = (int)code;
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat);
                operation.Exchange(Settings.Default.VerifyTimeout);

                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }

        /// <summary>
        /// Fourteen digits of local time: year, month, day, hour, minute and second, with no
        /// separators.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMddHHmmss";

        #endregion

        #region Private Methods

        /// <summary>
        /// Возвращает название состояния операции.
        /// </summary>
        /// <param name="status">Состояние.</param>
        /// <returns>Название состояния.</returns>
        private static string GetStatusName(InpasTransactionStatus status)
        {
            switch (status)
            {
                case InpasTransactionStatus.Approved:
                    return DualConnectorLocalResources.StatusApproved;
                case InpasTransactionStatus.Refused:
                    return DualConnectorLocalResources.StatusRefused;
                case InpasTransactionStatus.NoConnection:
                    return DualConnectorLocalResources.StatusNoConnection;
                case InpasTransactionStatus.OperationIsInterrupted:
                    return DualConnectorLocalResources.StatusInterrupted;
            }

            // Statuses not listed above, including values outside the enum, fall back to the
            // not-found text instead of throwing.
            return DualConnectorLocalResources.StatusNotFound;
        }

        /// <summary>
        /// An SBP status query is sent as a payment request with the status flag. The Guid without
        /// dashes goes into the authorization code. As in PayQr, the exchange result is not checked
        /// here.
        /// </summary>
        internal static ( OperationData operationData, DualConnectorCheque cheque) CheckStatus(decimal sum, Guid tid)
        {
            using (var operation = new InpasExchangeOperation())
            {
                operation.Request.OperationCode = (int)InpasOperationCode.PaymentOfGoodsAndServices;
                operation.Request.Amount = FormatSum(sum);
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Request.AuthorizationCode = tid.ToString().Replace("-", "");
                // Unlike the other Guids here, this one keeps its dashes, since Guid.ToString()
                // without a format gives the 36-character form.
                operation.Request.ReferenceNumber = Guid.NewGuid().ToString();
                operation.Request.ProcessingFlag = (int)InpasProcessingFlag.StatusRequestSbp;

                operation.Exchange(Settings.Default.OperationTimeout);
                return BuildResult(operation);
            }
        }

        internal static ( OperationData operationData, DualConnectorCheque cheque) Refund(decimal sum)
        {
            using (var operation = new InpasExchangeOperation())
            {
                // A refund by amount only, with the configured currency and terminal and a fresh
                // id. No reference to an original transaction is sent, unlike RefundSbp.
                operation.Request.OperationCode = (int)InpasOperationCode.Return;
                operation.Request.Amount = FormatSum(sum);
                operation.Request.CurrencyCode = Settings.Default.CurrencyCode;
                operation.Request.CardEntryMode = (int)InpasCardEntryMode.Manual;
                operation.Request.TerminalID = Settings.Default.TerminalId;
                operation.Request.TerminalDateTime = DateTime.Now.ToString(DateTimeFormat );
                operation.Request.TerminalTrxID = DualConnectorData.Instance.GetNextTransactionId();
                operation.Exchange(Settings.Default.OperationTimeout);
                CheckExchangeResult(operation);
                return BuildResult(operation);
            }
        }
        #endregion
    }
}
