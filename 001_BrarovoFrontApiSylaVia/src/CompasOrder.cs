/*
 * Order snapshot holding the id, number, table numbers, guest, status, total sum, product lines
 * and an extra error text.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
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
