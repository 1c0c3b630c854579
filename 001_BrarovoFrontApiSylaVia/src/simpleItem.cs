/*
 * Base model with the id, name and price shared by items and modifiers.
 */
using System;

namespace Brarovo.Front.Api.SylaVia
{
    public class SimpleItem
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
    }
}
