/*
 * Holds an order's id, number, table, waiter and user names, result sum, and deleted and closed
 * flags, with its lines in OrderItems, which starts as an empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.GarmeZa.Dto
{
  public sealed class OrderStateDto
  {
    public Guid OrderId { get; set; }
    public string Number { get; set; }
    public string Table { get; set; }
    public string WaiterName { get; set; }
    public string UserName { get; set; }
    public decimal ResultSum { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsClosed { get; set; }
    public List<OrderStateItemDto> OrderItems { get; set; } = new List<OrderStateItemDto>();
  }
}
