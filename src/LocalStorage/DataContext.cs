/*
 * A LINQ to SQL context over one SQL Server Compact connection that reads and writes four tables:
 * order snapshots, their item rows, queued send events and the items of each event. Every public
 * method runs its body through ExecuteDatabaseOperation, which logs any exception and rethrows it.
 * Each write method calls SubmitChanges itself, so every call commits on its own. The two upserts
 * first load the row by key through this same context. If the row is missing they queue an insert
 * built from the DTO; otherwise they copy the DTO onto the tracked entity, so that SubmitChanges
 * writes an update. Send events are read in ascending Order, so the oldest queued event comes
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;

namespace Brarovo.Front.Api.GarmeZa.LocalStorage
{
    internal sealed class DataContext : System.Data.Linq.DataContext
    {
        /// <summary>
        /// Read from PluginContext on each access rather than cached, so whatever logger it holds
        /// at the time of a failure is the one used.
        /// </summary>
        private static ILog Log => PluginContext.Log;

        /// <summary>
        /// Each property calls GetTable every time it is read; the queries below are built on these
        /// tables and run against the connection passed to the constructor.
        /// </summary>
        private Table<SendEventEntity> SendEvents => this.GetTable<SendEventEntity>();
        private Table<SendEventItemEntity> SendEventItems => this.GetTable<SendEventItemEntity>();
        private Table<OrderStateEntity> OrderStates => this.GetTable<OrderStateEntity>();
        private Table<OrderStateItemEntity> OrderItemStates => this.GetTable<OrderStateItemEntity>();

        public DataContext(SqlCeConnection fileOrServerOrConnection)
            : base(fileOrServerOrConnection)
        {
        }

        /// <summary>
        /// Returns null when no row has this OrderId.
        /// </summary>
        public OrderStateEntity TryGetOrderState(Guid orderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderStates.FirstOrDefault(item => item.OrderId == orderId));
        }

        public void InsertOrUpdate(OrderStateDto orderStateDto)
        {
            ExecuteDatabaseOperation(() =>
            {
                // The lookup goes through this context, so a found entity is tracked and the
                // values CopyTo writes onto it are picked up by the SubmitChanges below.
                var order = TryGetOrderState(orderStateDto.OrderId);
                if (order == null)
                {
                    OrderStates.InsertOnSubmit(orderStateDto.ToEntity());
                }
                else
                {
                    orderStateDto.CopyTo(order);
                }

                SubmitChanges();
            });
        }

        public List<OrderStateItemEntity> GetOrderStateItems(Guid orderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderItemStates.Where(item => item.OrderId == orderId).ToList());
        }

        /// <summary>
        /// Returns rows deleted before or after print that were not moved. A row with
        /// IsDeletedAfterPrint set and IsMovedToAnotherOrder clear is returned; the same row with
        /// IsMovedToAnotherOrder set is left out of both this list and the non-deleted one.
        /// </summary>
        public List<OrderStateItemEntity> GetDeletedOrderStateItems(Guid orderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderItemStates.Where(item => item.OrderId == orderId && !item.IsMovedToAnotherOrder && (item.IsDeletedBeforePrint || item.IsDeletedAfterPrint)).ToList());
        }

        public List<OrderStateItemEntity> GetNonDeletedOrderStateItems(Guid orderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderItemStates.Where(item =>
                                                                         item.OrderId == orderId
                                                                         && !item.IsMovedToAnotherOrder
                                                                         && !item.IsDeletedBeforePrint
                                                                         && !item.IsDeletedAfterPrint).ToList());
        }

        /// <summary>
        /// The item key pairs OrderItemId with OrderId, so one item id can have a row under each
        /// order it was stored for; both parts are needed to find a single row.
        /// </summary>
        private OrderStateItemEntity TryGetOrderStateItem(Guid orderItemId, Guid orderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderItemStates.FirstOrDefault(item => item.OrderItemId == orderItemId && item.OrderId == orderId));
        }

        public void InsertOrUpdate(OrderStateItemDto orderStateItemDto)
        {
            ExecuteDatabaseOperation(() =>
            {
                var orderItem = TryGetOrderStateItem(orderStateItemDto.OrderItemId, orderStateItemDto.OrderId);
                if (orderItem == null)
                {
                    OrderItemStates.InsertOnSubmit(orderStateItemDto.ToEntity());
                }
                else
                {
                    orderStateItemDto.CopyTo(orderItem);
                }

                SubmitChanges();
            });
        }

        /// <summary>
        /// True when a live row for this item exists under any order other than lastOrderId. For
        /// example, item X stored live under orders A and B, with lastOrderId B, gives true because
        /// of the row under A.
        /// </summary>
        public bool TryFindMovedOrderItem(Guid orderItemId, Guid lastOrderId)
        {
            return
                ExecuteDatabaseOperation(() => OrderItemStates.Any(item => !item.IsDeletedBeforePrint &&
                                                                           !item.IsDeletedAfterPrint &&
                                                                           !item.IsMovedToAnotherOrder &&
                                                                           item.OrderItemId == orderItemId &&
                                                                           item.OrderId != lastOrderId));
        }

        public void Insert(SendEventDto sendEventDto)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Order is generated by the database and is filled in when SubmitChanges inserts
                // the row.
                SendEvents.InsertOnSubmit(sendEventDto.ToEntity());
                SubmitChanges();
            });
        }

        /// <summary>
        /// With no orderId this returns the oldest event in the whole queue; with an orderId, the
        /// oldest event for that order. Returns null when nothing matches.
        /// </summary>
        public SendEventEntity TryGetFirstSendEvent(Guid? orderId = null)
        {
            return
            ExecuteDatabaseOperation(() =>
            orderId == null
            ? SendEvents.OrderBy(item => item.Order).FirstOrDefault()
            : SendEvents.Where(item => item.OrderId == orderId.Value).OrderBy(item => item.Order).FirstOrDefault());
        }

        public void DeleteSendEvent(Guid sendEventId)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Id is the primary key, so at most one row matches; when none matches,
                // SubmitChanges has nothing to write.
                SendEvents.DeleteAllOnSubmit(SendEvents.Where(item => item.Id == sendEventId));
                SubmitChanges();
            });
        }

        public void UpdateIncreaseErrorCount(Guid sendEventId)
        {
            ExecuteDatabaseOperation(() =>
            {
                // SingleOrDefault gives null for an unknown id, and the count is then left
                // unchanged.
                var sendEvent = SendEvents.SingleOrDefault(item => item.Id == sendEventId);
                if (sendEvent != null)
                {
                    sendEvent.UploadErrorCount++;
                }

                SubmitChanges();
            });
        }

        public int CalcSendEventsCount()
        {
            return ExecuteDatabaseOperation(() => SendEvents.Count());
        }

        public void Insert(SendEventOrderItemDto sendEventOrderItemDto)
        {
            ExecuteDatabaseOperation(() =>
            {
                SendEventItems.InsertOnSubmit(sendEventOrderItemDto.ToEntity());
                SubmitChanges();
            });
        }

        public List<SendEventItemEntity> GetSendEventItems(Guid sendEventId)
        {
            return
                ExecuteDatabaseOperation(() => SendEventItems.Where(item => item.SendEventId == sendEventId).ToList());
        }

        public void DeleteSendEventItems(Guid sendEventId)
        {
            ExecuteDatabaseOperation(() =>
            {
                SendEventItems.DeleteAllOnSubmit(SendEventItems.Where(item => item.SendEventId == sendEventId));
                SubmitChanges();
            });
        }
        
        /// <summary>
        /// A bare throw keeps the original stack trace. Calls nest, as TryGetOrderState does inside
        /// InsertOrUpdate, so a failure in the inner call is logged by each wrapper it passes
        /// through.
        /// </summary>
        private static void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Log.Error("Database operation failed.", exception);
                throw;
            }
        }

        /// <summary>
        /// The lambdas passed here end in FirstOrDefault, ToList, Any or Count, so each query runs
        /// inside the try and its errors are logged. A deferred query would run after this method
        /// returns and outside the try.
        /// </summary>
        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception exception)
            {
                Log.Error("Database operation failed.", exception);
                throw;
            }
        }
    }
}
