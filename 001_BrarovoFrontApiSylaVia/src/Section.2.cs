using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Section
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public List<Table> tables { get; set; }
    }
    /// <summary>
    /// id is the key for matching tables; number is the display number only.
    /// </summary>
    public class Table
    {
        public Guid id { get; set; }
        public int number { get; set; }
    }
}
