/*
 * Connects the point of sale to a remote server by polling it for commands, running them through
 * PluginContext.Operations and posting the results back. A background loop downloads a batch of
 * actions every 15 seconds, and HandleAction turns each one into a result Action. ProcessActions
 * collects those results and SendActions uploads them as one JSON request. At startup, tables, the
 * stop list and the menu are pushed without being asked for, and a ReserveWatcher pushes a
 * reserveChanged action whenever the front reports a reserve change. The polling loop and
 * SendActions share one WebClient and serialize their use of it through lock_obj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.V5;
using Brarovo.Front.Api.V5.Attributes.JetBrains;
using Brarovo.Front.Api.V5.Data.Assortment;
using Brarovo.Front.Api.V5.Data.Orders;
using Brarovo.Front.Api.V5.Data.Brd;
using System.Globalization;
using Brarovo.Front.Api.V5.Extensions;
using Brarovo.Front.Api.V5.Data.Organization.Sections;
using Brarovo.Front.Api.V5.Attributes;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Brarovo.Front.Api.V5.Data.Common;
using Brarovo.Front.Api.V5.Editors;
using Brarovo.Front.Api.V5.Data.Security;
using Brarovo.Front.Api.V5.Data.DataTransferObjects;
using System.Text;

namespace Brarovo.Front.Api.SylaVia
{
    [PluginLicenseModuleId(21016318)]
    public class SylaVia : IFrontPlugin
    {
        /// <summary>
        /// Holds the front notification subscriptions; Dispose pops them in reverse order of
        /// subscription.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        public void Dispose()
        {
            // Unsubscribes before cancelling so no further reserve notifications try to send
            // through the WebClient disposed below.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            // The polling loop only checks this token at the top of each iteration, so it stops
            // after its current 15-second sleep ends.
            source.Cancel();
            wc.Dispose();
        }

        CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// Shared by HandleRequests for downloads and SendActions for uploads, so every use goes
        /// through lock_obj.
        /// </summary>
        WebClient wc = new WebClient();
        object lock_obj = new object();
        /// <summary>
        /// Starts the polling task and the reserve subscription; any exception is logged and not
        /// rethrown, so construction itself never fails.
        /// </summary>
        public SylaVia()
        {
            PluginContext.Log.Info("SylaVia Initialization started.");
            try
            {
                // Runs the polling loop on the thread pool without awaiting it, so the constructor
                // returns immediately.
                Task.Run(() => HandleRequests(source.Token), source.Token);

                // Each reported reserve state is wrapped in an unsolicited reserveChanged action
                // with a fresh id, since it answers no server request, and is sent right away.
                var reserveWatcher = new ReserveWatcher((st => {
                    SendActions(new List<Action>() {
                        new Action() {
                            action = "reserveChanged",
                            data = JObject.FromObject(st),
                            success = true,
                            id = Guid.NewGuid()
                        }
                    });
                }));
                subscriptions.Push(PluginContext.Notifications.ReserveChanged.Subscribe(reserveWatcher));
            }
            catch (WebException e)
            {
                // Logs the body of the server's error response rather than only the exception
                // text.
                string response = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                PluginContext.Log.Error(response);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Builds the reply for one server command; the request id is copied into the result so the
        /// server can match replies to requests.
        /// </summary>
        public Action HandleAction(RequestAction act)
        {
            // Starts as a success; individual branches clear success or set error_message as
            // needed.
            Action result = new Action();
            result.success = true;
            result.id = act.id;
            try
            {
                switch (act.action)
                {
                    case "getMenu":
                        var menu = PluginContext.Operations.GetHierarchicalMenu();
                        // The root call takes the products that have no category plus the menu's
                        // product groups; GetMenuGroup then recurses into each group.
                        var group = GetMenuGroup(menu.Products.Where(a => a.Category == null).ToList(), menu.ProductGroups.ToList());
                        result.data = JObject.FromObject(group); break;
                    case "getStopList":
                        var stoplist = PluginContext.Operations.GetProductsRemainingAmounts();
                        // When there are no remainders, data stays unset while success stays true.
                        if (stoplist != null && stoplist.Count > 0)
                        {
                            var stop_list = new List<object>();
                            foreach (var stl in stoplist)
                                stop_list.Add(new { id = stl.Key?.Id.ToString() ?? "", amount = stl.Value.ToString(CultureInfo.InvariantCulture) });

                            result.data = JToken.FromObject(stop_list);
                        }
                        break;
                    case "getTables":
                        // The reply is tagged sendTables rather than echoing the request name.
                        result.action = "sendTables";
                        var sections = PluginContext.Operations.GetRestaurantSections();
                        List<Section> sections_result = new List<Section>();
                        foreach (var section in sections)
                            sections_result.Add(new Section()
                            {
                                id = section.Id,
                                name = section.Name,
                                tables = section.Tables.ToList().ToTables()
                            });
                        result.data = JObject.FromObject(new
                        {
                            sections = sections_result
                        });
                        result.success = true; break;
                    case "getReserves":
                        result.action = "sendReserves";
                        // Closed reserves are left out of the listing.
                        var reserves = PluginContext.Operations.GetReserves().Where(a => a.Status != ReserveStatus.Closed);
                        // With no open reserves the reply is marked failed but still carries an
                        // empty reserves array, so the receiver gets the same data shape either
                        // way.
                        if (reserves.Count() == 0)
                        {
                            result.success = false;
                            result.error_message = "Нет резервов";
                            result.data = JObject.FromObject(new
                            {
                                reserves = new Reserve[] { }
                            });
                            break;
                        }
                        var reserves_result = reserves.Select(a => a.ToReserve());
                        result.success = true;
                        result.data = JObject.FromObject(new
                        {
                            reserves = reserves_result
                        });
                        break;
                    case "reserveChanged":
                        result.action = "reserveChanged";
                        var reserve = act.data.ToObject<Reserve>();
                        // Searches with empty text over the phone fields, then takes the first
                        // client with a phone whose value equals the reserve phone exactly, so
                        // differently formatted numbers do not match.
                        var client = PluginContext.Operations.SearchClients("", Brarovo.Front.Api.V5.Data.Search.SearchType.AnyMatch, Brarovo.Front.Api.V5.Data.Search.ClientFields.Phone | Brarovo.Front.Api.V5.Data.Search.ClientFields.MainPhone | Brarovo.Front.Api.V5.Data.Search.ClientFields.MobilePhone | Brarovo.Front.Api.V5.Data.Search.ClientFields.Phones).FirstOrDefault(a => a.Phones.ToList().Exists(b => b.Value == reserve.phone));
                        if (client == null)
                        {
                            // When no client matches, one is created with the reserve phone as its
                            // main number and a default name when client_name is null.
                            var session = PluginContext.Operations.CreateEditSession();
                            var stub = session.CreateClient(Guid.NewGuid(), reserve.client_name ?? "Гость", new List<PhoneDto>() { new PhoneDto() { PhoneValue = reserve.phone, IsMain = true } });
                            // Changes are submitted under the PIN from settings, and Get(stub)
                            // resolves the client that was actually created from the placeholder.
                            client = PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code), session).Get(stub);
                        }
                        IReserve iiko_reserve = null;
                        // A null or empty id means a new reserve. When reserve.tables is null the
                        // comparison with true fails for every table, so the reserve is created
                        // with no tables.
                        if (reserve.iiko_reserve_id == null || reserve.iiko_reserve_id == Guid.Empty)
                            iiko_reserve = PluginContext.Operations.CreateReserve(reserve.started_time, client, PluginContext.Operations.GetTables().Where(a => reserve.tables?.Exists(b => b.id == a.Id) == true).ToList(), PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                        else
                        {
                            // An unknown id throws, and the outer catch turns that into a failed
                            // reply.
                            iiko_reserve = PluginContext.Operations.TryGetReserveById((Guid)reserve.iiko_reserve_id);
                            if (iiko_reserve == null) throw new Exception("Reserve not found");
                            #region изменение конфига брони, где возможно.
                            // Tables, reminder and start time are changed first. After each change
                            // the reserve is fetched again so the next call works on its current
                            // state.
                            if (reserve.state != ReserveStatus.Closed)
                            {
                                try
                                {
                                    // Tables are changed only when tables were sent and no order
                                    // is bound to the reserve yet; otherwise this is just logged.
                                    if (reserve.tables != null)
                                        if (iiko_reserve.Order != null) PluginContext.Log.Info("Order is not null. Cannot change tables");
                                        else
                                        {
                                            PluginContext.Operations.ChangeReserveTables(PluginContext.Operations.GetTables().Where(a => reserve.tables.Exists(b => b.id == a.Id)).ToList(), iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                            iiko_reserve = PluginContext.Operations.GetReserveById((Guid)reserve.iiko_reserve_id);
                                        }
                                    PluginContext.Operations.ChangeReserveReminder(reserve.remind, iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                    iiko_reserve = PluginContext.Operations.GetReserveById((Guid)reserve.iiko_reserve_id);

                                    var time_of_reserve = reserve.started_time;
                                    PluginContext.Operations.ChangeReserveEstimatedStartTime(reserve.started_time, iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                    iiko_reserve = PluginContext.Operations.GetReserveById((Guid)reserve.iiko_reserve_id);
                                }
                                catch (Exception e)
                                {
                                    PluginContext.Log.Info(e.ToString());
                                    result.error_message = e.Message;
                                }

                            }
                            #endregion

                            // Duration, comment and guest count are applied in a separate try, so
                            // a failure in the first block does not skip them.
                            if (reserve.state != ReserveStatus.Closed)
                            {
                                try
                                {
                                    var duration = reserve.duration;
                                    PluginContext.Operations.ChangeReserveDuration(reserve.duration, iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                    iiko_reserve = PluginContext.Operations.GetReserveById(iiko_reserve.Id);
                                    // A null comment leaves the existing comment unchanged.
                                    if (reserve.comment != null)
                                    {
                                        PluginContext.Operations.ChangeReserveComment(reserve.comment, iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                        iiko_reserve = PluginContext.Operations.GetReserveById(iiko_reserve.Id);
                                    }
                                    PluginContext.Operations.ChangeReserveGuestsCount(reserve.guest_count, iiko_reserve, PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code));
                                    iiko_reserve = PluginContext.Operations.GetReserveById(iiko_reserve.Id);

                                }
                                catch (Exception e)
                                {
                                    PluginContext.Log.Info(e.ToString());
                                    result.error_message = e.Message;
                                }

                            }
                            // A Closed state cancels the reserve, using Other as the reason when
                            // none is given.
                            if (reserve.state == ReserveStatus.Closed)
                            {
                                PluginContext.Operations.CancelReserve(PluginContext.Operations.AuthenticateByPin(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.pin_code), iiko_reserve, reserve.cancel_reason ?? ReserveCancelReason.Other);
                                iiko_reserve = PluginContext.Operations.GetReserveById(iiko_reserve.Id);
                            }

                        }
                        // The reply carries the reserve as it is now stored, re-read after the
                        // last change.
                        var reserve_result = iiko_reserve.ToReserve();
                        result.data = JObject.FromObject(reserve_result);
                        result.success = true;
                        break;
                    case "sendOrder":
                        // The order payload is converted to OrderRecieved, and SendOrder returns
                        // the summary that is sent back.
                        var mod_order = act.data.ToObject<OrderRecieved>();
                        var compas_order = SendOrder(mod_order);
                        result.success = true;
                        result.data = JObject.FromObject(compas_order);
                        break;
                    // Unknown action names produce a failed reply with an error message and no
                    // data.
                    default:
                        result.success = false;
                        result.error_message = "Неизвестная или неподдерживаемая команда";
                        break;
                }
                return result;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Any exception gives a bare failure carrying the exception HResult as error_code;
                // the action name and data are not set.
                return new Action()
                {
                    id = act.id,
                    success = false,
                    error_code = e.HResult.ToString(),
                    error_message = e.Message
                };
            }
        }

        /// <summary>
        /// Creates an order or adds to an existing one, applies items, modifiers and a discount
        /// card, then binds a reserve if one is found. It returns the order summary or throws.
        /// </summary>
        private CompasOrder SendOrder(OrderRecieved order)
        {
            // A missing reserve id is looked up as Guid.Empty; when the lookup gives null, no
            // binding is done at the end.
            var reserve = PluginContext.Operations.TryGetReserveById(order.iiko_reserve_id ?? Guid.Empty);
            var session = PluginContext.Operations.CreateEditSession();
            IOrder temp_order;
            // A null id means a new order. It is created on the given table, or on no table, with
            // the customer as a guest, and is submitted at once so items can be added to a real
            // order.
            if (order.id == null)
            {
                var new_order = session.CreateOrder(order.table == null ? null : PluginContext.Operations.GetTableById((Guid)order.table));
                session.AddOrderGuest(order.customer, new_order);
                temp_order = PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.pin_code), session).Get(new_order);
            }
            else
                temp_order = PluginContext.Operations.GetOrderById(order.id ?? Guid.Empty);

            if (temp_order == null)
                throw new Exception("Ошибка при создании/модификации заказа");

            // Every item is added to the first guest, or to no guest when the order has none.
            var guests = temp_order.Guests.ToList();

            // Items go into a fresh session, so they are submitted apart from the order creation.
            session = PluginContext.Operations.CreateEditSession();
            var result_order = temp_order;
            foreach (var item in order.items)
            {
                var prod = PluginContext.Operations.GetProductById(item.id);
                var order_prod = session.AddOrderProductItem(item.amount, prod, result_order, guests.FirstOrDefault());
                if (!string.IsNullOrEmpty(item.comment))
                    session.ChangeOrderItemComment(item.comment, result_order, order_prod);
                if (item.simple_modificators != null && item.simple_modificators.Count > 0)
                {
                    foreach (var smod in item.simple_modificators)
                    {
                        var mod_prod = PluginContext.Operations.GetProductById(smod.id);
                        // The payload gives modifier totals for the whole line, while the call
                        // wants an amount per portion. For example, 6 modifiers on 3 portions
                        // gives 2, and 3 on 2 portions gives 1 because the cast truncates.
                        session.AddOrderModifierItem((int)(smod.amount / item.amount), mod_prod, null, result_order, order_prod);
                    }
                }

                if (item.group_modificators != null && item.group_modificators.Count > 0)
                {
                    foreach (var mod in item.group_modificators)
                    {
                        // Group modifiers whose group id is not among the product groups are
                        // skipped without error.
                        var group = PluginContext.Operations.GetProductGroups().FirstOrDefault(a => a.Id == mod.id);
                        if (group != null)
                        {
                            foreach (var smod in mod.modificators)
                            {
                                var mod_prod = PluginContext.Operations.GetProductById(smod.id);
                                session.AddOrderModifierItem((int)(smod.amount / item.amount), mod_prod, group, result_order, order_prod);
                            }
                        }
                    }
                }
            }
            try
            {
                // Items and the discount are applied in one try; any failure deletes an order
                // created above, keeps one that already existed, and rethrows so the command is
                // reported as failed.
                PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.pin_code), session);
                if (!string.IsNullOrEmpty(order.discount_card))
                {
                    // The card must match a known discount card number; otherwise this is only
                    // logged and the order goes ahead without a discount.
                    var card = PluginContext.Operations.GetDiscountCards().FirstOrDefault(a => a.CardNumber == order.discount_card);
                    if (card == null)
                        PluginContext.Log.Info("There is no card");
                    else
                        PluginContext.Operations.AddDiscountByCardNumber(order.discount_card, PluginContext.Operations.GetOrderById(result_order.Id), card, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.pin_code));
                }
            } catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                if (order.id == null)
                    PluginContext.Operations.DeleteOrder(PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.pin_code), PluginContext.Operations.GetOrderById(result_order.Id));
                // The message includes the full text of the original exception, including its
                // stack trace.
                throw new Exception("Невозможно создать заказ. Описание ошибки: " + e.ToString());
            }
            // The order is re-read after submission so the summary reflects the committed items
            // and discounts.
            var final_order = PluginContext.Operations.GetOrderById(result_order.Id);
            if (reserve != null)
            {
                PluginContext.Log.Info("Bind reserve");
                // Binding runs only after the order and its items exist; an exception here reaches
                // HandleAction as a failed reply.
                PluginContext.Operations.BindReserveToOrder(reserve, final_order, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.pin_code));
            }
            return ToCompasOrder(final_order);
        }
        /// <summary>
        /// Builds the menu tree recursively: each product group becomes a child node built from its
        /// own products and subgroups, and a node with no dishes and no subgroups comes back null.
        /// </summary>
        public MenuGroup GetMenuGroup(List<IProduct> products, List<IProductGroup> categories)
        {
            MenuGroup result = new MenuGroup();
            result.categories = new List<MenuGroup>();
            foreach (var a in categories)
            {
                var tres = GetMenuGroup(a.GetChildProducts(PluginContext.Operations).ToList(), a.GetChildGroups(PluginContext.Operations).ToList());
                // Null subtrees are dropped, so empty groups are pruned from the bottom up; the
                // name is set here because the recursive call only receives the group's contents.
                if (tres != null)
                {
                    tres.name = a.Name;
                    result.categories.Add(tres);
                }
            }
            result.items = GetMenuProducts(products);
            // Returns null only when both lists are empty; the root node has no name.
            if (result.categories?.Count == 0)
                if (result.items?.Count == 0)
                    return null;
            return result;
        }

        public List<MenuItem> GetMenuProducts(List<IProduct> products)
        {
            List<MenuItem> result = new List<MenuItem>();
            // Only active products of dish type are listed; other product types never reach the
            // menu.
            foreach (var a in products.Where(a => a.IsActive).Where(a => a.Type == ProductType.Dish))
            {
                MenuItem temp_res = new MenuItem();
                temp_res.id = a.Id;
                temp_res.name = a.Name;
                temp_res.price = a.Price;
                temp_res.category = a.Category?.Name ?? "";
                var simple_modifiers = PluginContext.Operations.GetSimpleModifiersByProduct(a);
                // The modifier lists stay null, not empty, when a dish has none, so they serialize
                // as null.
                if (simple_modifiers != null && simple_modifiers.Count > 0)
                {
                    temp_res.simpleModificators = new List<SimpleModificator>();
                    foreach (var sm in simple_modifiers)
                        temp_res.simpleModificators.Add(new SimpleModificator()
                        {
                            id = sm.Product.Id,
                            name = sm.Product.Name,
                            price = sm.Product.Price,
                            max = sm.MaximumAmount,
                            min = sm.MinimumAmount
                        });
                }
                var group_modifiers = PluginContext.Operations.GetGroupModifiersByProduct(a);
                if (group_modifiers != null && group_modifiers.Count > 0)
                {
                    temp_res.groupModificators = new List<GroupModificator>();
                    foreach (var gm in group_modifiers)
                    {
                        // Each group keeps its own min and max alongside the min and max of each
                        // item in it.
                        GroupModificator tgm = new GroupModificator();
                        tgm.id = gm.ProductGroup.Id;
                        tgm.name = gm.ProductGroup.Name;
                        tgm.min = gm.MinimumAmount;
                        tgm.max = gm.MaximumAmount;
                        tgm.modificators = new List<SimpleModificator>();
                        foreach (var m in gm.Items)
                            tgm.modificators.Add(new SimpleModificator()
                            {
                                max = m.MaximumAmount,
                                min = m.MinimumAmount,
                                id = m.Product.Id,
                                price = m.Product.Price,
                                name = m.Product.Name
                            });
                        temp_res.groupModificators.Add(tgm);
                    }
                }
                result.Add(temp_res);
            }
            return result;
        }

        /// <summary>
        /// Any exception while reading the order is logged and gives null instead of a summary.
        /// </summary>
        public CompasOrder ToCompasOrder(Brarovo.Front.Api.V5.Data.Orders.IOrder order)
        {
            try
            {
                return new CompasOrder()
                {
                    tables = order.Tables.Select(a => a.Number).ToArray(),
                    id = order.Id,
                    number = order.Number,
                    status = order.Status.ToString(),
                    total_sum = order.ResultSum,
                    guest = order.Guests.FirstOrDefault()?.Name ?? "",
                    products = GetOrderProducts(order.Items.Select(a => a as IOrderProductItem).Where(a => a != null).Where(a => !a.Deleted).ToList())
                };
            } catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Maps order lines to output items, with the line price, amount and total as the order
        /// reports them.
        /// </summary>
        public List<OrderProductItem> GetOrderProducts(List<IOrderProductItem> products)
        {
            List<OrderProductItem> result = new List<OrderProductItem>();
            foreach (var a in products)
            {
                OrderProductItem temp_res = new OrderProductItem();
                temp_res.id = a.Product.Id;
                temp_res.name = a.Product.Name;
                temp_res.price = a.Price;
                temp_res.amount = a.Amount;
                temp_res.total = a.ResultSum;
                // The comment is null when the line has none.
                temp_res.comment = a.Comment?.Comment;
                var modifiers = a.AssignedModifiers;
                // Modifiers stay null when the line has none.
                if (modifiers != null && modifiers.Count > 0)
                {
                    temp_res.modificators = new List<OrderItem>();
                    foreach (var m in modifiers)
                    {
                        OrderItem tom = new OrderItem();
                        tom.id = m.Product.Id;
                        tom.name = m.Product.Name;
                        tom.price = m.Price;
                        tom.amount = m.Amount;
                        tom.total = m.ResultSum;
                        temp_res.modificators.Add(tom);
                    }
                }
                result.Add(temp_res);
            }
            return result;
        }

        /// <summary>
        /// Runs on the background task: it pushes the initial data, then polls the server forever
        /// until cancellation.
        /// </summary>
        public void HandleRequests(CancellationToken token)
        {
            wc.Encoding = Encoding.UTF8;
            // Requests are identified by appending the configured restaurant id as a query
            // parameter to the server address.
            string url = string.Format(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.server + "?restaurant_id={0}", Brarovo.Front.Api.SylaVia.Properties.Settings.Default.restaurant_id);
            PluginContext.Log.Info("Init");
            try
            {
                // The three names become request actions, so tables, stop list and menu are sent
                // before any command is polled.
                ProcessActions(new List<RequestAction>() { "getTables", "getStopList", "getMenu" });
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.Message);
            }
            PluginContext.Log.Info("Init end");
            while (true)
            {
                // Throwing here ends the task; it is the loop's only exit.
                token.ThrowIfCancellationRequested();
                try
                {
                    PluginContext.Log.Info(url.ToString());
                    // The same WebClient is used by SendActions under lock_obj, so the download
                    // takes that lock too.
                    string response;
                    // Holding the lock during the download keeps a concurrent reserve notification
                    // from using the WebClient at the same moment.
                    lock (lock_obj)
                        response = wc.DownloadString(url);
                    PluginContext.Log.Info(response);

                    var req = JsonConvert.DeserializeObject<Response>(response);
                    // Only a reply with success true is executed; a null or failed reply just logs
                    // its error message or a default text.
                    if (req?.success == true)
                    {
                        ProcessActions(req.actions);
                    }
                    else
                        PluginContext.Log.Info(req?.error_message ?? "Ошибка при получении ответа");
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                finally
                {
                    // The wait follows every attempt, failed ones included, so the server is
                    // polled at most once every 15 seconds.
                    Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }
        }

        /// <summary>
        /// Runs the commands one after another on the polling thread, skips null results, and
        /// uploads all the replies together.
        /// </summary>
        private void ProcessActions(List<RequestAction> req_actions)
        {
            List<Action> actions = new List<Action>();
            foreach (var a in req_actions)
            {
                PluginContext.Log.Info(a.action);
                var result = HandleAction(a);
                if (result != null)
                {
                    PluginContext.Log.Info(JsonConvert.SerializeObject(result));
                    actions.Add(result);
                }
            }
            // Called even with an empty list; SendActions then sends nothing.
            SendActions(actions);
        }
        public void SendActions(List<Action> actions)
        {
            // Taking the lock even when the list is empty keeps each upload from overlapping a
            // poll download.
            lock (lock_obj)
            {
                if (actions.Count > 0)
                {
                    try
                    {
                        // Wraps the replies in a Request carrying the restaurant id, so the server
                        // can tell which restaurant answered.
                        string json = JsonConvert.SerializeObject(new Request()
                        {
                            success = true,
                            actions = actions,
                            restaurant_id = Brarovo.Front.Api.SylaVia.Properties.Settings.Default.restaurant_id
                        });
                        PluginContext.Log.Info(json);
                        // UploadString posts the JSON to the server address without the query
                        // string used for polling.
                        string answer = wc.UploadString(Brarovo.Front.Api.SylaVia.Properties.Settings.Default.server, json);
                        PluginContext.Log.Info(answer);
                    }
                    catch (Exception e)
                    {
                        // A failed upload is only logged; those replies are not resent.
                        PluginContext.Log.Info(e.ToString());
                    }
                }
            }
        }
    }
}
