/*
 * Carries one event of a SendEventType about an order: its id, an int named Order, the time, the
 * order's header values, sums and upload error count, and its lines, whose list starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.GarmeZa.Dto
{
  public sealed class SendEventDto
  {
    public Guid Id { get; set; }
    public int Order { get; set; }
    public Guid OrderId { get; set; }
    public SendEventType EventType { get; set; }
    public DateTime DateTime { get; set; }
    public string Number { get; set; }
    public string Table { get; set; }
    public string WaiterName { get; set; }
    public string UserName { get; set; }
    public decimal ResultSum { get; set; }
    public decimal? ResultSumBefore { get; set; }
    public decimal? DiscountSum { get; set; }
    public int UploadErrorCount { get; set; }
    public List<SendEventOrderItemDto> OrderItems { get; set; } = new List<SendEventOrderItemDto>();
  }
}
