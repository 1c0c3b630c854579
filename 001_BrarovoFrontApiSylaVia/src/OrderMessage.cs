using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// Base type for an order line. It carries its own modifier lists, so a line can be built
    /// without a matching menu item.
    /// </summary>
    public class OrderItem : SimpleItem
    {
        public List<SimpleModificator> simple_modificators { get; set; }
        public List<GroupModificator> group_modificators { get; set; }
        public decimal amount { get; set; }
        public decimal total { get; set; }
        public string comment { get; set; }

    }
    public class OrderProductItem: OrderItem
    {
        public List<OrderItem> modificators { get; set; }
    }
    public class OrderRecieved
    {
        /// <summary>
        /// Nullable, so an order that has not yet been tied to an id here can still be
        /// deserialized.
        /// </summary>
        public Guid? id { get; set; }
        public Guid? iiko_reserve_id { get; set; }
        public List<OrderItem> items { get; set; }
        public string comment { get; set; }
        /// <summary>
        /// A null table means the order names no seat.
        /// </summary>
        public Guid? table { get; set; }
        public string customer { get; set; }
        public decimal total { get; set; }
        public string discount_card { get; set; }
    }
}
