/*
 * Models a table reservation: its tables, timing, guest details, state, section, optional cancel
 * reason and a summary of the attached order with its product lines.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Reserve
    {
        public Guid? iiko_reserve_id { get; set; }
        public string phone { get; set; }
        public List<Table> tables { get; set; }
        /// <summary>
        /// The reservation window is a start time plus a duration, not an end time.
        /// </summary>
        public DateTime started_time { get; set; }
        public TimeSpan duration { get; set; }
        public string comment { get; set; }
        public bool remind { get; set; }
        public int guest_count { get; set; }
        public string client_name { get; set; }
        /// <summary>
        /// State and cancel reason use the host API's own enum types; the cancel reason is
        /// nullable.
        /// </summary>
        public Data.Brd.ReserveStatus state { get; set; }
        public ReserveOrder order { get; set; }
        public Guid section { get; set; }
        public Data.Brd.ReserveCancelReason? cancel_reason { get; set; }
    }

    /// <summary>
    /// Summary of an order tied to a reservation; its product lines can hold nested modifiers.
    /// </summary>
    public class ReserveOrder
    {
        public Guid id { get; set; }
        public int number { get; set; }
        public string guest { get; set; }
        public Data.Orders.OrderStatus status { get; set; }
        public decimal totalsum { get; set; }
        public List<OrderProductItem> products { get; set; }
    }
}
