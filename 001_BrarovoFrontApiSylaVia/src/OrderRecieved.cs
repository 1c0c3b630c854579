/*
 * Incoming order model: nullable id, reserve id and table, plus lines, comment, customer, total
 * and discount card, in snake_case.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class OrderRecieved
    {
        public Guid? id { get; set; }
        public Guid? iiko_reserve_id { get; set; }
        public List<OrderItem> items { get; set; }
        public string comment { get; set; }
        public Guid? table { get; set; }
        public string customer { get; set; }
        public decimal total { get; set; }
        public string discount_card { get; set; }
    }
}
