/*
 * Named section, identified by a Guid, that lists the tables it contains.
 */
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
}
