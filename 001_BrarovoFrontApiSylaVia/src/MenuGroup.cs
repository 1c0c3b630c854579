/*
 * Menu tree node: a named group that holds nested groups and menu items.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class MenuGroup
    {
        public string name { get; set; }
        public List<MenuGroup> categories { get; set; }
        public List<MenuItem> items { get; set; }
    }
}
