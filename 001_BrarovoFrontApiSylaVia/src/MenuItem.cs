/*
 * Menu position with its simple and group modifiers and a category label, on top of SimpleItem's
 * id, name and price.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class MenuItem : SimpleItem
    {
        public List<SimpleModificator> simpleModificators { get; set; }
        public List<GroupModificator> groupModificators { get; set; }
        public string category { get; set; }
    }
}
