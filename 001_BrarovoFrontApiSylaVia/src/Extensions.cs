/*
 * Converts front-end reserve, table and order objects into this plugin's serializable Reserve,
 * Table, ReserveOrder and OrderProductItem shapes. ToReserve first logs the source reserve as
 * JSON, then builds the result and calls ToReserveOrder for any attached order. ToReserveOrder
 * passes the order's non-deleted product items to GetOrderProducts, which flattens them. If an
 * exception occurs inside ToReserveOrder, it is logged and the order becomes null instead of the
 * exception propagating.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SylaVia.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SylaVia
{
  public static class Extensions
  {
    private static readonly PluginLogger _logger = new PluginLogger("Extensions");
    public static Reserve ToReserve(this Data.Brd.IReserve reserve)
    {
      _logger.Info($"Reserve data: {JsonConvert.SerializeObject(reserve)}", "ToReserve");
      // Phone is the client's main phone value, or null if there is no client or no main phone.
      // Section is the first restaurant section that contains the reserve's first table, or
      // Guid.Empty when the reserve has no tables or no section matches.
      var response = new Reserve
      {
        iiko_reserve_id = reserve.Id,
        comment = reserve.Comment,
        duration = reserve.Duration,
        guest_count = reserve.GuestsCount,
        phone = reserve.Client?.Phones.FirstOrDefault(b => b.IsMain)?.Value,
        remind = reserve.ShouldRemind,
        started_time = reserve.EstimatedStartTime,
        tables = reserve.Tables.Select(b => new Table { id = b.Id, number = b.Number }).ToList(),
        section = PluginContext.Operations.GetRestaurantSections().FirstOrDefault(b => b.Tables.FirstOrDefault(c => c.Id == reserve.Tables.FirstOrDefault()?.Id) != null)?.Id ?? Guid.Empty,
        state = reserve.Status,
        order = reserve.Order?.ToReserveOrder(),
        client_name = reserve.Client?.Name ?? "",
      };

      return response;
    }

    public static List<Table> ToTables(this List<Data.Organization.Sections.ITable> list)
    {
      return list.Select(a => new Table { id = a.Id, number = a.Number }).ToList();
    }

    public static ReserveOrder ToReserveOrder(this IOrder order)
    {
      try
      {
        // Only items that are IOrderProductItem and not Deleted become product lines. Guest is the
        // first guest's name, or an empty string when there is none.
        var data = new ReserveOrder
        {
          id = order.Id,
          number = order.Number,
          guest = order.Guests?.FirstOrDefault()?.Name ?? "",
          status = order.Status,
          totalsum = order.ResultSum,
          products = GetOrderProducts(order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a => !a.Deleted).ToList()),
        };

        return data;
      }
      catch (Exception ex)
      {
        // Any exception while reading the order yields null, so ToReserve stores a null order
        // instead of failing.
        _logger.Error("Error on convert order to reserve order", ex, "ToReserveOrder");
        return null;
      }
    }

    public static List<OrderProductItem> GetOrderProducts(List<IOrderProductItem> products)
    {
      var response = new List<OrderProductItem>();

      foreach (var item in products)
      {
        OrderProductItem orderProductItem = new OrderProductItem
        {
          id = item.Product.Id,
          name = item.Product.Name,
          price = item.Price,
          amount = item.Amount,
          total = item.ResultSum,
          comment = item.Comment?.Comment
        };

        var modifiers = item.AssignedModifiers;
        // modificators stays null when an item has no assigned modifiers, rather than becoming an
        // empty list.
        if(modifiers != null && modifiers.Count > 0)
        {
          orderProductItem.modificators = new List<OrderItem>();
          foreach(var mod in modifiers)
          {
            var orderModificatorsItem = new OrderItem
            {
              id = mod.Product.Id,
              name = mod.Product.Name,
              price = mod.Price,
              amount = mod.Amount,
              total = mod.ResultSum
            };

            orderProductItem.modificators.Add(orderModificatorsItem);
          }
        }

        response.Add(orderProductItem);
      }

      return response;
    }
  }
}
