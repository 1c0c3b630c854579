/*
 * Plain data shapes for a table reservation and its linked order, with settable properties and no
 * logic; ReserveWatcher receives them already filled, as the result of ToReserve.
 */
using Brarovo.Front.Api.V5.Data.Brd;
using Brarovo.Front.Api.V5.Data.Orders;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Reserve
    {
        /// <summary>
        /// Nullable, so a Reserve can exist with no id assigned here.
        /// </summary>
        public Guid? iiko_reserve_id { get; set; }
        public string phone { get; set; }
        public List<Table> tables { get; set; }
        public DateTime started_time { get; set; }
        public TimeSpan duration { get; set; }
        public string comment { get; set; }
        public bool remind { get; set; }
        public int guest_count { get; set; }
        public string client_name { get; set; }
        public ReserveStatus state { get; set; }
        public ReserveOrder order { get; set; }
        public Guid section { get; set; }
        /// <summary>
        /// Nullable: null means no cancel reason is set, whatever state holds.
        /// </summary>
        public ReserveCancelReason? cancel_reason { get; set; }
    }
    /// <summary>
    /// Order details carried by a reservation, with the total as a decimal and products as a list
    /// of OrderProductItem.
    /// </summary>
    public class ReserveOrder
    {
        public Guid id { get; set; }
        public int number { get; set; }
        public string guest { get; set; }
        public OrderStatus status { get; set; }
        public decimal totalsum { get; set; }
        public List<OrderProductItem> products { get; set; }
    }
}
