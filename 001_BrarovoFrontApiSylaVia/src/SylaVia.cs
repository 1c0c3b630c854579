/*
 * Connects the point-of-sale front to an external server by polling it for commands and posting
 * the results back. A background task started by the constructor first pushes tables, stop list
 * and menu, then every 15 seconds GETs pending commands, runs each through HandleAction and posts
 * the replies through SendActions. HandleAction reads menu, stop list, sections and reserves,
 * creates or updates reserves, and builds orders through SendOrder, which converts its result with
 * ToCompasOrder. A reserve-change subscription also posts reserveChanged actions through
 * SendActions, and one lock guards the shared WebClient. Dispose releases the subscription,
 * cancels the loop and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using System.Globalization;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Common;
using Newtonsoft.Json;
using System.Net;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.SylaVia.Properties;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SylaVia.Logger;
using Brarovo.Front.Api.SylaVia.Helpers;


namespace Brarovo.Front.Api.SylaVia {
    [PluginLicenseModuleId(21016318)]
    public class SylaVia : IFrontPlugin {
        /// <summary>
        /// Passed as the activity type to CreateReserve whenever a new reserve is made from a
        /// reserveChanged request.
        /// </summary>
        private const string ReserveActivityType = "Dorrato";
        /// <summary>
        /// Unsubscribes in reverse order of subscription, then cancels the token the polling task
        /// checks at the top of each pass, and only then disposes the WebClient that loop uses.
        /// </summary>
        public void Dispose() {
            while (subscriptions.Count > 0) {
                var subscription = subscriptions.Pop();
                subscription.Dispose();
            }
            source.Cancel();
            wc.Dispose();
        }

        /// <summary>
        /// Holds the subscriptions pushed by the constructor; Dispose pops and disposes each one.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private readonly CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// One client serves both the poll's GET and every POST, and WebClient does not support
        /// overlapping requests, so every use goes through lock_obj.
        /// </summary>
        private readonly WebClient wc = new WebClient();
        private readonly object lock_obj = new object();
        private static readonly PluginLogger _logger = new PluginLogger("SylaVia");

        /// <summary>
        /// Starts polling on a thread-pool task without waiting for it, then subscribes a watcher
        /// that posts each changed reserve straight to the server as a reserveChanged action with a
        /// fresh id, outside the 15-second poll cycle. The catches cover only the setup here;
        /// failures inside the polling task are handled there.
        /// </summary>
        public SylaVia() {
            LogSettings();
            _logger.Info("SylaVia Initialization started.");
            try {
                Task.Run(() => HandleRequests(source.Token), source.Token);

                var reserveWatcher = new ReserveWatcher((reserve) => {
                    SendActions(new List<Action>() {
                        new Action() {
                            action = "reserveChanged",
                            data = JObject.FromObject(reserve),
                            success = true,
                            id = Guid.NewGuid()
                        }
                    });
                });
                subscriptions.Push(PluginContext.Notifications.ReserveChanged.Subscribe(reserveWatcher));
            } catch(WebException webex) {
                LogWebException(webex);
            } catch(Exception ex) {
                _logger.Error("Error on plugin initialization", ex);
            }
        }
        private static void LogSettings() {
            try {
                // The pin itself never reaches the log; MaskSecret reduces it to whether it is
                // set.
                _logger.Info($"Current settings: pin_code: {MaskSecret(Settings.Default.pin_code)}, server: {Settings.Default.server}, restaurant_id: {Settings.Default.restaurant_id}");
            } catch (Exception ex) {
                _logger.Error("Error on log settings", ex);
            }
        }

        /// <summary>
        /// Returns a fixed marker: a non-empty value gives &lt;set&gt;, and null or empty gives
        /// &lt;empty&gt;.
        /// </summary>
        private static string MaskSecret(string value)
        {
            if (!string.IsNullOrEmpty(value))
                return "<set>";

            return "<empty>";
        }

        /// <summary>
        /// When the server answered with an error status, its response body is read and logged
        /// before the exception, so the server's reply text appears next to the error.
        /// </summary>
        private void LogWebException(WebException webex) {
            var response = webex.Response;
            if(response != null) {
                using(var stream = new StreamReader(response.GetResponseStream())) {
                    _logger.Info($"WebException response: {stream.ReadToEnd()}");
                }
            }
            _logger.Error("WebException on request", webex);
        }

        /// <summary>
        /// Runs one server command and returns the reply to post back, keeping the request id so
        /// the server can match it. Some commands rename the reply, such as getTables to sendTables
        /// and getReserves to sendReserves. Any exception escaping a case yields a fresh failed
        /// reply carrying only the id, the HResult as error_code and the message, with the action
        /// name left unset. Unknown commands give success false with a Russian-language message.
        /// </summary>
        public Action HandleAction(RequestAction act) {
            var action = new Action() {
                success = true,
                id = act.id
            };
            try {
                switch(act.action) {
                    case "getMenu":
                        // The root level takes only products with no category, plus the groups.
                        // GetMenuGroup recurses through each group's children, and the root itself
                        // may be null when nothing qualifies.
                        var menu = PluginContext.Operations.GetHierarchicalMenu();
                        var res = GetMenuGroup(menu.Products.Where(a => a.Category == null).ToList(), menu.ProductGroups.ToList());
                        action.data = JObject.FromObject(res);
                        break;

                    case "getStopList":
                        var stopList = PluginContext.Operations.GetStopListProductsRemainingAmounts();
                        // A null or empty stop list leaves data unset, so the reply is a success
                        // with no data.
                        if(stopList != null && stopList.Count > 0) {
                            var products = new List<dynamic>();
                            foreach(var item in stopList) {
                                // Remaining amounts use invariant culture, so 2.5 becomes "2.5"
                                // whatever the terminal locale. A missing product gives an empty
                                // id.
                                products.Add(new {
                                    id = item.Key?.Product?.Id.ToString() ?? "",
                                    remain = item.Value.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                            action.data = JToken.FromObject(products);
                        }
                        break;

                    case "getTables":
                        action.action = "sendTables";
                        var sections = PluginContext.Operations.GetRestaurantSections();
                        var secs = new List<Section>();
                        // Each section carries its tables, converted by the ToTables extension.
                        foreach(var item in sections) {
                            secs.Add(new Section() {
                                id = item.Id,
                                name = item.Name,
                                tables = item.Tables.ToList().ToTables()
                            });
                        }
                        action.data = JObject.FromObject(new {
                            sections = secs,
                        });
                        action.success = true;
                        break;

                    case "getReserves":
                        action.action = "sendReserves";
                        // Closed reserves are never reported.
                        var reserves = PluginContext.Operations.GetReserves().Where(a => a.Status != ReserveStatus.Closed);
                        // With no open reserves the reply is marked unsuccessful but still carries
                        // an empty reserves array, so the data has the same shape either way.
                        if(reserves.Count() == 0) {
                            action.success = false;
                            action.error_message = "Нет резервов";
                            action.data = JObject.FromObject(new {
                                reserves = new Reserve[0] { }
                            });
                            break;
                        }
                        var res_list = reserves.Select(a => a.ToReserve());
                        action.success = true;
                        action.data = JObject.FromObject(new {
                            reserves = res_list,
                        });
                        break;

                    case "reserveChanged":
                        action.action = "reserveChanged";
                        // Creates or updates one reserve from the server's data, then replies with
                        // the reserve as it reads after all changes.
                        var reserve = act.data.ToObject<Reserve>();
                        var credentials = CredentialsHelper.GetCredentials();
                        // A client is matched by exact phone value among the search results, and a
                        // null phone searches with an empty string. When none matches, a client is
                        // created with the given name or a default guest name and the phone as
                        // main number. It is submitted at once so the reserve can reference it.
                        var client = PluginContext.Operations.SearchClients(reserve.phone ?? string.Empty, credentials).FirstOrDefault(a => a.Phones.ToList().Exists(b => b.Value == reserve.phone));
                        if(client == null) {
                            var new_session = PluginContext.Operations.CreateEditSession();
                            var new_client = new_session.CreateClient(Guid.NewGuid(), reserve.client_name ?? "Гость", new List<PhoneDto>() { new PhoneDto() { PhoneValue = reserve.phone, IsMain = true } });
                            client = PluginContext.Operations.SubmitChanges(new_session, credentials).Get(new_client);
                        }
                        IReserve ir = null;
                        // A missing or empty reserve id means the reserve is new. It is created on
                        // those listed tables that exist in the restaurant, and unknown table ids
                        // are dropped. A new reserve still goes through the duration, comment and
                        // guest-count steps below, and is cancelled straight away if the request
                        // already says Closed.
                        if(!reserve.iiko_reserve_id.HasValue || reserve.iiko_reserve_id == Guid.Empty) {
                            ir = PluginContext.Operations.CreateReserve(reserve.started_time, ReserveActivityType, client, PluginContext.Operations.GetTables().Where(a => reserve.tables?.Exists(b => b.id == a.Id) == true).ToList(), credentials, Guid.NewGuid());
                        } else {
                            // An existing reserve must be found, or the whole request fails
                            // through the outer catch.
                            ir = PluginContext.Operations.TryGetReserveById(reserve.iiko_reserve_id.Value);
                            if(ir == null)
                                throw new Exception("Reserve not found");
                            if(reserve.state != ReserveStatus.Closed) {
                                try {
                                    // Tables change only when the request lists them and the
                                    // reserve has no order yet. A reserve already bound to an
                                    // order keeps its tables, and that case is only logged.
                                    if(reserve.tables != null) {
                                        if(ir.Order != null) {
                                            _logger.Info("Order is not null. Cannot change tables");
                                        } else {
                                            PluginContext.Operations.ChangeReserveTables(PluginContext.Operations.GetTables().Where(a => reserve.tables.Exists(b => b.id == a.Id)).ToList(), ir, credentials);
                                            // Each change is followed by reading the reserve again
                                            // by id, so the next change call gets its current
                                            // state.
                                            ir = PluginContext.Operations.GetReserveById(ir.Id);
                                        }
                                    }
                                    PluginContext.Operations.ChangeReserveReminder(reserve.remind, ir, credentials);
                                    ir = PluginContext.Operations.GetReserveById(ir.Id);
                                    PluginContext.Operations.ChangeReserveEstimatedStartTime(reserve.started_time, ir, credentials);
                                    ir = PluginContext.Operations.GetReserveById(ir.Id);
                                } catch (Exception ex) {
                                    // Failures here are logged and copied to error_message, but
                                    // the reply stays successful and the later steps still run.
                                    _logger.ErrorOrder("Error on change reserve tables", ir?.Order, ex);
                                    action.error_message = ex.Message;
                                }
                            }
                        }
                        if(reserve.state != ReserveStatus.Closed) {
                            try {
                                PluginContext.Operations.ChangeReserveDuration(reserve.duration, ir, credentials);
                                ir = PluginContext.Operations.GetReserveById(ir.Id);
                                // A null comment leaves the existing comment alone, while an empty
                                // string is applied.
                                if(reserve.comment != null) {
                                    PluginContext.Operations.ChangeReserveComment(reserve.comment, ir, credentials);
                                    ir = PluginContext.Operations.GetReserveById(ir.Id);
                                }
                                PluginContext.Operations.ChangeReserveGuestsCount(reserve.guest_count, ir, credentials);
                                ir = PluginContext.Operations.GetReserveById(ir.Id);
                            } catch (Exception ex) {
                                _logger.ErrorOrder("Error on change reserve details", ir?.Order, ex);
                                action.error_message = ex.Message;
                            }
                        }
                        // Closing is done by cancelling, with Other as the reason when none is
                        // sent.
                        if(reserve.state == ReserveStatus.Closed) {
                            PluginContext.Operations.CancelReserve(ir, reserve.cancel_reason ?? ReserveCancelReason.Other, credentials);
                            ir = PluginContext.Operations.GetReserveById(ir.Id);
                        }

                        var changed_reserve = ir.ToReserve();
                        action.data = JObject.FromObject(changed_reserve);
                        action.success = true;
                        break;

                    case "sendOrder":
                        // The reply carries the converted order; errors from SendOrder reach the
                        // outer catch.
                        var req_order = act.data.ToObject<OrderRecieved>();
                        var order = SendOrder(req_order);
                        action.success = true;
                        action.data = JObject.FromObject(order);
                        break;

                    default:
                        action.success = false;
                        action.error_message = "Неизвестная или неподдерживаемая команда";
                        break;
                }
                return action;
            } catch(Exception ex) {
                _logger.Error($"Error on handle action '{act.action}'", ex);
                return new Action() {
                    id = act.id,
                    success = false,
                    error_code = ex.HResult.ToString(),
                    error_message = ex.Message
                };
            }
        }

        /// <summary>
        /// Builds or extends an order from a server request and returns it in the server's shape.
        /// With no order id, a new order is created on the given table, or with no table, with the
        /// customer as guest, and is submitted first so items can be added. With an id, the
        /// existing order is loaded. Items and modifiers then go into a second edit session,
        /// submitted together with the discount card in one guarded step. A reserve named in the
        /// request is bound to the final order.
        /// </summary>
        private CompasOrder SendOrder(OrderRecieved order) {
            // A missing reserve id is looked up as Guid.Empty; the result decides the binding at
            // the end.
            IReserve reserve = PluginContext.Operations.TryGetReserveById(order.iiko_reserve_id ?? Guid.Empty);
            var session = PluginContext.Operations.CreateEditSession();
            // Authenticates with the configured pin, unlike the reserve path, which uses
            // CredentialsHelper.
            var credentials = PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
            IOrder actual_order;
            if(!order.id.HasValue) {
                var table = order.table.HasValue ? PluginContext.Operations.GetTableById(order.table.Value) : null;
                List<ITable> tables = (table != null) ? new List<ITable>() { table } : null;
                var new_order = session.CreateOrder(tables);
                session.AddOrderGuest(order.customer, new_order);
                actual_order = PluginContext.Operations.SubmitChanges(session, credentials).Get(new_order);
            } else {
                actual_order = PluginContext.Operations.GetOrderById((Guid) order.id);
            }
            if(actual_order == null)
                throw new Exception("Ошибка при создании/модификации заказа");
            // All items go to the order's first guest, or to no guest when the order has none.
            var order_guests = actual_order.Guests.ToList();
            // A fresh session is needed because the first one was already submitted.
            session = PluginContext.Operations.CreateEditSession();

            foreach(var item in order.items) {
                var product = PluginContext.Operations.GetProductById(item.id);
                var order_item = session.AddOrderProductItem(item.amount, product, actual_order, order_guests.FirstOrDefault());
                if(!string.IsNullOrEmpty(item.comment))
                    session.ChangeOrderItemComment(item.comment, actual_order, order_item);
                if(item.simple_modificators != null && item.simple_modificators.Count > 0) {
                    foreach(var mod in item.simple_modificators) {
                        // Modifier amounts arrive as totals for the whole line and are turned into
                        // per-item counts: 4 for an item amount of 2 gives 2 each. The int cast
                        // drops fractions, so 3 over 2 gives 1.
                        session.AddOrderModifierItem((int) (mod.amount / item.amount), PluginContext.Operations.GetProductById(mod.id), null, actual_order, order_item);
                    }
                }
                if(item.group_modificators != null && item.group_modificators.Count > 0) {
                    foreach(var mod in item.group_modificators) {
                        // A group modifier whose group id is not found among the product groups is
                        // skipped with all its items.
                        var group = PluginContext.Operations.GetProductGroups().FirstOrDefault(a => a.Id == mod.id);
                        if(group == null)
                            continue;
                        foreach(var submod in mod.modificators) {
                            session.AddOrderModifierItem((int) (submod.amount / item.amount), PluginContext.Operations.GetProductById(submod.id), group, actual_order, order_item);
                        }
                    }
                }
            }

            // Any failure while submitting items or applying the card deletes an order created
            // above and rethrows with the full exception text. An order that was passed in by id
            // is kept.
            try {
                PluginContext.Operations.SubmitChanges(session, credentials);
                if(!string.IsNullOrEmpty(order.discount_card)) {
                    // The card must exist in the card list under the exact number. An unknown
                    // number is only logged, and the order goes on without a discount.
                    var discount_card = PluginContext.Operations.GetDiscountCards().FirstOrDefault(a => a.CardNumber == order.discount_card);
                    if(discount_card == null) {
                        _logger.InfoOrder("There is no card", actual_order);
                    } else {
                        // The order is read again by id so the discount applies to the order as it
                        // stands after the item submission.
                        PluginContext.Operations.AddDiscountByCardNumber(order.discount_card, PluginContext.Operations.GetOrderById(actual_order.Id), discount_card, credentials);
                    }
                }
            } catch (Exception ex) {
                _logger.ErrorOrder("Error on submit order changes", actual_order, ex);
                if(!order.id.HasValue)
                    PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(actual_order.Id), credentials);
                throw new Exception($"Невозможно создать заказ. Описание ошибки: {ex.ToString()}");
            }

            // Read again so the result includes the submitted items and the discount before the
            // reserve is bound and the order converted.
            var res_order = PluginContext.Operations.GetOrderById(actual_order.Id);

            if(reserve != null) {
                _logger.InfoOrder("Bind reserve to order", res_order);
                PluginContext.Operations.BindReserveToOrder(reserve, res_order, credentials);
            }
            return ToCompasOrder(res_order);
        }

        /// <summary>
        /// Builds one menu level. Each group becomes a child level named after the group, built
        /// recursively from its child products and groups, and the given products become the
        /// level's items. A level with neither child levels nor items returns null and its parent
        /// leaves it out. So a group holding only inactive or non-dish products disappears, and a
        /// group whose only child is such an empty subgroup is dropped too.
        /// </summary>
        public MenuGroup GetMenuGroup(List<IProduct> products, List<IProductGroup> categories) {
            var result = new MenuGroup();
            result.categories = new List<MenuGroup>();
            foreach(var category in categories) {
                var group = GetMenuGroup(category.GetChildProducts().ToList(), category.GetChildGroups().ToList());
                if(group != null) {
                    group.name = category.Name;
                    result.categories.Add(group);
                }
            }
            result.items = GetMenuProducts(products);
            if(result.categories?.Count == 0 && result.items?.Count == 0)
                return null;
            return result;
        }
        /// <summary>
        /// Keeps only active dishes and copies id, name, price and category name, using an empty
        /// category when none is set. Simple and group modifier lists stay null when the product
        /// has none, rather than becoming empty lists. Each group modifier lists its items with
        /// their own limits and prices.
        /// </summary>
        public List<MenuItem> GetMenuProducts(List<IProduct> products) {
            var result = new List<MenuItem>();
            foreach(var item in products.Where(a => a.IsActive).Where(a => a.Type == ProductType.Dish)) {
                var product = new MenuItem();
                product.id = item.Id;
                product.name = item.Name;
                product.price = item.Price;
                product.category = item.Category?.Name ?? "";

                var modificators = item.GetSimpleModifiers();
                if(modificators != null && modificators.Count > 0) {
                    product.simpleModificators = new List<SimpleModificator>();
                    foreach(var mod in modificators) {
                        var modificator = new SimpleModificator();
                        modificator.id = mod.Product.Id;
                        modificator.name = mod.Product.Name;
                        modificator.price = mod.Product.Price;
                        modificator.max = mod.MaximumAmount;
                        modificator.min = mod.MinimumAmount;
                        product.simpleModificators.Add(modificator);
                    }
                }
                var group_modificators = item.GetGroupModifiers();
                if(group_modificators != null && group_modificators.Count > 0) {
                    product.groupModificators = new List<GroupModificator>();
                    foreach(var mod in group_modificators) {
                        var modificator = new GroupModificator();
                        modificator.id = mod.ProductGroup.Id;
                        modificator.name = mod.ProductGroup.Name;
                        modificator.min = mod.MinimumAmount;
                        modificator.max = mod.MaximumAmount;
                        modificator.modificators = new List<SimpleModificator>();
                        foreach(var submod in mod.Items) {
                            modificator.modificators.Add(new SimpleModificator() {
                                max = submod.MaximumAmount,
                                min = submod.MinimumAmount,
                                id = submod.Product.Id,
                                price = submod.Product.Price,
                                name = submod.Product.Name
                            });
                        }
                        product.groupModificators.Add(modificator);
                    }
                }
                result.Add(product);
            }
            return result;
        }

        /// <summary>
        /// Maps an order to the server's shape: table numbers, the status as its enum name, the
        /// total, the first guest's name or empty, and only product items that are not deleted. Any
        /// failure during mapping is logged and returns null instead of throwing.
        /// </summary>
        public CompasOrder ToCompasOrder(IOrder order) {
            try {
                return new CompasOrder() {
                    tables = order.Tables.Select(a => a.Number).ToArray(),
                    id = order.Id,
                    number = order.Number,
                    status = order.Status.ToString(),
                    total_sum = order.ResultSum,
                    guest = order.Guests.FirstOrDefault()?.Name ?? "",
                    products = GetOrderProducts(order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a => !a.Deleted).ToList())
                };
            } catch (Exception ex) {
                _logger.ErrorOrder("Error on convert order to compas order", order, ex);
                return null;
            }
        }

        /// <summary>
        /// Copies each product line with its price, amount, total and comment text, which is null
        /// when the line has no comment. Assigned modifiers are listed with their own price, amount
        /// and total, and the list stays null when there are none.
        /// </summary>
        public List<OrderProductItem> GetOrderProducts(List<IOrderProductItem> products) {
            var result = new List<OrderProductItem>();
            foreach(var item in products) {
                var product = new OrderProductItem();
                product.id = item.Product.Id;
                product.name = item.Product.Name;
                product.price = item.Price;
                product.amount = item.Amount;
                product.total = item.ResultSum;
                product.comment = item.Comment?.Comment;
                var modificators = item.AssignedModifiers;
                if(modificators != null && modificators.Count > 0) {
                    product.modificators = new List<OrderItem>();
                    foreach(var modificator in modificators) {
                        product.modificators.Add(new OrderItem() {
                            id = modificator.Product.Id,
                            name = modificator.Product.Name,
                            price = modificator.Price,
                            amount = modificator.Amount,
                            total = modificator.ResultSum
                        });
                    }
                }
                result.Add(product);
            }
            return result;
        }

        /// <summary>
        /// Runs on the task started by the constructor until the token is cancelled. Tables, stop
        /// list and menu are sent once before polling, and a failure there is only logged. Each
        /// pass then GETs pending commands and runs them when the response reports success;
        /// otherwise it logs the server's error. Network and parsing errors are logged and the loop
        /// goes on. The 15-second pause sits in finally, so it follows every pass, failed or not.
        /// </summary>
        public void HandleRequests(CancellationToken token) {
            // UTF-8 is set on the shared client before any request, so non-ASCII text such as the
            // Russian messages is encoded and decoded correctly.
            wc.Encoding = UTF8Encoding.UTF8;
            // The GET URL is the server setting with the restaurant id added as a query parameter.
            // POSTs go to the bare server setting.
            var url = Settings.Default.server + string.Format("?restaurant_id={0}", Settings.Default.restaurant_id);
            _logger.Info("Init");
            try {
                // The strings convert to RequestAction here, giving requests that hold only an
                // action name and no data.
                ProcessActions(new List<RequestAction>() { "getTables", "getStopList", "getMenu" });
            } catch(Exception ex) {
                _logger.Error("Error on init actions", ex);
            }
            _logger.Info("Init end");
            while(true) {
                // Cancellation is checked outside the try, so the OperationCanceledException ends
                // the loop and the task instead of being logged.
                token.ThrowIfCancellationRequested();
                try {
                    _logger.Info($"GET to URL: {url}");
                    string responseString;
                    // The GET holds the same lock as SendActions, so it never overlaps a POST on
                    // the shared client.
                    lock(lock_obj) {
                        responseString = wc.DownloadString(url);
                    }
                    _logger.Info($"Response: {responseString}");
                    var resp = JsonConvert.DeserializeObject<Response>(responseString);
                    // A null result, as from an empty body, counts as a failure and is logged as
                    // Unknown.
                    if(resp?.success == true) {
                        ProcessActions(resp.actions);
                    } else {
                        _logger.Warn($"Server response error: {resp?.error_message ?? "Unknown"}");
                    }
                } catch(WebException webex) {
                    LogWebException(webex);
                } catch(Exception ex) {
                    _logger.Error("Error on send request", ex);
                } finally {
                    Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }
        }

        /// <summary>
        /// Runs the commands in order and posts all replies in one request after the last one,
        /// leaving out null replies. HandleAction catches its own errors, so a failing command
        /// still adds a failed reply.
        /// </summary>
        private void ProcessActions(List<RequestAction> req_actions) {
            var actions = new List<Action>();
            foreach(var req_action in req_actions) {
                _logger.Info($"Action: {req_action.action}");
                var action = HandleAction(req_action);
                if(action != null) {
                    _logger.Info($"Action response: {JsonConvert.SerializeObject(action)}");
                    actions.Add(action);
                }
            }

            SendActions(actions);
        }

        /// <summary>
        /// Wraps the replies in a request marked successful, with the restaurant id, and POSTs it
        /// as JSON. An empty list sends nothing. Network errors are logged and not rethrown, so
        /// replies from a failed POST are not sent again.
        /// </summary>
        public void SendActions(List<Action> actions) {
            // Both the polling loop and the reserve watcher post through this method, and the lock
            // keeps their POSTs from overlapping each other and the poll's GET.
            lock(lock_obj) {
                if(actions.Count > 0) {
                    try {
                        var request = new Request() {
                            success = true,
                            actions = actions,
                            restaurant_id = Settings.Default.restaurant_id
                        };

                        var content = JsonConvert.SerializeObject(request);

                        _logger.Info($"POST to URL: {Settings.Default.server}");
                        _logger.Info($"Request: {content}");
                        string responseString = wc.UploadString(Settings.Default.server, content);
                        _logger.Info($"Response: {responseString}");
                    } catch(WebException webex) {
                        LogWebException(webex);
                    } catch(Exception ex) {
                        _logger.Error("Error on send request", ex);
                    }
                }
            }
        }
    }
}
