/*
 * Registers the cash register factory with the host and keeps a stored state for each order,
 * turning differences between successive states into events that are saved and handed to an
 * uploader. If registration is refused, the constructor stops early and sets up nothing else.
 * Otherwise it initializes Services and then subscribes to receipt point-of-sale resolution, order
 * changes and culture changes. Each registration result goes on one stack, so Dispose releases
 * them in reverse order.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;
using Brarovo.Front.Api.GarmeZa.Helpers;
using Brarovo.Front.Api.GarmeZa.InternalServices;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting;

namespace Brarovo.Front.Api.GarmeZa
{
    [PluginLicenseModuleId(21043918)]
    public sealed class IxrinixPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Id of the last order whose change was handled on this terminal. When a different order
        /// changes, this order is looked up to spot items moved between the two.
        /// </summary>
        private Guid? prevOrderId;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public IxrinixPlugin()
        {
            PluginContext.Log.Info("Registering Ixrinix plugin...");

            var posList = PluginContext.Operations.GetHostTerminalPointsOfSale();
            var currentPos = posList.FirstOrDefault();

            var cashRegisterFactory = new IxrinixFactory();
            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn("Ixrinix plugin registration error: code=" + cashRegisterFactory.FactoryCode +
                    ", description=" + cashRegisterFactory.Description + ", reason: " + ex.Message);
                return;
            }

            Services.Instance.Init();
            subscriptions.Push(Services.Instance);

            if (currentPos != null)
            {
                // Receipt point-of-sale resolution answers with the first point of sale found at
                // construction; if there was none, no handler is attached.
                subscriptions.Push(PluginContext.Notifications.BillChequePosResolving.Subscribe(_ => currentPos));
            }

            subscriptions.Push(Services.Instance.Notifications.SubscribeOrderChanged(OrderChanged));
            subscriptions.Push(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures => ReinitializeCulture(cultures.Item1, cultures.Item2)));
            Services.Instance.Storage.UpdateScript_RMS54230();
            PluginContext.Log.Info("Ixrinix factory: code=" + cashRegisterFactory.FactoryCode + ", description='" +
                cashRegisterFactory.Description + "' was successfully registered on server.");
        }

        private void ReinitializeCulture(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // The host terminal's settings are used only when both cultures are missing. Both the
            // current thread and the defaults for new threads are set.
            if (culture == null && uiCulture == null)
            {
                var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = hostTerminalSettings.Culture;
                uiCulture = hostTerminalSettings.UICulture;
            }

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        private bool OrderChanged(Data.Common.EntityChangedEventArgs<IOrder> e)
        {
            // The previous order is fetched only if it exists and differs from the changed one, so
            // that its items can show which missing items moved there.
            var prevOrderEntity = prevOrderId.HasValue && e.Entity.Id != prevOrderId.Value
                ? PluginContext.Operations.TryGetOrderById(prevOrderId.Value)
                : null;
            var lastState = TryGetOrderState(e.Entity.Id);
            var currentState = GetCurrentOrderState(e.Entity, lastState, prevOrderEntity?.Items);

            // The new state is saved before the other-terminal check, so the stored state stays
            // current even when no events are built here.
            Services.Instance.Storage.InsertOrUpdate(currentState);

            if (e.Entity.LastChangedByOtherTerminal())
            {
                // В случае измененного заказа с другого терминала кассовые сообщения будут сформированы
                // со стороны того терминала, который породил изменение. Поэтому не нужно здесь формировать их повторно.
                return false;
            }

            var events = OrderDiffBuilder.GetDiffEvents(lastState, currentState).ToList();
            if (events.Any())
            {
                Services.Instance.Storage.Insert(events);
                Services.Instance.EventUploader.OrderChanged();
            }

            // This line is reached only for local changes, so a change from another terminal
            // leaves the remembered order as it was.
            prevOrderId = e.Entity.Id;

            // Returns true only when the order becomes deleted with this change: there was no
            // earlier state, or the earlier state was neither deleted nor closed, and the current
            // state is deleted. An order that was already closed and is then deleted gives false.
            return (lastState == null || (!lastState.IsDeleted && !lastState.IsClosed)) && currentState.IsDeleted;
        }

        private static OrderStateDto TryGetOrderState(Guid orderId)
        {
            return Services.Instance.Storage.TryGetOrderState(orderId);
        }

        private static OrderStateDto GetCurrentOrderState(IOrder order, OrderStateDto lastState,
            IReadOnlyList<IOrderRootItem> possibleMovedOrderItems)
        {
            var state = Factory.CreateOrderStateDto(order);
            if (lastState == null)
            {
                return state;
            }

            // Closed is sticky: once a stored state is closed, every later state stays closed.
            state.IsClosed |= lastState.IsClosed;

            // Items in the last state but absent now are carried over. Each is flagged moved if
            // storage records the move or the previous order holds the same id, and deleted before
            // print otherwise. For example, last items A and B with current item A, where B is
            // found in the previous order, gives A plus B marked moved.
            foreach (var itemDto in lastState.OrderItems)
            {
                if (state.OrderItems.All(item => item.OrderItemId != itemDto.OrderItemId))
                {
                    var deletedOrMovedItem = itemDto.Clone();

                    if (Services.Instance.Storage.TryFindMovedOrderItem(itemDto.OrderItemId, order.Id)
                        || (possibleMovedOrderItems?.Any(item => item.Id == itemDto.OrderItemId) ?? false))
                    {
                        deletedOrMovedItem.IsMovedToAnotherOrder = true;
                    }
                    else
                    {
                        deletedOrMovedItem.IsDeletedBeforePrint = true;
                    }

                    state.OrderItems.Add(deletedOrMovedItem);
                }
            }

            return state;
        }

        public void Dispose()
        {
            Services.Instance.Notifications.NotifyBeforePluginDispose();
            // A RemotingException from one subscription is ignored so the remaining ones are still
            // disposed; any other exception ends the loop.
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (RemotingException)
                {
                }
            }
        }
    }
}
