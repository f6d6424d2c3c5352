/*
 * Carries one line of a send event, tied to that event by SendEventId, with name, code, amount,
 * price, sums and deletion reason.
 */
using System;

namespace Brarovo.Front.Api.GarmeZa.Dto
{
  public sealed class SendEventOrderItemDto
  {
    public int Id { get; set; }
    public Guid SendEventId { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public decimal Amount { get; set; }
    public decimal Price { get; set; }
    public decimal Sum { get; set; }
    public decimal? SumAfterDiscount { get; set; }
    public string DeletionReason { get; set; }
  }
}
