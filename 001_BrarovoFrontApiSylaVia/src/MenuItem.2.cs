using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// Shared id, name and price for menu items, modifiers and order lines; id is the key used to
    /// match them.
    /// </summary>
    public class SimpleItem
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
        
    }
    public class SimpleModificator : SimpleItem
    {
        public decimal amount { get; set; }
        public int min { get; set; }
        public int max { get; set; }
    }
    public class MenuGroup
    {
        public string name { get; set; }
        /// <summary>
        /// Groups nest recursively, so walking a menu needs recursion over categories as well as
        /// items.
        /// </summary>
        public List<MenuGroup> categories { get; set; }
        public List<MenuItem> items { get; set; }
    }
    public class MenuItem:SimpleItem
    {
        /// <summary>
        /// camelCase names here, unlike the snake_case lists on OrderItem, so JSON keys differ
        /// between menu and order payloads.
        /// </summary>
        public List<SimpleModificator> simpleModificators { get; set; }
        public List<GroupModificator> groupModificators { get; set; }
        public string category { get; set; }

    }
    
}
