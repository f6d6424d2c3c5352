/*
 * Bridges host notifications from PluginContext to single-slot callbacks that other services
 * register at run time. Each Subscribe* method stores one delegate in a field under the gate lock
 * and returns a disposable that clears it. Subscribe wires the host streams and the Windows
 * session-ending event to those fields. When an event fires, the lambda reads the current field
 * and calls it, or reacts on its own if the slot is empty: before-events throw
 * OperationCanceledException, while user changes only log and show a message. Handlers and
 * Subscribe can be set up in either order, because each lambda reads the field when the event
 * fires, not when it subscribes.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using Microsoft.Win32;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.GarmeZa.Protocol;

namespace Brarovo.Front.Api.GarmeZa.InternalServices
{
    public sealed class Notifications
    {
        /// <summary>
        /// Guards writes to the handler fields in the Subscribe* methods and their disposables; the
        /// event lambdas read the fields without taking it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// A true result means the change is also reported as a deletion through
        /// orderDeletedHandler.
        /// </summary>
        private Func<EntityChangedEventArgs<IOrder>, bool> orderChangedHandler;
        private Action<(IOrder order, IUser user, IViewManager viewManager)> beforeOrderDeleteHandler;
        private Action<(IOrder order, IReadOnlyCollection<IOrderCookingItem> cookingItems, IViewManager viewManager)> beforeServiceChequeHandler;
        private Action<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> beforeOrderBillHandler;
        /// <summary>
        /// The only handler that returns a value; the print hook in Subscribe hands it back to the
        /// host.
        /// </summary>
        private Func<(Guid documentId, Document document), TextDocumentExtensions> beforeTextDocumentPrintHandler;
        private Action<IUser> userChangedHandler;
        private Action<IOrder> orderDeletedHandler;
        private Action beforePluginDisposeHandler;
        private Action beforeSessionEndHandler;

        
        /// <summary>
        /// Hooks every host stream plus SystemEvents.SessionEnding and returns one
        /// CompositeDisposable. Disposing it removes all of them, including the static session
        /// hook, which otherwise keeps this instance referenced.
        /// </summary>
        public IDisposable Subscribe()
        {
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            var result = new CompositeDisposable();

            // A null handler yields a null bool?, which ?? false turns into no deletion call; only
            // a true result forwards args.Entity. Example: if the handler returns true for a
            // changed order, orderDeletedHandler receives that same order.
            result.Add(PluginContext.Notifications.OrderChanged.Subscribe(args =>
            {
                var lastEvent = orderChangedHandler?.Invoke(args);
                if (lastEvent ?? false)
                {
                    orderDeletedHandler?.Invoke(args.Entity);
                }
            }));
            result.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(args =>
            {
                // Copied into a local so the null check and the call see the same delegate even if
                // it is unsubscribed concurrently.
                var handler = this.beforeOrderDeleteHandler;
                if (handler == null)
                {
                    // With no handler, the callback throws OperationCanceledException carrying the
                    // resource message instead of returning.
                    throw new OperationCanceledException(IxrinixResources.OrderDeleteErrorIxrinixNotStarted);
                }
                handler(args);
            }));
            result.Add(PluginContext.Notifications.BeforeServiceCheque.Subscribe(args =>
            {
                var handler = this.beforeServiceChequeHandler;
                if (handler == null)
                {
                    // Item4 is the view manager; the popup is shown before throwing so the user
                    // sees the reason on screen.
                    args.Item4.ShowErrorPopup(IxrinixResources.ServiceChequeErrorIxrinixNotStarted);
                    throw new OperationCanceledException(IxrinixResources.ServiceChequeErrorIxrinixNotStarted);
                }
                // Item3 of the host tuple is dropped; the handler gets only the order, the cooking
                // items and the view manager.
                handler((args.Item1, args.Item2, args.Item4));
            }));
            result.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(args =>
            {
                var handler = this.beforeOrderBillHandler;
                if (handler == null)
                {
                    throw new OperationCanceledException(IxrinixResources.BillErrorIxrinixNotStarted);
                }
                handler(args);
            }));
            // Unlike the other hooks, this one returns a value: the handler's
            // TextDocumentExtensions goes back to the host as the print result.
            result.Add(PluginContext.Operations.RegisterBeforePrintDocumentHandler(args =>
            {
                var handler = this.beforeTextDocumentPrintHandler;
                if (handler == null)
                {
                    PluginContext.Log.Error("Failed to register document. Ixrinix cash register not started");
                    PluginContext.Operations.AddErrorMessage(IxrinixResources.RegisterDocumentErrorIxrinixNotStarted, IxrinixResources.NotificationPluginName, Protocol.Constants.PrintMessageTimeout);
                    throw new OperationCanceledException("Ixrinix cash register not started");
                }

                // Only a DeviceException is handled. It is logged, shown with PrintMessageTimeout
                // and rethrown as OperationCanceledException with the device message; any other
                // exception propagates unchanged.
                try
                {
                    return handler(args);
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error("Failed to print document: " + ex.Message);
                    PluginContext.Operations.AddErrorMessage(string.Format(IxrinixResources.RegisterDocumentErrorFormat, ex.Message), IxrinixResources.NotificationPluginName,
                        Protocol.Constants.PrintMessageTimeout);
                    throw new OperationCanceledException(ex.Message);
                }
            }));
            result.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(cashier =>
            {
                PluginContext.Log.Info("CurrentUserChanged name=" + cashier?.Name);
                var handler = this.userChangedHandler;
                // The cashier name is pushed to the event uploader before the handler check, so it
                // updates even when no handler is registered. A null user or an empty name falls
                // back to Ixrinix.GetCurrentOrDefaultUser().
                if (cashier == null || string.IsNullOrEmpty(cashier?.Name))
                {
                    Services.Instance.EventUploader.SetCashierName(Ixrinix.GetCurrentOrDefaultUser());
                }
                else
                {
                    Services.Instance.EventUploader.SetCashierName(cashier?.Name);
                }
                
                // Unlike the before-events, a missing handler here only logs and shows a message
                // with DefaultErrorTimeout, then returns without throwing.
                if (handler == null)
                {
                    PluginContext.Log.Error("Failed to register user. Ixrinix cash register not started");
                    PluginContext.Operations.AddErrorMessage(IxrinixResources.RegisterUserErrorIxrinixNotStarted, IxrinixResources.NotificationPluginName, Protocol.Constants.DefaultErrorTimeout);
                    return;
                }
                // A DeviceException is reported and swallowed, so a failed registration does not
                // escape the subscription callback.
                try
                {
                    handler(cashier);
                }
                catch (DeviceException ex)
                {
                    PluginContext.Log.Error("Failed to register user: " + ex.Message);
                    PluginContext.Operations.AddErrorMessage(string.Format(IxrinixResources.RegisterUserErrorFormat, ex.Message), IxrinixResources.NotificationPluginName, Constants.DefaultErrorTimeout);
                }
            }));

            // Pairs with the += at the top of Subscribe, so disposing the composite also detaches
            // the static event.
            result.Add(Disposable.Create(() =>
            {
                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            }));

            return result;
        }

        /// <summary>
        /// Allows exactly one subscriber: a second call throws InvalidOperationException until the
        /// returned disposable clears the slot. Each Subscribe* method below follows the same
        /// pattern for its own field.
        /// </summary>
        public IDisposable SubscribeOrderChanged(Func<EntityChangedEventArgs<IOrder>, bool> handler)
        {
            lock (gate)
            {
                if (orderChangedHandler != null)
                {
                    throw new InvalidOperationException("SubscribeOrderChanged failed - Only one subscription is allowed");
                }
                this.orderChangedHandler = handler;
                // Disposing takes the lock again and sets the field to null, which frees the slot
                // for the next subscriber.
                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.orderChangedHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// The stored handler is called by the BeforeDeleteOrder lambda in Subscribe with the
        /// host's tuple as-is.
        /// </summary>
        public IDisposable SubscribeBeforeOrderDelete(Action<(IOrder order, IUser user, IViewManager viewManager)> handler)
        {
            lock (gate)
            {
                if (beforeOrderDeleteHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforeOrderDelete failed - Only one subscription is allowed");
                }
                this.beforeOrderDeleteHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforeOrderDeleteHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// The stored handler receives a three-item tuple built from the host's four-item one.
        /// </summary>
        public IDisposable SubscribeBeforeServiceCheque(Action<(IOrder order, IReadOnlyCollection<IOrderCookingItem> cookingItems, IViewManager viewManager)> handler)
        {
            lock (gate)
            {
                if (beforeServiceChequeHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforeServiceCheque failed - Only one subscription is allowed");
                }
                this.beforeServiceChequeHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforeServiceChequeHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// The stored handler is called by the BeforeOrderBill lambda with the full four-item
        /// tuple.
        /// </summary>
        public IDisposable SubscribeBeforeOrderBill(Action<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> handler)
        {
            lock (gate)
            {
                if (beforeOrderBillHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforeOrderBill failed - Only one subscription is allowed");
                }
                this.beforeOrderBillHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforeOrderBillHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// The stored handler is invoked from the print hook in Subscribe, and its return value
        /// becomes the hook's result.
        /// </summary>
        public IDisposable SubscribeBeforeTextDocumentPrint(Func<(Guid documentId, Document document), TextDocumentExtensions> handler)
        {
            lock (gate)
            {
                if (beforeTextDocumentPrintHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforeTextDocumentPrint failed - Only one subscription is allowed");
                }
                this.beforeTextDocumentPrintHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforeTextDocumentPrintHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// The stored handler may receive a null user, because the CurrentUserChanged lambda
        /// forwards the cashier even when it is null.
        /// </summary>
        public IDisposable SubscribeUserChanged(Action<IUser> handler)
        {
            lock (gate)
            {
                if (userChangedHandler != null)
                {
                    throw new InvalidOperationException("SubscribeUserChanged failed - Only one subscription is allowed");
                }
                this.userChangedHandler = handler;
                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.userChangedHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// Called only from the OrderChanged lambda, and only when orderChangedHandler returns
        /// true.
        /// </summary>
        public IDisposable SubscribeOrderDeleted(Action<IOrder> handler)
        {
            lock (gate)
            {
                if (orderDeletedHandler != null)
                {
                    throw new InvalidOperationException("SubscribeOrderDeleted failed - Only one subscription is allowed");
                }
                this.orderDeletedHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.orderDeletedHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// Read only by NotifyBeforePluginDispose, which callers invoke explicitly; no host stream
        /// triggers it.
        /// </summary>
        public IDisposable SubscribeBeforePluginDispose(Action handler)
        {
            lock (gate)
            {
                if (beforePluginDisposeHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforePluginDispose failed - Only one subscription is allowed");
                }
                this.beforePluginDisposeHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforePluginDisposeHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// Read by SystemEvents_SessionEnding, which stays hooked only while the disposable from
        /// Subscribe is alive.
        /// </summary>
        public IDisposable SubscribeBeforeSessionEnd(Action handler)
        {
            lock (gate)
            {
                if (beforeSessionEndHandler != null)
                {
                    throw new InvalidOperationException("SubscribeBeforeSessionEnd failed - Only one subscription is allowed");
                }
                this.beforeSessionEndHandler = handler;

                return Disposable.Create(() =>
                {
                    lock (gate)
                    {
                        this.beforeSessionEndHandler = null;
                    }
                });
            }
        }

        /// <summary>
        /// Runs the plugin-dispose handler if one is present. Only a DeviceException is caught and
        /// logged, so any other exception escapes and skips the completion log line.
        /// </summary>
        public void NotifyBeforePluginDispose()
        {
            PluginContext.Log.Info("NotifyBeforePluginDispose");
            try
            {
                this.beforePluginDisposeHandler?.Invoke();
            }
            catch (DeviceException ex)
            {
                PluginContext.Log.Error("Failed to process beforePluginDispose handler: " + ex.Message);
            }
            PluginContext.Log.Info("NotifyBeforePluginDispose completed");
        }

        /// <summary>
        /// Raised when the Windows session ends. args.Reason tells a logoff from a system shutdown
        /// and is only logged here. As with plugin dispose, only a DeviceException from the handler
        /// is swallowed.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs args)
        {
            PluginContext.Log.Info($"SystemEvents_SessionEnding reason={args.Reason}");
            try
            {
                this.beforeSessionEndHandler?.Invoke();
            }
            catch (DeviceException ex)
            {
                PluginContext.Log.Error("Failed to process beforeSessionEndHandler: " + ex.Message);
            }
        }
    }
}
