// Stand-in for the front host's start-up (not the real host): loads a plug-in DLL in an AppDomain of
// its own with the plug-in's .dll.config as its settings, creates its IFrontPlugin class as the host
// does, and takes the cashier's actions as typed commands, one per line (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Stand;

namespace FrontRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Использование: mono FrontRunner.exe <данные ресторана.json> <плагин.dll> [файл настроек]");
                return 2;
            }
            var plugin = Path.GetFullPath(args[1]);
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(plugin),
                ConfigurationFile = args.Length > 2 ? Path.GetFullPath(args[2]) : plugin + ".config"
            };
            var domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(plugin), null, setup);
            var session = (Session)domain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(Session).FullName);
            return session.Run(Path.GetFullPath(args[0]), plugin);
        }
    }

    /// <summary>The host's part, run inside the plug-in's AppDomain.</summary>
    public class Session : MarshalByRefObject
    {
        Front front;
        IFrontPlugin plugin;

        public Front Front => front;

        public int Run(string dataFile, string pluginFile)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var error = Start(dataFile, Assembly.LoadFrom(pluginFile), AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            if (error != null)
            {
                Console.WriteLine($"[хост] {error}");
                return 1;
            }
            Console.WriteLine("[хост] команды: help");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Execute(line);
            Stop();
            return 0;
        }

        /// <summary>Starts the plug-in on the front made from the data file; returns why it did not start, or null.</summary>
        public string Start(string dataFile, Assembly assembly, string configFile)
        {
            front = Front.Load(dataFile, Path.Combine(Environment.CurrentDirectory, "PluginData", assembly.GetName().Name));
            Front.ApplySettings(assembly, configFile);
            var type = assembly.GetTypes().First(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IFrontPlugin)));
            try
            {
                // Mono compiles the constructor before the class is initialised; running the static
                // constructor first lets a resolver that it hooks serve the constructor's references.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                plugin = (IFrontPlugin)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException ex)
            {
                return $"плагин не запущен: {ex.InnerException?.Message}";
            }
            if (front.ShutdownMessage != null)
                return "плагин остановлен";
            Console.WriteLine($"[хост] плагин {type.FullName} запущен");
            return null;
        }

        public void Stop()
        {
            plugin.Dispose();
            Console.WriteLine("[хост] плагин выгружен");
        }

        /// <summary>Runs one typed command; a failure is printed, not thrown.</summary>
        public void Execute(string line)
        {
            try
            {
                Execute(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ошибка] {ex.Message}");
            }
        }

        static string Rest(string[] words, int from) => string.Join(" ", words.Skip(from));

        Order FindOrder(string number) => front.Data.Orders.First(o => o.Number == int.Parse(number));

        PaymentType FindPaymentType(string name) => front.Data.PaymentTypes.FirstOrDefault(t => t.Name == name) ?? throw new Exception($"Нет типа оплаты '{name}'");

        IPaymentProcessor Processor(PaymentType type) =>
            type.PaymentSystemKey != null && front.PaymentSystems.TryGetValue(type.PaymentSystemKey, out var processor) ? processor : null;

        void Execute(string[] w)
        {
            if (w.Length == 0)
                return;
            var cashier = front.Cashier;
            switch (w[0])
            {
                case "help":
                    Console.WriteLine("order <стол> | add <заказ> <кол-во> <блюдо> | discount <заказ> <скидка> | payment <заказ> <сумма|rest> <тип оплаты> | edit <заказ> <тип оплаты>\n"
                        + "pay <заказ> [silent] | prepay <заказ> <сумма> <тип оплаты> | delete <заказ> <тип оплаты> | return <заказ> [silent] | cancel <заказ> [silent] | refund <сумма> <тип оплаты>\n"
                        + "buttons | press <номер> | closeshift | reserve <номер> comment|guests|remind|minutes <значение> | orders | reserves | clients | wait <секунд> | quit");
                    break;
                case "order":
                    var session = front.CreateEditSession();
                    var table = front.GetTables().First(t => t.Number == int.Parse(w[1]));
                    var stub = session.CreateOrder(new[] { table });
                    Console.WriteLine($"[хост] заказ #{front.SubmitChanges(session, cashier).Get(stub).Number}");
                    break;
                case "add":
                    var name = Rest(w, 3);
                    var product = front.Data.Products.FirstOrDefault(p => p.Name == name) ?? throw new Exception($"Нет блюда '{name}'");
                    var add = front.CreateEditSession();
                    add.AddOrderProductItem(decimal.Parse(w[2]), product, FindOrder(w[1]), null);
                    front.SubmitChanges(add, cashier);
                    break;
                case "discount":
                    var order = FindOrder(w[1]);
                    order.Discounts.Add(new DiscountItem { DiscountType = front.Data.DiscountTypes.First(d => d.Name == Rest(w, 2)), Order = order });
                    break;
                case "payment":
                case "prepay":
                    order = FindOrder(w[1]);
                    var type = FindPaymentType(Rest(w, 3));
                    var sum = w[2] == "rest" ? order.ResultSum - order.Payments.Sum(p => p.Sum) : decimal.Parse(w[2]);
                    var before = order.Snapshot();
                    var pay = front.CreateEditSession();
                    pay.AddPaymentItem(sum, null, type, order);
                    front.SubmitChanges(pay, cashier);
                    var payment = order.Payments.Last();
                    payment.IsPrepay = w[0] == "prepay";
                    if (payment.IsPrepay)
                        Pay(order, payment, false);
                    else
                        Processor(type)?.OnPaymentAdded(before, payment, cashier, front, front, front, payment);
                    break;
                case "edit":
                    order = FindOrder(w[1]);
                    payment = order.Payments.First(p => p.Type.Name == Rest(w, 2));
                    Console.WriteLine(Processor(payment.Type)?.OnPreliminaryPaymentEditing(order, payment, cashier, front, front, front, payment) == false ? "[хост] изменение оплаты запрещено" : "[хост] оплату можно изменить");
                    break;
                case "pay":
                    order = FindOrder(w[1]);
                    foreach (var item in order.Payments.Where(p => p.Status == PaymentStatus.New).ToList())
                        Pay(order, item, w.Length > 2 && w[2] == "silent");
                    if (order.Payments.All(p => p.Status == PaymentStatus.Confirmed) && order.Payments.Sum(p => p.Sum) >= order.ResultSum)
                        order.Status = Brarovo.Front.Api.Data.Orders.OrderStatus.Closed;
                    break;
                case "delete":
                    order = FindOrder(w[1]);
                    payment = order.Payments.First(p => p.Type.Name == Rest(w, 2));
                    Processor(payment.Type)?.OnPaymentDeleting(order, payment, cashier, front, front, front, payment);
                    order.Payments.Remove(payment);
                    break;
                case "return":
                case "cancel":
                    order = FindOrder(w[1]);
                    var silent = w.Length > 2 && w[2] == "silent";
                    foreach (var item in order.Payments.Where(p => p.Status == PaymentStatus.Confirmed))
                    {
                        var processor = Processor(item.Type);
                        if (w[0] == "return" && silent)
                            processor?.ReturnPaymentSilently(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, cashier, front, item);
                        else if (w[0] == "return")
                            processor?.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, cashier, front, front, item);
                        else if (silent)
                            processor?.EmergencyCancelPaymentSilently(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, cashier, front, item);
                        else
                            processor?.EmergencyCancelPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, cashier, front, front, item);
                        item.Status = PaymentStatus.Storned;
                    }
                    break;
                case "refund":
                    type = FindPaymentType(Rest(w, 2));
                    Processor(type).ReturnPaymentWithoutOrder(decimal.Parse(w[1]), null, type.Id, null, cashier, front, front);
                    Console.WriteLine($"[хост] возврат {w[1]} выполнен");
                    break;
                case "buttons":
                    for (var i = 0; i < front.PluginButtons.Count; i++)
                        Console.WriteLine($"  {i}: {front.PluginButtons[i].caption}");
                    break;
                case "press":
                    front.PluginButtons[int.Parse(w[1])].callback((front, front));
                    break;
                case "closeshift":
                    front.CloseShift();
                    Console.WriteLine("[хост] смена закрыта");
                    break;
                case "reserve":
                    var reserve = front.Data.Reserves[int.Parse(w[1]) - 1];
                    var value = Rest(w, 3);
                    if (w[2] == "comment") reserve.Comment = value;
                    else if (w[2] == "guests") reserve.GuestsCount = int.Parse(value);
                    else if (w[2] == "remind") reserve.ShouldRemind = bool.Parse(value);
                    else if (w[2] == "minutes") reserve.Duration = TimeSpan.FromMinutes(int.Parse(value));
                    else throw new Exception($"Неизвестное поле '{w[2]}'");
                    front.NotifyReserveChanged(reserve);
                    break;
                case "orders":
                    foreach (var o in front.Data.Orders)
                    {
                        Console.WriteLine($"#{o.Number} столы {string.Join(",", o.Tables.Select(t => t.Number))} {o.Status} гость {string.Join(",", o.Guests.Select(g => g.Name))} сумма {o.ResultSum:0.00}");
                        foreach (var i in o.Items.Where(i => !i.Deleted))
                            Console.WriteLine($"   {i.Product.Name} x{i.Amount} = {i.ResultSum:0.00}{(i.Comment != null ? " «" + i.Comment.Comment + "»" : "")}{string.Concat(i.Modifiers.Select(m => $" +{m.Product.Name} x{m.Amount}"))}");
                        foreach (var d in o.Discounts)
                            Console.WriteLine($"   скидка {d.DiscountType.Name} -{d.DiscountSum:0.00}");
                        foreach (var p in o.Payments)
                            Console.WriteLine($"   оплата {p.Type.Name} {p.Sum:0.00} {p.Status}{(p.IsPrepay ? " предоплата" : "")} {p.ReportInfo}");
                    }
                    break;
                case "reserves":
                    for (var i = 0; i < front.Data.Reserves.Count; i++)
                    {
                        var r = front.Data.Reserves[i];
                        Console.WriteLine($"{i + 1}: {r.Id} {r.Status}{(r.CancelReason != null ? " (" + r.CancelReason + ")" : "")} {r.Client.Name} столы {string.Join(",", r.Tables.Select(t => t.Number))} {r.EstimatedStartTime:yyyy-MM-dd HH:mm} {r.Duration.TotalMinutes} мин гостей {r.GuestsCount} напомнить {r.ShouldRemind} «{r.Comment}» заказ {r.Order?.Number}");
                    }
                    break;
                case "clients":
                    foreach (var c in front.Data.Clients)
                        Console.WriteLine($"{c.Id} {c.Name} {string.Join(",", c.Phones.Select(p => p.Value + (p.IsMain ? "*" : "")))}");
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(w[1])));
                    break;
                default:
                    Console.WriteLine("Неизвестная команда; help — список команд");
                    break;
            }
        }

        void Pay(Order order, Payment payment, bool silent)
        {
            var processor = Processor(payment.Type);
            try
            {
                if (silent && processor != null)
                {
                    if (!processor.CanPaySilently(payment.Sum, order.Id, payment.Type.Id, payment))
                        throw new Exception("Тихая оплата невозможна");
                    processor.PaySilently(payment.Sum, order, payment, Guid.NewGuid(), null, front.Cashier, front, payment);
                }
                else if (processor != null)
                {
                    processor.CollectData(order.Id, payment.Type.Id, front.Cashier, front, front, payment);
                    processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), null, front.Cashier, front, front, front, payment);
                }
                payment.Status = PaymentStatus.Confirmed;
                Console.WriteLine($"[хост] оплата {payment.Type.Name} {payment.Sum:0.00} проведена");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[хост] оплата {payment.Type.Name} {payment.Sum:0.00} не проведена: {ex.Message}");
            }
        }
    }
}
