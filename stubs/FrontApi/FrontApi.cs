// Stand-in for the front host's plug-in API: only the types and members that the two plug-ins
// call. The in-memory front behind it is in Front.cs; the real host is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Brarovo.Front.Api
{
    using Data.Assortment;
    using Data.Brd;
    using Data.Cheques;
    using Data.Common;
    using Data.DataTransferObjects;
    using Data.Orders;
    using Data.Organization;
    using Data.Organization.Sections;
    using Data.Payments;
    using Data.Security;
    using Editors;
    using UI;

    /// <summary>What the host hands to a plug-in; set by the front before the plug-in starts.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        internal static Action<string> ShutdownHandler;

        public static void Shutdown(string message) => ShutdownHandler?.Invoke(message);
    }

    /// <summary>A class the host creates when it loads the plug-in and disposes when it stops.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception ex);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        IEntitiesResult SubmitChanges(IEditSession session, ICredentials credentials);

        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyDictionary<IStopListEntry, decimal> GetStopListProductsRemainingAmounts();
        IProduct GetProductById(Guid id);
        IEnumerable<IProductGroup> GetProductGroups();

        IEnumerable<IRestaurantSection> GetRestaurantSections();
        IEnumerable<ITable> GetTables();
        ITable GetTableById(Guid id);

        IEnumerable<IClient> SearchClients(string text, ICredentials credentials);
        IEnumerable<IReserve> GetReserves();
        IReserve GetReserveById(Guid id);
        IReserve TryGetReserveById(Guid id);
        IReserve CreateReserve(DateTime estimatedStartTime, string activityType, IClient client, IEnumerable<ITable> tables, ICredentials credentials, Guid id);
        void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve, ICredentials credentials);
        void ChangeReserveReminder(bool shouldRemind, IReserve reserve, ICredentials credentials);
        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve, ICredentials credentials);
        void ChangeReserveDuration(TimeSpan duration, IReserve reserve, ICredentials credentials);
        void ChangeReserveComment(string comment, IReserve reserve, ICredentials credentials);
        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials);
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);
        void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials);

        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        void DeleteOrder(IOrder order, ICredentials credentials);
        IEnumerable<IDiscountCard> GetDiscountCards();
        IEnumerable<IDiscountType> GetDiscountTypes();
        void AddDiscountByCardNumber(string cardNumber, IOrder order, IDiscountCard card, ICredentials credentials);

        void RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder = false);
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);

        void AddErrorMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
    }

    /// <summary>A payment system that the front calls for the payment types bound to its key.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>Names the licence module that the real host checks before it starts the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true) : base(message) => CanRetry = canRetry;
        public bool CanRetry { get; }
    }

    [Serializable]
    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.DataTransferObjects
{
    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    using Data.Common;

    public enum ProductType { Dish, Modifier }

    public interface IProductCategory : IEntity
    {
        string Name { get; }
    }

    public interface IProduct : IEntity
    {
        string Name { get; }
        decimal Price { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers();
        IReadOnlyList<IGroupModifier> GetGroupModifiers();
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
        IEnumerable<IProduct> GetChildProducts();
        IEnumerable<IProductGroup> GetChildGroups();
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        IEnumerable<ISimpleModifier> Items { get; }
    }

    public interface IHierarchicalMenu
    {
        IEnumerable<IProduct> Products { get; }
        IEnumerable<IProductGroup> ProductGroups { get; }
    }

    public interface IStopListEntry
    {
        IProduct Product { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    using Data.Common;

    public interface ITable : IEntity
    {
        int Number { get; }
    }

    public interface IRestaurantSection : IEntity
    {
        string Name { get; }
        IEnumerable<ITable> Tables { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    using Data.Common;
    using Data.Orders;
    using Data.Organization.Sections;

    public enum ReserveStatus { New, Closed }

    public enum ReserveCancelReason { ClientRefused, Other }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IClient : IEntity
    {
        string Name { get; }
        IEnumerable<IPhone> Phones { get; }
    }

    public interface IReserve : IEntity
    {
        IClient Client { get; }
        IEnumerable<ITable> Tables { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        string Comment { get; }
        bool ShouldRemind { get; }
        int GuestsCount { get; }
        ReserveStatus Status { get; }
        IOrder Order { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    using Data.Assortment;
    using Data.Common;
    using Data.Organization.Sections;
    using Data.Payments;

    public enum OrderStatus { New, Closed, Deleted }

    public interface IOrderGuest : IEntity
    {
        string Name { get; }
    }

    public interface IOrderItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IDiscountType : IEntity
    {
        string Name { get; }
    }

    public interface IDiscountCard
    {
        string CardNumber { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        decimal DiscountSum { get; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IEnumerable<ITable> Tables { get; }
        IEnumerable<IOrderGuest> Guests { get; }
        IEnumerable<IOrderItem> Items { get; }
        IEnumerable<IDiscountItem> Discounts { get; }
        IEnumerable<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    using Data.Common;

    public enum PaymentStatus { New, Confirmed, Storned }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : IEntity
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
        bool IsProcessedExternally { get; }
        bool IsPrepay { get; }
    }

    /// <summary>Per payment item storage that the host keeps for its payment system.</summary>
    public interface IPaymentDataContext
    {
        void SetInfoForReports(string cardNumber, string cardType);
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}

namespace Brarovo.Front.Api.Editors
{
    using Data.Assortment;
    using Data.Brd;
    using Data.Common;
    using Data.DataTransferObjects;
    using Data.Orders;
    using Data.Organization.Sections;
    using Data.Payments;
    using Stubs;

    /// <summary>Changes recorded here are applied together by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        IEntityStub<IClient> CreateClient(Guid id, string name, List<PhoneDto> phones);
        IEntityStub<IOrder> CreateOrder(IEnumerable<ITable> tables);
        IEntity AddOrderGuest(string name, IEntity order);
        IEntity AddOrderProductItem(decimal amount, IProduct product, IEntity order, IEntity guest);
        void ChangeOrderItemComment(string comment, IEntity order, IEntity item);
        IEntity AddOrderModifierItem(int amount, IProduct product, IProductGroup group, IEntity order, IEntity item);
        IEntity AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IEntity payment, IOrder order);
        void DeletePaymentItem(IPaymentItem payment, IOrder order);
    }

    /// <summary>The entities that a submit made, found by the stubs that the session returned.</summary>
    public interface IEntitiesResult
    {
        T Get<T>(IEntityStub<T> stub) where T : class, IEntity;
    }
}

namespace Brarovo.Front.Api.Editors.Stubs
{
    using Data.Common;

    /// <summary>An entity that an edit session will make; its id is the new entity's id.</summary>
    public interface IEntityStub<out T> : IEntity where T : IEntity
    {
    }
}
