/*
 * A payment processor that the host finds by its fixed key and name, and whose callbacks all
 * return at once without touching the order, cashier, printer, view or payment data context. It
 * keeps no state between calls, so calls in any order give the same result. A payment, return or
 * cancel through it finishes with no terminal exchange and no exception.
 */
using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    /// <summary>
    /// Payment processor whose callbacks do nothing with the terminal. It never offers silent
    /// payment and never asks to edit preliminary payments.
    /// </summary>
    public class DualConnectorDiscount : MarshalByRefObject, IPaymentProcessor
    {
        public string PaymentSystemKey => "DualConnectorDiscount";

        /// <summary>
        /// Same text as the key, so the name shown for the system and the lookup key never differ.
        /// </summary>
        public string PaymentSystemName => "DualConnectorDiscount";
        
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
            => false;

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        /// <summary>
        /// Nothing is stored through the context here, such as rollback data, so later
        /// ReturnPayment or EmergencyCancelPayment calls for the same transaction find nothing of
        /// this processor's to read back.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Unlike ReturnPayment, this gets no transaction id and no payment data context, and it
        /// too returns without acting.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Returning null gives this MarshalByRefObject an unlimited remoting lease. The host's
        /// cross-domain proxy then stays valid for the plugin's lifetime instead of expiring when
        /// the default lease runs out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
