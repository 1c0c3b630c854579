/*
 * Converts reserve and order objects from the V5 plugin data model into flat Reserve, Table,
 * ReserveOrder and OrderProductItem objects. ToReserve logs the incoming reserve as JSON and maps
 * its tables. It looks up the reserve's section among the plugin's restaurant sections and hands
 * its order to ToReserveOrder. ToReserveOrder passes the order's live product items to
 * GetOrderProducts. A failure while building an order is logged and gives a null order, so the
 * reserve is still returned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SylaVia
{
    public static class Extensions
    {
        public static Reserve ToReserve(this V5.Data.Brd.IReserve reserve)
        {
            V5.PluginContext.Log.Info(JsonConvert.SerializeObject(reserve));
            // Without a client, a main phone or a table in some restaurant section, phone is null
            // and section is Guid.Empty; a missing order or client name gives null or an empty
            // name.
            return new Reserve
            {
                iiko_reserve_id = reserve.Id,
                comment = reserve.Comment,
                duration = reserve.Duration,
                guest_count = reserve.GuestsCount,
                phone = reserve.Client?.Phones.FirstOrDefault(b => b.IsMain)?.Value,
                remind = reserve.ShouldRemind,
                started_time = reserve.EstimatedStartTime,
                tables = reserve.Tables.Select(b => new Table
                {
                    id = b.Id,
                    number = b.Number
                }).ToList(),
                section = V5.PluginContext.Operations.GetRestaurantSections().FirstOrDefault(b => b.Tables.FirstOrDefault(c => c.Id == reserve.Tables.FirstOrDefault()?.Id) != null)?.Id ?? Guid.Empty,
                state = reserve.Status,
                order = reserve.Order?.ToReserveOrder(),
                client_name = reserve.Client?.Name ?? ""
            };
        }

        /// <summary>
        /// Maps section tables to the same id and number pairs that ToReserve builds for a
        /// reserve's tables; an empty list gives an empty list.
        /// </summary>
        public static List<Table> ToTables(this List<V5.Data.Organization.Sections.ITable> list)
        {
            return list.Select(a => new Table { id = a.Id, number = a.Number }).ToList();
        }

        public static ReserveOrder ToReserveOrder(this V5.Data.Orders.IOrder order)
        {
            try
            {
                // Guest falls back to an empty name when there are no guests. Products keep only
                // items that are product items and not marked deleted, so other item kinds are
                // dropped.
                var res = new ReserveOrder
                {
                    id = order.Id,
                    number = order.Number,
                    guest = order.Guests?.FirstOrDefault()?.Name ?? "",
                    status = order.Status,
                    totalsum = order.ResultSum,
                    products = GetOrderProducts(order.Items.Where(a => a is Api.V5.Data.Orders.IOrderProductItem).Select(a => a as Api.V5.Data.Orders.IOrderProductItem).Where(a => !a.Deleted).ToList()),
                };
                return res;
            }
            catch (Exception ex)
            {
                // Any exception while mapping is logged with its stack trace and turned into a
                // null result, which ToReserve stores as the reserve's order.
                V5.PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Copies each product item in list order, nesting its modifiers beneath it; each item and
        /// each modifier is read through its Product, so these must be set.
        /// </summary>
        public static List<OrderProductItem> GetOrderProducts(List<V5.Data.Orders.IOrderProductItem> products)
        {
            var items = new List<OrderProductItem>();
            foreach (var item in products)
            {
                var product = new OrderProductItem();

                product.id = item.Product.Id;
                product.name = item.Product.Name;
                product.price = item.Price;
                product.amount = item.Amount;
                product.total = item.ResultSum;
                product.comment = item.Comment?.Comment;

                // modificators is assigned only when at least one modifier exists; with none, or a
                // null collection, it keeps the new OrderProductItem's initial value.
                if (item.AssignedModifiers != null && item.AssignedModifiers.Count > 0)
                {
                    product.modificators = new List<OrderItem>();
                    foreach (var modificator in item.AssignedModifiers)
                    {
                        var modif = new OrderItem();
                        modif.id = modificator.Product.Id;
                        modif.name = modificator.Product.Name;
                        modif.price = modificator.Price;
                        modif.amount = modificator.Amount;
                        modif.total = modificator.ResultSum;
                        product.modificators.Add(modif);
                    }
                }

                items.Add(product);
            }

            return items;
        }

    }
}
