/*
 * Carries one line of an order: its own id and its order's id, name, code, amount, price, units,
 * section, tax, sums before and after discount, and flags for deletion or a move to another order.
 */
using System;

namespace Brarovo.Front.Api.GarmeZa.Dto
{
  public sealed class OrderStateItemDto
  {
    public Guid OrderItemId { get; set; }
    public Guid OrderId { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public decimal Amount { get; set; }
    public decimal Price { get; set; }
    public string Units { get; set; }
    public int Section { get; set; }
    public decimal? TaxPercent { get; set; }
    public decimal SumBeforeDiscount { get; set; }
    public decimal SumAfterDiscount { get; set; }
    public bool IsDeletedBeforePrint { get; set; }
    public bool IsDeletedAfterPrint { get; set; }
    public bool IsMovedToAnotherOrder { get; set; }
    public string DeletionReason { get; set; }

    /// <summary>
    /// MemberwiseClone copies every field, and each field is a value or a string, so the copy
    /// shares nothing with the original that could change.
    /// </summary>
    public OrderStateItemDto Clone() => (OrderStateItemDto)MemberwiseClone();
  }
}
