/*
 * Order line that also carries its modifiers as nested order lines.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class OrderProductItem : OrderItem
    {
        public List<OrderItem> modificators { get; set; }
    }
}
