// Stand-in for the front host itself: a plain in-memory front behind the plug-in API (not the real
// host). Restaurant data comes from a JSON file; edit sessions apply their changes on SubmitChanges;
// notifications, the log, the printer and the chooser work on the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stand
{
    /// <summary>The restaurant's data as the JSON file holds it; entities refer to each other by id.</summary>
    public class FrontData
    {
        public string Cashier { get; set; } = "Кассир";
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Category> Categories { get; set; } = new List<Category>();
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<Product> Products { get; set; } = new List<Product>();
        public Dictionary<Guid, decimal> StopList { get; set; } = new Dictionary<Guid, decimal>();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<Reserve> Reserves { get; set; } = new List<Reserve>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<DiscountCard> DiscountCards { get; set; } = new List<DiscountCard>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<Order> Orders { get; set; } = new List<Order>();
    }

    public class Entity : IEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class Stub<T> : Entity, IEntityStub<T> where T : IEntity
    {
    }

    public class Table : Entity, ITable
    {
        public int Number { get; set; }
    }

    public class Section : Entity, IRestaurantSection
    {
        public string Name { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        IEnumerable<ITable> IRestaurantSection.Tables => Tables;
    }

    public class Category : Entity, IProductCategory
    {
        public string Name { get; set; }
    }

    public class Group : Entity, IProductGroup
    {
        public string Name { get; set; }
        public Guid? ParentId { get; set; }
        public IEnumerable<IProduct> GetChildProducts() => Front.Current.Data.Products.Where(p => p.GroupId == Id);
        public IEnumerable<IProductGroup> GetChildGroups() => Front.Current.Data.Groups.Where(g => g.ParentId == Id);
    }

    public class Modifier : ISimpleModifier
    {
        public Guid ProductId { get; set; }
        public int Min { get; set; }
        public int Max { get; set; } = 1;
        public IProduct Product => Front.Current.GetProductById(ProductId);
        public int MinimumAmount => Min;
        public int MaximumAmount => Max;
    }

    public class GroupModifier : IGroupModifier
    {
        public Guid GroupId { get; set; }
        public int Min { get; set; }
        public int Max { get; set; } = 1;
        public List<Modifier> Items { get; set; } = new List<Modifier>();
        public IProductGroup ProductGroup => Front.Current.Data.Groups.First(g => g.Id == GroupId);
        public int MinimumAmount => Min;
        public int MaximumAmount => Max;
        IEnumerable<ISimpleModifier> IGroupModifier.Items => Items;
    }

    public class Product : Entity, IProduct
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        public ProductType Type { get; set; }
        public Guid? GroupId { get; set; }
        public Guid? CategoryId { get; set; }
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();
        public List<GroupModifier> GroupModifiers { get; set; } = new List<GroupModifier>();
        public IProductCategory Category => Front.Current.Data.Categories.FirstOrDefault(c => c.Id == CategoryId);
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers() => Modifiers;
        public IReadOnlyList<IGroupModifier> GetGroupModifiers() => GroupModifiers;
    }

    public class StopListEntry : IStopListEntry
    {
        public IProduct Product { get; set; }
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : Entity, IClient
    {
        public string Name { get; set; }
        public List<Phone> Phones { get; set; } = new List<Phone>();
        IEnumerable<IPhone> IClient.Phones => Phones;
    }

    public class Reserve : Entity, IReserve
    {
        public Guid ClientId { get; set; }
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromHours(2);
        public string Comment { get; set; }
        public bool ShouldRemind { get; set; }
        public int GuestsCount { get; set; } = 2;
        public ReserveStatus Status { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public string ActivityType { get; set; }
        public Guid? OrderId { get; set; }
        public IClient Client => Front.Current.Data.Clients.First(c => c.Id == ClientId);
        public IEnumerable<ITable> Tables => TableIds.Select(Front.Current.GetTableById).ToList();
        public IOrder Order => OrderId.HasValue ? Front.Current.TryGetOrderById(OrderId.Value) : null;
    }

    public class DiscountType : Entity, IDiscountType
    {
        public string Name { get; set; }
        public decimal Percent { get; set; }
    }

    public class DiscountCard : IDiscountCard
    {
        public string CardNumber { get; set; }
        public Guid DiscountTypeId { get; set; }
    }

    public class PaymentType : Entity, IPaymentType
    {
        public string Name { get; set; }
        /// <summary>The key of the plug-in payment system that serves this type; empty for cash.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class Guest : Entity, IOrderGuest
    {
        public string Name { get; set; }
    }

    public class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
    }

    public class ModifierItem : Entity, IOrderModifierItem
    {
        public Product Product { get; set; }
        public Guid? GroupId { get; set; }
        /// <summary>Amount per portion of the item it belongs to.</summary>
        public decimal Amount { get; set; }
        public decimal Price => Product.Price;
        [JsonIgnore]
        public ProductItem Parent { get; set; }
        public decimal ResultSum => Price * Amount * Parent.Amount;
        IProduct IOrderModifierItem.Product => Product;
    }

    public class ProductItem : Entity, IOrderProductItem
    {
        public Product Product { get; set; }
        public Guid? GuestId { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public ItemComment Comment { get; set; }
        public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();
        public decimal Price => Product.Price;
        public decimal ResultSum => Price * Amount + Modifiers.Sum(m => m.ResultSum);
        IProduct IOrderProductItem.Product => Product;
        IOrderItemComment IOrderProductItem.Comment => Comment;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class DiscountItem : IDiscountItem, IAppliedDiscountItem
    {
        public DiscountType DiscountType { get; set; }
        public string CardNumber { get; set; }
        [JsonIgnore]
        public Order Order { get; set; }
        public decimal DiscountSum => Math.Round(Order.ItemsSum * DiscountType.Percent / 100, 2);
        IDiscountType IDiscountItem.DiscountType => DiscountType;
    }

    /// <summary>A payment on an order; it is also the data context that its payment system keeps.</summary>
    public class Payment : Entity, IPaymentItem, IPaymentDataContext
    {
        public decimal Sum { get; set; }
        public decimal MinSum { get; set; }
        public decimal MaxSum { get; set; }
        public PaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsPrepay { get; set; }
        public string RollbackData { get; set; }
        public string ReportInfo { get; set; }
        IPaymentType IPaymentItem.Type => Type;

        public void SetInfoForReports(string cardNumber, string cardType) => ReportInfo = $"{cardType} {cardNumber}";
        public void SetRollbackData<T>(T data) => RollbackData = JsonConvert.SerializeObject(data);
        public T GetRollbackData<T>() => RollbackData == null ? default(T) : JsonConvert.DeserializeObject<T>(RollbackData);
    }

    public class Order : Entity, IOrder
    {
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public List<Guest> Guests { get; set; } = new List<Guest>();
        public List<ProductItem> Items { get; set; } = new List<ProductItem>();
        public List<DiscountItem> Discounts { get; set; } = new List<DiscountItem>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
        public decimal ItemsSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        public decimal ResultSum => ItemsSum - Discounts.Sum(d => d.DiscountSum);
        public IEnumerable<ITable> Tables => TableIds.Select(Front.Current.GetTableById).ToList();
        IEnumerable<IOrderGuest> IOrder.Guests => Guests;
        IEnumerable<IOrderItem> IOrder.Items => Items;
        IEnumerable<IDiscountItem> IOrder.Discounts => Discounts;
        public IEnumerable<IAppliedDiscountItem> AppliedDiscounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

        /// <summary>The order as it stands now, kept apart from later changes of its payments.</summary>
        public Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Payments = Payments.ToList();
            return copy;
        }
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
    }

    /// <summary>Changes recorded in order; SubmitChanges runs them against the front.</summary>
    public class EditSession : IEditSession
    {
        internal readonly List<Action<Dictionary<Guid, IEntity>>> Changes = new List<Action<Dictionary<Guid, IEntity>>>();
        Front F => Front.Current;

        T Record<T>(T stub, Action<Dictionary<Guid, IEntity>> change)
        {
            Changes.Add(change);
            return stub;
        }

        public IEntityStub<IClient> CreateClient(Guid id, string name, List<PhoneDto> phones) =>
            Record(new Stub<IClient> { Id = id }, made =>
            {
                var client = new Client { Id = id, Name = name, Phones = phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList() };
                F.Data.Clients.Add(client);
                made[id] = client;
            });

        public IEntityStub<IOrder> CreateOrder(IEnumerable<ITable> tables)
        {
            var stub = new Stub<IOrder>();
            return Record(stub, made =>
            {
                var order = new Order { Id = stub.Id, Number = F.Data.Orders.Count + 1, TableIds = (tables ?? new ITable[0]).Select(t => t.Id).ToList() };
                F.Data.Orders.Add(order);
                made[order.Id] = order;
            });
        }

        public IEntity AddOrderGuest(string name, IEntity order)
        {
            var stub = new Entity();
            return Record(stub, made => F.FindOrder(order).Guests.Add(new Guest { Id = stub.Id, Name = name }));
        }

        public IEntity AddOrderProductItem(decimal amount, IProduct product, IEntity order, IEntity guest)
        {
            var stub = new Entity();
            return Record(stub, made =>
            {
                if (F.Data.StopList.TryGetValue(product.Id, out var remaining) && remaining < amount)
                    throw new InvalidOperationException($"Блюдо «{product.Name}» в стоп-листе: осталось {remaining}");
                F.FindOrder(order).Items.Add(new ProductItem { Id = stub.Id, Product = (Product)product, Amount = amount, GuestId = guest?.Id });
            });
        }

        public void ChangeOrderItemComment(string comment, IEntity order, IEntity item) =>
            Record(item, made => F.FindItem(order, item).Comment = new ItemComment { Comment = comment });

        public IEntity AddOrderModifierItem(int amount, IProduct product, IProductGroup group, IEntity order, IEntity item)
        {
            var stub = new Entity();
            return Record(stub, made =>
            {
                var parent = F.FindItem(order, item);
                parent.Modifiers.Add(new ModifierItem { Id = stub.Id, Product = (Product)product, GroupId = group?.Id, Amount = amount, Parent = parent });
            });
        }

        public IEntity AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order)
        {
            var stub = new Entity();
            return Record(stub, made => F.FindOrder(order).Payments.Add(new Payment { Id = stub.Id, Sum = sum, MaxSum = sum, Type = (PaymentType)type }));
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IEntity payment, IOrder order) =>
            Record(payment, made =>
            {
                var item = F.FindOrder(order).Payments.First(p => p.Id == payment.Id);
                item.Sum = sum;
                item.MinSum = minSum;
                item.MaxSum = maxSum;
            });

        public void DeletePaymentItem(IPaymentItem payment, IOrder order) =>
            Record(payment, made => F.FindOrder(order).Payments.RemoveAll(p => p.Id == payment.Id));
    }

    class EntitiesResult : IEntitiesResult
    {
        internal readonly Dictionary<Guid, IEntity> Made = new Dictionary<Guid, IEntity>();
        public T Get<T>(IEntityStub<T> stub) where T : class, IEntity => Made.TryGetValue(stub.Id, out var entity) ? (T)entity : null;
    }

    /// <summary>The in-memory front: the operations, notifications, log, printer and chooser that a plug-in sees.</summary>
    public class Front : IOperationService, INotificationService, ILog, IIntegrationService, IReceiptPrinter, IViewManager
    {
        public static Front Current { get; private set; }

        public FrontData Data { get; }
        public User Cashier { get; }
        public string DataDirectory { get; set; }
        public string ShutdownMessage { get; private set; }
        public readonly Dictionary<string, IPaymentProcessor> PaymentSystems = new Dictionary<string, IPaymentProcessor>();
        public readonly List<(string caption, Action<(IViewManager, IReceiptPrinter)> callback)> PluginButtons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        readonly Subject<EntityChangedEventArgs<IReserve>> reserveChanged = new Subject<EntityChangedEventArgs<IReserve>>();
        readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();

        /// <summary>Makes the front from its data and hands it to the plug-ins through PluginContext.</summary>
        public Front(FrontData data, string dataDirectory)
        {
            Data = data;
            Cashier = new User { Name = data.Cashier };
            DataDirectory = dataDirectory;
            Current = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownHandler = message =>
            {
                ShutdownMessage = message;
                Console.WriteLine($"[хост] Shutdown: {message}");
            };
        }

        public static Front Load(string jsonFile, string dataDirectory) =>
            new Front(JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(jsonFile)), dataDirectory);

        /// <summary>
        /// Gives the plug-in's settings classes the values of its own config file. Under Mono the
        /// settings provider reads the entry assembly's config, not the AppDomain's, so the host's
        /// part does it here.
        /// </summary>
        public static void ApplySettings(Assembly plugin, string configFile)
        {
            var config = XDocument.Load(configFile).Root.Element("applicationSettings");
            foreach (var section in config?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var settings = (ApplicationSettingsBase)plugin.GetType(section.Name.LocalName).GetProperty("Default").GetValue(null);
                foreach (var setting in section.Elements("setting"))
                {
                    var property = settings.Properties[setting.Attribute("name").Value];
                    settings[property.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Element("value").Value);
                }
            }
        }

        internal Order FindOrder(IEntity order) => Data.Orders.First(o => o.Id == order.Id);
        internal ProductItem FindItem(IEntity order, IEntity item) => FindOrder(order).Items.First(i => i.Id == item.Id);

        Reserve FindReserve(IReserve reserve) => Data.Reserves.First(r => r.Id == reserve.Id);

        void ChangeReserve(IReserve reserve, Action<Reserve> change)
        {
            var found = FindReserve(reserve);
            change(found);
            NotifyReserveChanged(found);
        }

        public void NotifyReserveChanged(Reserve reserve) => reserveChanged.OnNext(new EntityChangedEventArgs<IReserve>(reserve));

        public void CloseShift() => cafeSessionClosing.OnNext((this, this));

        #region IOperationService

        public ICredentials AuthenticateByPin(string pin) => Cashier;

        public IEditSession CreateEditSession() => new EditSession();

        public IEntitiesResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var result = new EntitiesResult();
            foreach (var change in ((EditSession)session).Changes)
                change(result.Made);
            return result;
        }

        public IHierarchicalMenu GetHierarchicalMenu() => new Menu
        {
            Products = Data.Products.Where(p => p.GroupId == null).ToList(),
            ProductGroups = Data.Groups.Where(g => g.ParentId == null).ToList()
        };

        class Menu : IHierarchicalMenu
        {
            public IEnumerable<IProduct> Products { get; set; }
            public IEnumerable<IProductGroup> ProductGroups { get; set; }
        }

        public IReadOnlyDictionary<IStopListEntry, decimal> GetStopListProductsRemainingAmounts() =>
            Data.StopList.ToDictionary(s => (IStopListEntry)new StopListEntry { Product = GetProductById(s.Key) }, s => s.Value);

        public IProduct GetProductById(Guid id) => Data.Products.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException($"Продукт {id} не найден");

        public IEnumerable<IProductGroup> GetProductGroups() => Data.Groups;

        public IEnumerable<IRestaurantSection> GetRestaurantSections() => Data.Sections;

        public IEnumerable<ITable> GetTables() => Data.Sections.SelectMany(s => s.Tables);

        public ITable GetTableById(Guid id) => GetTables().FirstOrDefault(t => t.Id == id) ?? throw new InvalidOperationException($"Стол {id} не найден");

        public IEnumerable<IClient> SearchClients(string text, ICredentials credentials) =>
            Data.Clients.Where(c => (c.Name ?? "").Contains(text) || c.Phones.Any(p => (p.Value ?? "").Contains(text)));

        public IEnumerable<IReserve> GetReserves() => Data.Reserves;

        public IReserve GetReserveById(Guid id) => TryGetReserveById(id) ?? throw new InvalidOperationException($"Резерв {id} не найден");

        public IReserve TryGetReserveById(Guid id) => Data.Reserves.FirstOrDefault(r => r.Id == id);

        public IReserve CreateReserve(DateTime estimatedStartTime, string activityType, IClient client, IEnumerable<ITable> tables, ICredentials credentials, Guid id)
        {
            var reserve = new Reserve { Id = id, EstimatedStartTime = estimatedStartTime, ActivityType = activityType, ClientId = client.Id, TableIds = tables.Select(t => t.Id).ToList() };
            Data.Reserves.Add(reserve);
            NotifyReserveChanged(reserve);
            return reserve;
        }

        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.TableIds = tables.Select(t => t.Id).ToList());

        public void ChangeReserveReminder(bool shouldRemind, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.ShouldRemind = shouldRemind);

        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.EstimatedStartTime = estimatedStartTime);

        public void ChangeReserveDuration(TimeSpan duration, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.Duration = duration);

        public void ChangeReserveComment(string comment, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.Comment = comment);

        public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials) => ChangeReserve(reserve, r => r.GuestsCount = guestsCount);

        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials) => ChangeReserve(reserve, r =>
        {
            r.Status = ReserveStatus.Closed;
            r.CancelReason = reason;
        });

        public void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials) => ChangeReserve(reserve, r => r.OrderId = order.Id);

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"Заказ {id} не найден");

        public IOrder TryGetOrderById(Guid id) => Data.Orders.FirstOrDefault(o => o.Id == id);

        public void DeleteOrder(IOrder order, ICredentials credentials) => FindOrder(order).Status = OrderStatus.Deleted;

        public IEnumerable<IDiscountCard> GetDiscountCards() => Data.DiscountCards;

        public IEnumerable<IDiscountType> GetDiscountTypes() => Data.DiscountTypes;

        public void AddDiscountByCardNumber(string cardNumber, IOrder order, IDiscountCard card, ICredentials credentials)
        {
            var found = FindOrder(order);
            var type = Data.DiscountTypes.First(t => t.Id == ((DiscountCard)card).DiscountTypeId);
            found.Discounts.Add(new DiscountItem { DiscountType = type, CardNumber = cardNumber, Order = found });
        }

        public void RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder = false)
        {
            if (PaymentSystems.ContainsKey(processor.PaymentSystemKey))
                throw new PaymentSystemRegistrationException($"Платёжная система '{processor.PaymentSystemKey}' уже зарегистрирована");
            PaymentSystems[processor.PaymentSystemKey] = processor;
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => Data.PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey);

        public void AddErrorMessage(string message, string title) => Console.WriteLine($"[ошибка] {title}: {message}");

        public void AddWarningMessage(string message, string title) => Console.WriteLine($"[предупреждение] {title}: {message}");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var button = (caption, new Action<(IViewManager, IReceiptPrinter)>(v => callback(v)));
            PluginButtons.Add(button);
            return Disposable.Create(() => PluginButtons.Remove(button));
        }

        #endregion

        #region INotificationService, IIntegrationService

        public IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged => reserveChanged;

        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => cafeSessionClosing;

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(DataDirectory);
            return DataDirectory;
        }

        #endregion

        #region ILog, IReceiptPrinter, IViewManager

        public void Info(string message) => Console.WriteLine($"[лог] INFO {message}");

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Warn(string message) => Console.WriteLine($"[лог] WARN {message}");

        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));

        public void Error(string message) => Console.WriteLine($"[лог] ERROR {message}");

        public void Error(string message, Exception ex) => Error($"{message}: {ex}");

        /// <summary>The slip's text, a line for each np element and a dashed line for each page cut.</summary>
        public static string SlipText(XElement doc)
        {
            var text = new StringBuilder();
            foreach (var node in doc.Nodes())
            {
                if (node is XText t)
                    text.Append(t.Value);
                else if (((XElement)node).Name == "pagecut")
                    text.AppendLine("--------------------------------");
                else
                    text.AppendLine();
            }
            return text.ToString();
        }

        public void Print(ReceiptSlip slip) => Console.Write("[принтер]\n" + SlipText(slip.Doc));

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Console.WriteLine($"[выбор] {title}");
            for (var i = 0; i < items.Count; i++)
                Console.WriteLine($"  {i}: {items[i]}");
            return int.TryParse(Console.ReadLine(), out var chosen) ? chosen : -1;
        }

        #endregion
    }
}
