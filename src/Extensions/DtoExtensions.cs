/*
 * Converts order snapshots, their item rows and send events between the DTO shapes and the
 * LocalStorage entity shapes by copying field by field, with no validation or change of values.
 * Each entity/DTO pair is mapped with the same field set in both directions, so an entity built
 * from a DTO converts back to the same values for those fields. Order-state and item conversions
 * to entities go through CopyTo, so the same copy can also refresh an entity that already exists.
 * Order-state conversions carry only the order header, while item rows are converted one by one
 * through their own pair of methods.
 */
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.LocalStorage;

namespace Brarovo.Front.Api.GarmeZa.Extensions
{
  public static class DtoExtensions
  {
    /// <summary>
    /// True when the row has left the order in any of three ways: deleted before print, deleted
    /// after print, or moved to another order. The same three flags decide which rows count toward
    /// ResultSum in Factory.
    /// </summary>
    public static bool IsDeletedOrMoved(this OrderStateItemDto source)
    {
      return source.IsDeletedBeforePrint || source.IsDeletedAfterPrint || source.IsMovedToAnotherOrder;
    }

    /// <summary>
    /// Fills a new entity through CopyTo so that creation and in-place update share one field list,
    /// and a field added to CopyTo reaches both.
    /// </summary>
    public static OrderStateEntity ToEntity(this OrderStateDto source)
    {
      var entity = new OrderStateEntity();
      source.CopyTo(entity);
      return entity;
    }

    /// <summary>
    /// Overwrites only the header fields of an existing entity. The DTO's item list is not touched,
    /// and any entity field not assigned here keeps its old value.
    /// </summary>
    public static void CopyTo(this OrderStateDto source, OrderStateEntity entity)
    {
      entity.OrderId = source.OrderId;
      entity.Number = source.Number;
      entity.Table = source.Table;
      entity.WaiterName = source.WaiterName;
      entity.UserName = source.UserName;
      entity.ResultSum = source.ResultSum;
      entity.IsDeleted = source.IsDeleted;
      entity.IsClosed = source.IsClosed;
    }

    public static OrderStateDto ToDto(this OrderStateEntity source)
    {
      return new OrderStateDto
      {
        OrderId = source.OrderId,
        Number = source.Number,
        Table = source.Table,
        WaiterName = source.WaiterName,
        UserName = source.UserName,
        ResultSum = source.ResultSum,
        IsDeleted = source.IsDeleted,
        IsClosed = source.IsClosed
      };
    }

    /// <summary>
    /// Uses CopyTo like the order-state overload, so creation and update copy the same fifteen
    /// fields.
    /// </summary>
    public static OrderStateItemEntity ToEntity(this OrderStateItemDto source)
    {
      var entity = new OrderStateItemEntity();
      source.CopyTo(entity);
      return entity;
    }

    public static void CopyTo(this OrderStateItemDto source, OrderStateItemEntity entity)
    {
      entity.OrderItemId = source.OrderItemId;
      entity.OrderId = source.OrderId;
      entity.Name = source.Name;
      entity.Code = source.Code;
      entity.Amount = source.Amount;
      entity.Price = source.Price;
      entity.Units = source.Units;
      entity.Section = source.Section;
      entity.TaxPercent = source.TaxPercent;
      entity.SumBeforeDiscount = source.SumBeforeDiscount;
      entity.SumAfterDiscount = source.SumAfterDiscount;
      entity.IsDeletedBeforePrint = source.IsDeletedBeforePrint;
      entity.IsDeletedAfterPrint = source.IsDeletedAfterPrint;
      entity.IsMovedToAnotherOrder = source.IsMovedToAnotherOrder;
      entity.DeletionReason = source.DeletionReason;
    }

    public static OrderStateItemDto ToDto(this OrderStateItemEntity source)
    {
      return new OrderStateItemDto
      {
        OrderItemId = source.OrderItemId,
        OrderId = source.OrderId,
        Name = source.Name,
        Code = source.Code,
        Amount = source.Amount,
        Price = source.Price,
        Units = source.Units,
        Section = source.Section,
        TaxPercent = source.TaxPercent,
        SumBeforeDiscount = source.SumBeforeDiscount,
        SumAfterDiscount = source.SumAfterDiscount,
        IsDeletedBeforePrint = source.IsDeletedBeforePrint,
        IsDeletedAfterPrint = source.IsDeletedAfterPrint,
        IsMovedToAnotherOrder = source.IsMovedToAnotherOrder,
        DeletionReason = source.DeletionReason
      };
    }

    /// <summary>
    /// Has no CopyTo counterpart, so it always builds a fresh entity. The stored Id and
    /// UploadErrorCount travel with it unchanged.
    /// </summary>
    public static SendEventEntity ToEntity(this SendEventDto source)
    {
      return new SendEventEntity
      {
        Id = source.Id,
        Order = source.Order,
        OrderId = source.OrderId,
        EventType = source.EventType,
        DateTime = source.DateTime,
        Number = source.Number,
        Table = source.Table,
        WaiterName = source.WaiterName,
        UserName = source.UserName,
        ResultSum = source.ResultSum,
        ResultSumBefore = source.ResultSumBefore,
        DiscountSum = source.DiscountSum,
        UploadErrorCount = source.UploadErrorCount
      };
    }

    public static SendEventDto ToDto(this SendEventEntity source)
    {
      return new SendEventDto
      {
        Id = source.Id,
        Order = source.Order,
        OrderId = source.OrderId,
        EventType = source.EventType,
        DateTime = source.DateTime,
        Number = source.Number,
        Table = source.Table,
        WaiterName = source.WaiterName,
        UserName = source.UserName,
        ResultSum = source.ResultSum,
        ResultSumBefore = source.ResultSumBefore,
        DiscountSum = source.DiscountSum,
        UploadErrorCount = source.UploadErrorCount
      };
    }

    /// <summary>
    /// Maps an event item row. Its Sum and SumAfterDiscount are copied as given, not recomputed
    /// from Amount and Price.
    /// </summary>
    public static SendEventItemEntity ToEntity(this SendEventOrderItemDto source)
    {
      return new SendEventItemEntity
      {
        Id = source.Id,
        SendEventId = source.SendEventId,
        Name = source.Name,
        Code = source.Code,
        Amount = source.Amount,
        Price = source.Price,
        Sum = source.Sum,
        SumAfterDiscount = source.SumAfterDiscount,
        DeletionReason = source.DeletionReason
      };
    }

    public static SendEventOrderItemDto ToDto(this SendEventItemEntity source)
    {
      return new SendEventOrderItemDto
      {
        Id = source.Id,
        SendEventId = source.SendEventId,
        Name = source.Name,
        Code = source.Code,
        Amount = source.Amount,
        Price = source.Price,
        Sum = source.Sum,
        SumAfterDiscount = source.SumAfterDiscount,
        DeletionReason = source.DeletionReason
      };
    }
  }
}
