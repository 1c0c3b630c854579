/*
 * Order line that adds amount, line total, comment and chosen modifiers to SimpleItem, with
 * snake_case property names.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class OrderItem : SimpleItem
    {
        public List<SimpleModificator> simple_modificators { get; set; }
        public List<GroupModificator> group_modificators { get; set; }
        public decimal amount { get; set; }
        public decimal total { get; set; }
        public string comment { get; set; }
    }
}
