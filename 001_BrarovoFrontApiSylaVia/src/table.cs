/*
 * Table reference made of its Guid id and its number.
 */
using System;

namespace Brarovo.Front.Api.SylaVia
{
    public class Table
    {
        public Guid id { get; set; }
        public int number { get; set; }
    }
}
