/*
 * Builds an OrderStateDto snapshot of an order by flattening every root item into item rows and
 * pricing each row against the order's applied discounts. A product yields its own row and then
 * its modifiers. A compound item yields its common modifiers, then the primary component and its
 * modifiers, then the secondary component and its modifiers. A service yields one row. Each row's
 * discount and increase come from GetPriceModifiers, and IsSurcharge decides whether a net markup
 * is folded into the price or the sums show a discount. The order total sums SumAfterDiscount over
 * rows not deleted or moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.GarmeZa.Helpers
{
  public static class Factory
  {
    public static OrderStateDto CreateOrderStateDto(IOrder order)
    {
      // ToList runs the lazy iterators once here, so the argument checks and the
      // NotSupportedException for unknown item types surface at this point. The list is then
      // reused for both OrderItems and ResultSum.
      var orderItems = GetOrderItemsDto(order).ToList();
      return new OrderStateDto
      {
        OrderId = order.Id,
        Number = order.Number.ToString(CultureInfo.InvariantCulture),
        Table = order.GetTableNumber(),
        WaiterName = order.Waiter?.Name,
        UserName = PluginContext.Operations.GetCurrentUser()?.Name,
        OrderItems = orderItems,
        IsDeleted = order.Status == OrderStatus.Deleted,
        IsClosed = order.Status == OrderStatus.Closed,
        ResultSum = orderItems.Where(item => !item.IsDeletedBeforePrint && !item.IsDeletedAfterPrint && !item.IsMovedToAnotherOrder)
          .Sum(item => item.SumAfterDiscount),
      };
    }

    private static IEnumerable<OrderStateItemDto> GetOrderItemsDto(IOrder order)
    {
      return order.Items.SelectMany(item => CreateOrderStateItemsDto(order.Id, item, order.AppliedDiscounts));
    }

    private static IEnumerable<OrderStateItemDto> CreateOrderStateItemsDto(Guid orderId, IOrderRootItem orderItem, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      // These checks run only when the sequence is enumerated, since the method is an iterator.
      if (orderItem == null) throw new ArgumentNullException(nameof(orderItem));
      if (discountItems == null) throw new ArgumentNullException(nameof(discountItems));
      switch (orderItem)
      {
        case IOrderProductItem productItem:
          yield return CreateProductItemDto(productItem, orderId, discountItems);
          foreach (var modifier in productItem.AssignedModifiers)
            yield return CreateProductModifierItemDto(modifier, orderId, discountItems);
          break;
        case IOrderCompoundItem compoundItem:
          foreach (var modifier in compoundItem.CommonModifiers)
            yield return CreateProductModifierItemDto(modifier, orderId, discountItems);

          var primaryItem = compoundItem.PrimaryComponent;
          var secondaryItem = compoundItem.SecondaryComponent;
          // With two components each gets half the compound amount, so amount 2 gives 1 to each.
          // With one component it gets the full amount.
          var componentAmount = secondaryItem == null
            ? compoundItem.Amount
            : compoundItem.Amount * 0.5m;

          foreach (var item in CreateCompoundItemsDto(primaryItem, orderId, compoundItem, componentAmount, discountItems))
            yield return item;

          if (secondaryItem != null)
            foreach (var item in CreateCompoundItemsDto(secondaryItem, orderId, compoundItem, componentAmount, discountItems))
              yield return item;

          break;
        case IOrderServiceItem serviceItem:
          yield return CreateServiceItemDto(serviceItem, orderId, discountItems);
          break;
        default: throw new NotSupportedException(orderItem.GetType().Name + " not supported.");
      }
    }

    /// <summary>
    /// In the usual case Price is the open price if set, else the catalogue price, and the discount
    /// shows as SumBeforeDiscount minus SumAfterDiscount. For a surcharge the net cost becomes both
    /// sums and Price is the net cost per unit, rounded: cost 10, amount 2 and increase 1 give
    /// Price 5.50 and both sums 11. A zero Amount would throw in that division.
    /// </summary>
    private static OrderStateItemDto CreateProductItemDto(IOrderProductItem item, Guid orderId, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      var (discount, increase) = GetPriceModifiers(item.Id, discountItems);
      var isSurcharge = IsSurcharge(increase, discount, item.Price, item.Product.Price);
      return new OrderStateItemDto
      {
        OrderItemId = item.Id,
        OrderId = orderId,
        Amount = item.Amount,
        Code = item.Product.Number,
        Name = item.Product.Name,
        Price = !isSurcharge ? (item.OpenPrice ?? item.Product.Price) : ((item.Cost + increase - discount) / item.Amount).MoneyRound(),
        Units = item.Product.MeasuringUnitName,
        Section = GetFiscalSection(item.Product, item.Kitchen),
        TaxPercent = item.TaxPercent,
        SumBeforeDiscount = isSurcharge ? item.Cost + increase - discount : item.Cost,
        SumAfterDiscount = item.Cost + increase - discount,
        IsDeletedAfterPrint = item.Deleted,
        IsDeletedBeforePrint = false,
        IsMovedToAnotherOrder = false,
        DeletionReason = item.DeletionMethod?.Comment
      };
    }

    /// <summary>
    /// Services always count as amount 1 and always report the net cost as Price, surcharge or not.
    /// Only SumBeforeDiscount depends on IsSurcharge.
    /// </summary>
    private static OrderStateItemDto CreateServiceItemDto(IOrderServiceItem item, Guid orderId, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      var (discount, increase) = GetPriceModifiers(item.Id, discountItems);
      var isSurcharge = IsSurcharge(increase, discount, item.Price, item.Service.Price);
      var price = item.Cost + increase - discount;
      return new OrderStateItemDto
      {
        OrderItemId = item.Id,
        OrderId = orderId,
        Amount = 1,
        Code = item.Service.Number,
        Name = item.Service.Name,
        Price = price,
        Units = item.Service.MeasuringUnitName,
        Section = GetFiscalSection(item.Service, item.Kitchen),
        TaxPercent = item.TaxPercent,
        SumBeforeDiscount = isSurcharge ? price : item.Cost,
        SumAfterDiscount = price,
        IsDeletedAfterPrint = item.Deleted,
        IsDeletedBeforePrint = false,
        IsMovedToAnotherOrder = false,
        DeletionReason = item.DeletionMethod?.Comment
      };
    }

    /// <summary>
    /// Uses the same pricing as products but without an open price. IsDeletedBeforePrint and
    /// IsMovedToAnotherOrder are left at false.
    /// </summary>
    private static OrderStateItemDto CreateProductModifierItemDto(IOrderModifierItem modifier, Guid orderId, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      var (discount, increase) = GetPriceModifiers(modifier.Id, discountItems);
      var isSurcharge = IsSurcharge(increase, discount, modifier.Price, modifier.Product.Price);
      return new OrderStateItemDto
      {
        OrderItemId = modifier.Id,
        OrderId = orderId,
        Amount = modifier.Amount,
        Code = modifier.Product.Number,
        Name = modifier.Product.Name,
        Price = isSurcharge ? ((modifier.Cost + increase - discount) / modifier.Amount).MoneyRound() : modifier.Product.Price,
        Units = modifier.Product.MeasuringUnitName,
        Section = GetFiscalSection(modifier.Product, modifier.Kitchen),
        TaxPercent = modifier.TaxPercent,
        SumBeforeDiscount = isSurcharge ? modifier.Cost + increase - discount : modifier.Cost,
        SumAfterDiscount = modifier.Cost + increase - discount,
        IsDeletedAfterPrint = modifier.Deleted,
        DeletionReason = modifier.DeletionMethod?.Comment
      };
    }

    /// <summary>
    /// A row counts as a surcharge when increases outweigh discounts or its price is above the
    /// catalogue price. For example, discount 2, increase 1 and equal prices give false.
    /// </summary>
    private static bool IsSurcharge(decimal increase, decimal discount, decimal itemPrice, decimal productPrice) => increase > discount || itemPrice > productPrice;

    /// <summary>
    /// Components take their amount, kitchen, deletion flag and reason from the enclosing compound
    /// item, while price, tax and discounts are their own. The surcharge Price divides by the given
    /// share amount.
    /// </summary>
    private static OrderStateItemDto CreateCompoundItemDto(IOrderCompoundItemComponent component, Guid orderId, IOrderCompoundItem compoundItem, decimal amount, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      var (discount, increase) = GetPriceModifiers(component.Id, discountItems);
      var isSurcharge = IsSurcharge(increase, discount, component.Price, component.Product.Price);
      return new OrderStateItemDto
      {
        OrderItemId = component.Id,
        OrderId = orderId,
        Amount = amount,
        Code = component.Product.Number,
        Name = component.Product.Name,
        Price = isSurcharge ? ((component.Cost + increase - discount) / amount).MoneyRound() : component.Product.Price,
        Units = component.Product.MeasuringUnitName,
        Section = GetFiscalSection(component.Product, compoundItem.Kitchen),
        TaxPercent = component.TaxPercent,
        SumBeforeDiscount = isSurcharge ? component.Cost + increase - discount : component.Cost,
        SumAfterDiscount = component.Cost + increase - discount,
        IsDeletedBeforePrint = false,
        IsDeletedAfterPrint = compoundItem.Deleted,
        IsMovedToAnotherOrder = false,
        DeletionReason = compoundItem.DeletionMethod?.Comment
      };
    }

    private static IEnumerable<OrderStateItemDto> CreateCompoundItemsDto(IOrderCompoundItemComponent component, Guid orderId, IOrderCompoundItem compoundItem, decimal componentAmount, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      yield return CreateCompoundItemDto(component, orderId, compoundItem, componentAmount, discountItems);
      foreach (var modifier in component.Modifiers)
        yield return CreateProductModifierItemDto(modifier, orderId, discountItems);
    }

    /// <summary>
    /// Entries whose overall DiscountSum is positive count as discounts, and negative ones count as
    /// increases, negated to positive. Rounding entries are skipped, and items missing from an
    /// entry add 0. Example: if discount A gives the item 2 and increase B gives it -1, the result
    /// is (2, 1).
    /// </summary>
    private static (decimal discountSum, decimal increaseSum) GetPriceModifiers(Guid orderItemId, IReadOnlyList<IAppliedDiscountItem> discountItems)
    {
      var discount = discountItems
        .Where(item => !item.IsRounding && item.DiscountSum > 0)
        .Sum(item => item.DiscountSumByOrderItemId.GetOrDefault(orderItemId));

      var increase = discountItems
        .Where(item => !item.IsRounding && item.DiscountSum < 0)
        .Sum(item => -item.DiscountSumByOrderItemId.GetOrDefault(orderItemId));

      return (discount, increase);
    }

    /// <summary>
    /// Maps the product's cooking place type through the section's terminal group map, defaulting
    /// to 1, and returns it zero-based. A map value of 3 gives 2, and a missing type gives 0.
    /// </summary>
    private static int GetFiscalSection(IProduct item, IRestaurantSection section)
    {
      if (!section.TerminalsGroup.FiscalSectionMap.TryGetValue(item.CookingPlaceType.Id, out var fiscalSection))
        fiscalSection = 1;
      return fiscalSection - 1;
    }
  }
}
