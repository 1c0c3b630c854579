/*
 * Payment processor for QR-code payments through DualConnector, registered under the key
 * "DualConnectorSBP". Of its payment members, only Pay, ReturnPayment and EmergencyCancelPayment
 * act; the silent variants, data collection and the payment hooks are empty or return false. Pay
 * starts a QR payment. While the payment is not approved, Pay lets the cashier poll its status
 * from a chooser popup or stop. It then hands the result to DualConnectorPlugin.CompleteOperation
 * and stores the terminal's data as rollback data on the payment context. ReturnPayment reads that
 * rollback data back and builds the refund from it, so a return depends on what Pay saved.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    public class DualConnectorSBP : MarshalByRefObject, IPaymentProcessor
    {
        public string PaymentSystemKey => "DualConnectorSBP";

        public string PaymentSystemName => "DualConnectorSBP";

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so its proxy across the
        /// AppDomain boundary stays valid however long the host keeps it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Declines silent payment; PaySilently below has an empty body.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
            => false;

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// An emergency cancel is handled exactly as a normal return: it uses the same rollback
        /// data, refund and printing.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager,  context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var result = DualConnectorOperationHelper.PayQr(transactionId, sum);
                // The reference number of the first answer becomes the payment's id. An approved
                // status answer in the loop below replaces it.
                var sbpId = result.operationData?.ReferenceNumber;
                if (result.operationData.Status != InpasTransactionStatus.Approved)
                {
                    while (true)
                    {
                        // Choice 0 polls the status again. Any other value leaves the loop:
                        // "Отмена" is 1, and any other number also stops. The result then stays
                        // unapproved and still goes to CompleteOperation below. Trace: 0 with
                        // status not yet approved shows the popup again; 0 with status approved
                        // saves that answer's reference number and leaves the loop.
                        var command = viewManager.ShowChooserPopup("Данный QR код не оплачен на данный момент", 
                            new List<string>() { "Опрос статуса QR", "Отмена" });
                        if (command != 0)
                        {
                            break;
                        }

                        // CheckStatus takes the sum first and the transaction id second, the
                        // reverse of PayQr's argument order.
                        result = DualConnectorOperationHelper.CheckStatus(sum, transactionId);
                        if (result.operationData?.Status == InpasTransactionStatus.Approved)
                        {
                            sbpId = result.operationData.ReferenceNumber;
                            break;
                        }
                    }
                }

                DualConnectorPlugin.CompleteOperation(result, printer, cashier);
                result.operationData.TextResponse = "";
                context.SetInfoForReports(result.operationData.CardNumber, result.operationData.CardType);
                // These fields are all a later refund gets. ReferenceNumber is sbpId, which
                // differs from result's own number only when the loop ended without approval.
                context.SetRollbackData(new DualConnectorContextData
                {
                    AuthorizationCode = result.operationData.AuthorizationCode,
                    CurrencyCode = result.operationData.CurrencyCode,
                    OriginalOperationCode = result.operationData.OriginalOperationCode,
                    ReferenceNumber = sbpId,
                    Sum = result.operationData.Sum,
                    TerminalId = result.operationData.TerminalId
                });
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged in full and rethrown as PaymentActionFailedException
                // carrying only its message. The host therefore always sees that one exception
                // type from Pay, and the original stack trace reaches only the log.
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment " + orderId.GetValueOrDefault().ToString());
            // The refund is built entirely from the data Pay stored through SetRollbackData, not
            // from this method's sum or order arguments.
            var attemptResult = DualConnectorOperationHelper.RefundSbp(context.GetRollbackData<DualConnectorContextData>());
            DualConnectorPlugin.CompleteOperation(attemptResult, printer, cashier);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
        
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
