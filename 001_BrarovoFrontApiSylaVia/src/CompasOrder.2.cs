using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// Plain copy of an order. Tables are given only by number, and error holds a text when the
    /// order could not be read.
    /// </summary>
    public class CompasOrder
    {
        public Guid id { get; set; }
        public int number { get; set; }
        public int[] tables { get; set; }
        public string guest { get; set; }
        public string status { get; set; }
        public decimal total_sum { get; set; }
        public List<OrderProductItem> products { get; set; }
        public string error { get; set; }
    }
}
