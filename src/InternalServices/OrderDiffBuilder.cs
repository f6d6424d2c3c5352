/*
 * Turns two snapshots of one order into the ordered list of events that lead from the first to the
 * second. GetDiffEvents walks a running item list (itemsAfter) from the earlier state towards the
 * later one, and takes a copy before each step so that every event carries the totals before and
 * after that step. Events are added in a fixed order: open, amount changes, additions, deletions,
 * info edit, order delete. Every event is built through CreateEvent, which stamps a fresh id and
 * the current local time. The sum helpers count only items that are not deleted or moved.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;

namespace Brarovo.Front.Api.GarmeZa.InternalServices
{
    public static class OrderDiffBuilder
    {
        /// <summary>
        /// A null stateBefore means the order is new: a synthetic empty open state stands in as the
        /// baseline, and an Open event comes first. A closed stateBefore yields no events at all.
        /// </summary>
        public static IEnumerable<SendEventDto> GetDiffEvents(OrderStateDto stateBefore, OrderStateDto stateAfter)
        {
            if (stateAfter == null)
            {
                throw new ArgumentNullException(nameof(stateAfter));
            }

            if (stateBefore != null && stateBefore.OrderId != stateAfter.OrderId)
            {
                throw new ArgumentException("Order ids do not match");
            }

            var events = new List<SendEventDto>();

            if (stateBefore != null && stateBefore.IsClosed)
            {
                return events;
            }

            OrderStateDto stateAfterOpen;

            if (stateBefore == null)
            {
                stateAfterOpen = CreateOrderOpenState(stateAfter);

                events.Add(CreateOpenEvent(stateAfter));
            }
            else
            {
                stateAfterOpen = stateBefore;
            }

            // Running list that each later step edits, so every event's "before" totals reflect
            // the events already emitted.
            var itemsAfter = new List<OrderStateItemDto>(stateAfterOpen.OrderItems);
            List<OrderStateItemDto> itemsBefore;

            // Only live items on both sides are paired by OrderItemId. An item whose amount
            // changed is swapped into the running list, so later totals use its new amount and
            // sum.
            foreach (var itemAfter in stateAfter.OrderItems.Where(orderItem => !orderItem.IsDeletedOrMoved()))
            {
                var item = stateAfterOpen.OrderItems.FirstOrDefault(itm => itm.OrderItemId == itemAfter.OrderItemId && !itm.IsDeletedOrMoved());

                if (item != null && item.Amount != itemAfter.Amount)
                {
                    itemsBefore = new List<OrderStateItemDto>(itemsAfter);

                    itemsAfter.Replace(item, itemAfter);
                    events.AddRange(CreateAmountChangeEvent(stateAfterOpen, itemsBefore, itemsAfter, item, itemAfter));
                }
            }

            // New items are live in stateAfter and have no live counterpart in the baseline. An id
            // that was deleted in the baseline and live again now counts as new.
            var newItems = stateAfter.OrderItems.Where(orderItem => !orderItem.IsDeletedOrMoved() && stateAfterOpen.OrderItems.All(item => item.OrderItemId != orderItem.OrderItemId || item.IsDeletedOrMoved())).ToList();

            if (newItems.Any())
            {
                itemsBefore = new List<OrderStateItemDto>(itemsAfter);

                itemsAfter.AddRange(newItems);

                events.Add(CreateItemsAddEvent(stateAfterOpen, itemsBefore, itemsAfter, newItems));
            }

            // A live baseline item counts as deleted if it is absent from stateAfter (the baseline
            // copy is reported) or is deleted or moved there (the later copy is reported, which
            // carries DeletionReason).
            var newDeletedItems = stateAfterOpen.OrderItems.Where(orderItem => !orderItem.IsDeletedOrMoved()).SelectMany(orderItem =>
            {
                var newItem = stateAfter.OrderItems.FirstOrDefault(item => item.OrderItemId == orderItem.OrderItemId);

                if (newItem == null)
                {
                    return Enumerable.Repeat(orderItem, 1);
                }
                else if (newItem.IsDeletedOrMoved())
                {
                    return Enumerable.Repeat(newItem, 1);
                }
                else
                {
                    return Enumerable.Empty<OrderStateItemDto>();
                }
            }).ToList();

            if (newDeletedItems.Any())
            {
                itemsBefore = new List<OrderStateItemDto>(itemsAfter);

                // Removal matches by id, so every running entry with a deleted id is dropped.
                itemsAfter.RemoveAll(item => newDeletedItems.Any(x => x.OrderItemId == item.OrderItemId));

                events.Add(CreateItemsDeleteEvent(stateAfterOpen, itemsBefore, itemsAfter, newDeletedItems));
            }

            // The info-edit step compares the running list with the full later list, so any total
            // difference the item events did not explain, such as a changed discount, shows up
            // here.
            itemsBefore = new List<OrderStateItemDto>(itemsAfter);
            itemsAfter = new List<OrderStateItemDto>(stateAfter.OrderItems);

            var editInfoEvent = CreateEditInfoEvent(itemsBefore, itemsAfter, stateAfterOpen, stateAfter);

            if (editInfoEvent != null)
            {
                events.Add(editInfoEvent);
            }

            // The order-delete event is raised only on the change from not deleted to deleted, and
            // always comes last.
            if (!stateAfterOpen.IsDeleted && stateAfter.IsDeleted)
            {
                events.Add(CreateOrderDeleteEvent(stateAfter));
            }

            return events;
        }

        /// <summary>
        /// OrderItems is not set here, so the open state starts without the later state's items and
        /// every live later item is reported as added.
        /// </summary>
        private static OrderStateDto CreateOrderOpenState(OrderStateDto stateAfter) => new OrderStateDto
        {
            OrderId = stateAfter.OrderId,
            Number = stateAfter.Number,
            Table = stateAfter.Table,
            WaiterName = stateAfter.WaiterName,
            UserName = stateAfter.UserName,
            ResultSum = 0m,
            IsDeleted = false
        };

        private static SendEventDto CreateOpenEvent(OrderStateDto state) => CreateEvent(state, SendEventType.Open, 0m, 0m, 0m, null);

        /// <summary>
        /// An amount rise with a sum drop, or the reverse, is split into an item event plus an
        /// InfoEdit. Otherwise one event carries the absolute differences. For example, amount 2→3
        /// with sum 200→300 at price 100 gives amount 1, sum 100, ItemsAdd.
        /// </summary>
        private static IList<SendEventDto> CreateAmountChangeEvent(OrderStateDto state, IList<OrderStateItemDto> itemsBefore, IList<OrderStateItemDto> itemsAfter, OrderStateItemDto itemBefore, OrderStateItemDto itemAfter)
        {
            if (itemAfter.Amount > itemBefore.Amount && itemAfter.SumAfterDiscount < itemBefore.SumAfterDiscount || itemAfter.Amount < itemBefore.Amount && itemAfter.SumAfterDiscount > itemBefore.SumAfterDiscount)
            {
                return AmountChangeAndInfoEditEvent(state, itemsBefore, itemsAfter, itemBefore, itemAfter);
            }

            var amount = Math.Abs(itemAfter.Amount - itemBefore.Amount);
            var sum = Math.Abs(itemAfter.SumAfterDiscount - itemBefore.SumAfterDiscount);

            // Uses the earlier item's price to split the sum difference into a gross sum and a
            // discounted sum.
            var (price, amountSum, amountSumAfterDiscount) = GetItemSumOrDefault(itemBefore.Price, amount, sum);

            var eventItems = new List<SendEventOrderItemDto>
            {
                new SendEventOrderItemDto
                {
                    Name = itemBefore.Name,
                    Amount = amount,
                    Code = itemBefore.Code,
                    Price = price,
                    Sum = amountSum,
                    SumAfterDiscount = amountSumAfterDiscount
                }
            };

            var type = itemAfter.Amount > itemBefore.Amount ? SendEventType.ItemsAdd : SendEventType.ItemsDelete;

            var sendEvent = CreateEvent(state, type, GetResultSum(itemsAfter), GetResultSum(itemsBefore), GetDiscountSum(itemsAfter), eventItems);

            return new List<SendEventDto> { sendEvent };
        }

        /// <summary>
        /// The item event uses the list price for the amount difference, and the InfoEdit takes up
        /// the remainder. For example, before amount 2 and sum 200, after amount 3 and sum 150,
        /// price 100: the ItemsAdd moves the total from R to R+100, then the InfoEdit moves it from
        /// R+100 to the real later total.
        /// </summary>
        private static IList<SendEventDto> AmountChangeAndInfoEditEvent(OrderStateDto state, IList<OrderStateItemDto> itemsBefore, IList<OrderStateItemDto> itemsAfter, OrderStateItemDto itemBefore, OrderStateItemDto itemAfter)
        {
            var amount = Math.Abs(itemAfter.Amount - itemBefore.Amount);
            var sum = MoneyUtils.MoneyRound(amount * itemBefore.Price);
            var type = itemAfter.Amount > itemBefore.Amount ? SendEventType.ItemsAdd : SendEventType.ItemsDelete;

            var updatedItemBefore = itemBefore.Clone();

            updatedItemBefore.Amount = amount;
            updatedItemBefore.SumBeforeDiscount = sum;
            updatedItemBefore.SumAfterDiscount = sum;

            // SumAfterDiscount is left unset, so this item reports only the undiscounted sum.
            var eventItems = new List<SendEventOrderItemDto>
            {
                new SendEventOrderItemDto
                {
                    Name = updatedItemBefore.Name,
                    Amount = amount,
                    Code = updatedItemBefore.Code,
                    Price = updatedItemBefore.Price,
                    Sum = sum
                }
            };

            new List<OrderStateItemDto>(itemsBefore).Replace(itemBefore, updatedItemBefore);

            // The total after the item event is derived from the before total, not from
            // itemsAfter, because itemsAfter already holds the discounted later sum.
            var sendEvent1 = CreateEvent(state, type, GetResultSum(itemsBefore) + (type == SendEventType.ItemsAdd ? sum : -sum), GetResultSum(itemsBefore), GetDiscountSum(itemsBefore), eventItems);
            var sendEvent2 = CreateEvent(state, SendEventType.InfoEdit, GetResultSum(itemsAfter), sendEvent1.ResultSum, GetDiscountSum(itemsAfter), null);

            return new List<SendEventDto> { sendEvent1, sendEvent2 };
        }

        private static SendEventDto CreateItemsAddEvent(OrderStateDto state, IList<OrderStateItemDto> itemsBefore, IList<OrderStateItemDto> itemsAfter, IList<OrderStateItemDto> itemsToAdd)
        {
            // The local named amount holds a gross sum from GetItemSumOrDefault, not a quantity.
            // It fills Sum, while Amount comes from the item itself.
            var eventItems = itemsToAdd.Select(itemToAdd =>
            {
                var (price, amount, amountSumAfterDiscount) = GetItemSumOrDefault(itemToAdd.Price, itemToAdd.Amount, itemToAdd.SumAfterDiscount);

                return new SendEventOrderItemDto
                {
                    Name = itemToAdd.Name,
                    Amount = itemToAdd.Amount,
                    Code = itemToAdd.Code,
                    Price = price,
                    Sum = amount,
                    SumAfterDiscount = amountSumAfterDiscount
                };
            })
            .ToList();

            return CreateEvent(state, SendEventType.ItemsAdd, GetResultSum(itemsAfter), GetResultSum(itemsBefore), GetDiscountSum(itemsAfter), eventItems);
        }

        /// <summary>
        /// Deleted items are reported with their stored sums and deletion reason as they are, with
        /// no price reconstruction.
        /// </summary>
        private static SendEventDto CreateItemsDeleteEvent(OrderStateDto state, IList<OrderStateItemDto> itemsBefore, IList<OrderStateItemDto> itemsAfter, IList<OrderStateItemDto> itemsToDelete)
        {
            var eventItems = itemsToDelete.Select(itemToDelete => new SendEventOrderItemDto
            {
                Name = itemToDelete.Name,
                Amount = itemToDelete.Amount,
                Code = itemToDelete.Code,
                Price = itemToDelete.Price,
                Sum = itemToDelete.SumBeforeDiscount,
                SumAfterDiscount = itemToDelete.SumAfterDiscount,
                DeletionReason = itemToDelete.DeletionReason
            })
            .ToList();

            return CreateEvent(state, SendEventType.ItemsDelete, GetResultSum(itemsAfter), GetResultSum(itemsBefore), GetDiscountSum(itemsAfter), eventItems);
        }

        /// <summary>
        /// Returns null when the table, the live total, the user and the waiter all match. Header
        /// fields come from stateAfter. Table is set only when it changed, and is null otherwise.
        /// </summary>
        private static SendEventDto CreateEditInfoEvent(IList<OrderStateItemDto> itemsBefore, IList<OrderStateItemDto> itemsAfter, OrderStateDto stateBefore, OrderStateDto stateAfter)
        {
            if (stateBefore.Table == stateAfter.Table
                && GetResultSum(itemsBefore) == GetResultSum(itemsAfter)
                && stateBefore.UserName == stateAfter.UserName
                && stateBefore.WaiterName == stateAfter.WaiterName)
            {
                return null;
            }

            var sendEvent = CreateEvent(stateAfter, SendEventType.InfoEdit, GetResultSum(itemsAfter), GetResultSum(itemsBefore), GetDiscountSum(itemsAfter), null);

            sendEvent.Table = stateBefore.Table != stateAfter.Table ? stateAfter.Table : null;

            return sendEvent;
        }

        private static SendEventDto CreateOrderDeleteEvent(OrderStateDto after)
        {
            // If any item was deleted after printing, the order delete is reported as
            // AnnulPrintedCheque instead of Delete.
            var anyItemDeletedAfterPrint = after.OrderItems.Any(item => item.IsDeletedAfterPrint);

            return CreateEvent(after, anyItemDeletedAfterPrint ? SendEventType.AnnulPrintedCheque : SendEventType.Delete, 0m, 0m, 0m, null);
        }

        /// <summary>
        /// ResultSumBefore is null when the total did not move, and DiscountSum is null when it is
        /// zero. The passed item DTOs are changed in place: each gets this event's id, and
        /// SumAfterDiscount is cleared when it equals Sum. A null items argument gives an empty
        /// list.
        /// </summary>
        private static SendEventDto CreateEvent(OrderStateDto state, SendEventType eventType, decimal resultSum, decimal resultSumBefore, decimal discountSum, IList<SendEventOrderItemDto> items)
        {
            var sendEventId = Guid.NewGuid();

            return new SendEventDto
            {
                Id = sendEventId,
                EventType = eventType,
                DateTime = DateTime.Now,
                OrderId = state.OrderId,
                Number = state.Number,
                Table = state.Table,
                UserName = state.UserName,
                WaiterName = state.WaiterName,
                ResultSum = resultSum,
                ResultSumBefore = resultSumBefore != resultSum ? resultSumBefore : (decimal?)null,
                DiscountSum = discountSum != decimal.Zero ? discountSum : (decimal?)null,
                OrderItems = (items != null
                    ? items.Select(item =>
                    {
                        item.SendEventId = sendEventId;

                        if (item.SumAfterDiscount == item.Sum)
                        {
                            item.SumAfterDiscount = null;
                        }

                        return item;
                    }).ToList()
                    : null) ?? new List<SendEventOrderItemDto>()
            };
        }

        /// <summary>
        /// Total after discount, counting only items that are not deleted or moved.
        /// </summary>
        private static decimal GetResultSum(IList<OrderStateItemDto> items) => items.Where(item => !item.IsDeletedOrMoved()).Sum(item => item.SumAfterDiscount);

        /// <summary>
        /// Discount is the gross sum minus the discounted sum, over live items only.
        /// </summary>
        private static decimal GetDiscountSum(IList<OrderStateItemDto> items) => items.Where(item => !item.IsDeletedOrMoved()).Sum(item => item.SumBeforeDiscount - item.SumAfterDiscount);

        /// <summary>
        /// Returns (price, gross sum, discounted sum). If the rounded price times amount equals
        /// actualSum, there is no discount. If it is higher, the difference is treated as a
        /// discount. If it is lower, the price is recomputed from actualSum: price 10, amount 3,
        /// actual 36 gives price 12.
        /// </summary>
        private static (decimal, decimal, decimal) GetItemSumOrDefault(decimal price, decimal amount, decimal actualSum)
        {
            var calcSum = (price * amount).MoneyRound();

            if (calcSum == actualSum)
            {
                return (price, actualSum, actualSum);
            }
            else if (calcSum > actualSum)
            {
                return (price, calcSum, actualSum);
            }
            else
            {
                return ((actualSum / amount).MoneyRound(), actualSum, actualSum);
            }
        }
    }
}
