/*
 * Queues upload requests and works through them one pass at a time on a chain of continuations.
 * Each pass takes one item from the first request, in priority order, whose selector yields one,
 * and hands it to that request's upload callback. Callers register select, upload and cancel
 * callbacks through StartUploadRequest and await the returned task. All mutable state is guarded
 * by gate, and passes do nothing until a non-empty cashier name is set. After a failed Background
 * upload the next pass waits a growing interval, and error and resume notifications are shown only
 * once per error streak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Protocol;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.GarmeZa.InternalServices
{
    public sealed class EventUploader
    {
        /// <summary>
        /// RealTime sorts ahead of Background because selection orders requests by descending
        /// numeric value.
        /// </summary>
        public enum UploadPriority
        {
            Background = 0,
            RealTime = 1,
        }

        private sealed class Request
        {
            public UploadPriority Priority { get; }
            public Func<SendEventDto> OnSelect { get;  }
            public Func<bool> OnCheckCancel { get; }
            public Action<SendEventDto> OnUpload { get; }
            /// <summary>
            /// Gets a result when a RealTime request runs out of items. It is canceled by StopAll
            /// or OnCheckCancel, and faulted by a DeviceException on a RealTime upload.
            /// </summary>
            internal TaskCompletionSource<Unit> Tcs { get; }

            public Request(Func<SendEventDto> onSelect, 
                Action<SendEventDto> onUpload, 
                Func<bool> onCheckCancel, 
                UploadPriority priority, 
                TaskCompletionSource<Unit> tcs)
            {
                OnSelect = onSelect;
                OnUpload = onUpload;
                OnCheckCancel = onCheckCancel;
                Priority = priority;
                Tcs = tcs;
            }
        }

        private readonly object gate = new object();

        private readonly List<Request> requests = new List<Request>();
        /// <summary>
        /// Tail of the pass chain: each RunUploadNow appends one UploadAction continuation, so
        /// passes run one after another and never overlap.
        /// </summary>
        private Task workerTask = Task.CompletedTask;
        /// <summary>
        /// Cancelling this token drops a scheduled delayed retry before it calls RunUploadNow.
        /// </summary>
        private CancellationTokenSource delayedUploadCts;
        /// <summary>
        /// Counts consecutive failed passes and feeds GetRetryIntervalAfterError.
        /// </summary>
        private int errorCounter;
        private bool stopped;
        /// <summary>
        /// Suppresses repeated error messages within one error streak. The AfterOrderChanged flag
        /// allows one more message after an order change.
        /// </summary>
        private bool wasErrorNotification;
        private bool wasErrorNotificationAfterOrderChanged;
        private bool wasOrderChanged;
        private string cashierName;

        public int? LastUploadErrorCode { get; private set; }

        /// <summary>
        /// Clears stopped, so the uploader accepts work again after StopAll.
        /// </summary>
        public Task StartUploadRequest(Func<SendEventDto> onSelect, Action<SendEventDto> onUpload, Func<bool> onCheckCancel, UploadPriority priority)
        {
            var tcs = new TaskCompletionSource<Unit>();
            var request = new Request(onSelect, onUpload, onCheckCancel, priority, tcs);
            lock (gate)
            {
                requests.Add(request);
                stopped = false;
            }
            RunUploadNow();
            return tcs.Task;
        }

        public void WaitUpload(Func<SendEventDto> onSelect, Action<SendEventDto> onUpload, Func<bool> onCheckCancel)
        {
            try
            {
                // Checked before queueing so an already-cancelled caller returns without blocking.
                if(onCheckCancel())
                {
                    return;
                }
                // Wait blocks this thread. Cancellation arrives wrapped in an AggregateException
                // and is only logged, while device errors are rethrown.
                StartUploadRequest(onSelect, onUpload, onCheckCancel, UploadPriority.RealTime).Wait();
            }
            catch (AggregateException ex)
            {
                if (ex.InnerExceptions.Any(e => e is TaskCanceledException))
                    PluginContext.Log.Warn("EventUploader - upload cancelled");
                else
                    throw;
            }
        }

        public void StopAll()
        {
            lock (gate)
            {
                // TrySetCanceled is used because a request's task may already be completed.
                requests.ForEach(request => request.Tcs.TrySetCanceled());
                requests.Clear();
                delayedUploadCts?.Cancel();
                delayedUploadCts = null;
                errorCounter = 0;
                // Makes queued passes return at once and stops RunUploadAfterTimeout from
                // scheduling new retries.
                stopped = true;
                wasErrorNotification = false;
                wasErrorNotificationAfterOrderChanged = false;
                wasOrderChanged = false;
            }
        }

        public void SetCashierName(string user)
        {
            lock (gate)
            {
                cashierName = user;
                errorCounter = 0;
                wasErrorNotification = false;
                wasErrorNotificationAfterOrderChanged = false;
                wasOrderChanged = false;
                // With an empty name, passes return immediately, so only the pending retry needs
                // dropping.
                if (!string.IsNullOrEmpty(cashierName))
                {
                    RunUploadNow();
                }
                else
                {
                    delayedUploadCts?.Cancel();
                    delayedUploadCts = null;
                }
            }
        }

        private void RunUploadNow()
        {
            lock (gate)
            {
                delayedUploadCts?.Cancel();
                delayedUploadCts = null;
                // Appended even when the previous pass faulted, because ContinueWith without
                // options runs regardless of how the antecedent ended.
                workerTask = workerTask.ContinueWith(_ => UploadAction());
            }
        }

        private void RunUploadAfterTimeout(TimeSpan interval)
        {
            lock (gate)
            {
                if (stopped) return;
                delayedUploadCts?.Cancel();
                // A token is created here so that a later RunUploadNow or UploadAction can cancel
                // this delay.
                if (delayedUploadCts == null)
                    delayedUploadCts = new CancellationTokenSource();
            }

            // NotOnCanceled means a cancelled delay never triggers a pass.
            Task.Delay(interval, delayedUploadCts.Token).ContinueWith(_ => RunUploadNow(), TaskContinuationOptions.NotOnCanceled);
        }

        public void OrderChanged()
        {
            lock (gate)
            {
                // Marks an order change so UploadAction may show a second error message, or the
                // not-started message if nothing is queued.
                wasOrderChanged = true;
                RunUploadNow();
            }
        }

        private void UploadAction()
        {
            var noRequests = false;
            SendEventDto queueItem = null;
            Request request = null;
            var success = false;
            try
            {
                lock (gate)
                {
                    // Returns with queueItem null, so the finally block does not reschedule.
                    if (stopped || string.IsNullOrEmpty(cashierName))
                    {
                        return;
                    }
                    delayedUploadCts?.Cancel();
                    delayedUploadCts = null;
                    // Captured before selection, which may remove finished RealTime requests.
                    noRequests = !requests.Any();
                }
                (queueItem, request) = SelectNextUploadDto();
                if (queueItem != null && request != null)
                {
                    request.OnUpload(queueItem);
                    success = true;
                    LastUploadErrorCode = 0;
                    if (wasErrorNotification || wasErrorNotificationAfterOrderChanged)
                    {
                        PluginContext.Operations.AddNotificationMessage(IxrinixResources.UploadResumeNotification, IxrinixResources.NotificationPluginName, Constants.UploadResumeMessageTimeout);
                        wasErrorNotification = false;
                        wasErrorNotificationAfterOrderChanged = false;
                    }
                }
                else if (noRequests && wasOrderChanged && !wasErrorNotificationAfterOrderChanged)
                {
                    // Shown once after an order change when no request is queued at all.
                    PluginContext.Operations.AddErrorMessage(IxrinixResources.UploadErrorIxrinixNotStarted, IxrinixResources.NotificationPluginName, Constants.UploadMessageErrorTimeout);
                    wasErrorNotification = true;
                    wasErrorNotificationAfterOrderChanged = true;
                }
            }
            catch (DeviceException ex)
            {
                // Records the device's code. A success sets it back to 0.
                LastUploadErrorCode = (int)ex.InternalErrorCode;
                lock (gate)
                {
                    // A RealTime request fails at once and is dropped. A Background request stays
                    // queued and is retried after a backoff delay.
                    if (request != null && request.Priority == UploadPriority.RealTime)
                    {
                        PluginContext.Log.Warn("EventUploader - request completed with error: " + ex.Message);
                        request.Tcs.TrySetException(ex);
                        requests.Remove(request);
                    }
                    // Shows the error if none was shown in this streak, or once more if the order
                    // changed since the last one.
                    if (!wasErrorNotification || (!wasErrorNotificationAfterOrderChanged && wasOrderChanged))
                    {
                        PluginContext.Operations.AddErrorMessage(string.Format(IxrinixResources.UploadErrorNotificationFormat, ex.Message), IxrinixResources.NotificationPluginName, Constants.UploadMessageErrorTimeout);
                        wasErrorNotification = true;
                        wasErrorNotificationAfterOrderChanged |= wasOrderChanged;
                    }
                }
            }
            finally
            {
                lock (gate)
                {
                    // Reschedules only when an item was actually attempted. An empty queue ends
                    // the chain until StartUploadRequest, OrderChanged or SetCashierName starts a
                    // new pass.
                    if (!stopped && queueItem != null && request != null)
                    {
                        errorCounter = success ? 0 : errorCounter + 1;
                        if (success || request.Priority == UploadPriority.RealTime)
                        {
                            RunUploadNow();
                        }
                        else
                        {
                            RunUploadAfterTimeout(GetRetryIntervalAfterError(errorCounter));
                        }
                    }
                }
            }
        }

        private (SendEventDto queueItem, Request request) SelectNextUploadDto()
        {
            IList<Request> requestsCopy;
            lock (gate)
            {
                if (!requests.Any())
                {
                    return (null, null);
                }
                // The copy lets callbacks run outside the lock. OrderByDescending is stable, so
                // requests of equal priority keep insertion order.
                requestsCopy = requests.OrderByDescending(item => item.Priority).ToList();
            }
            var i = 0;
            while (i < requestsCopy.Count)
            {
                var request = requestsCopy[i];
                var queueItem = request.OnSelect.Invoke();
                if (queueItem != null)
                {
                    if (request.OnCheckCancel())
                    {
                        lock (gate)
                        {
                            request.Tcs.TrySetCanceled();
                            requestsCopy.Remove(request);
                            requests.Remove(request);
                            // i is not advanced because removing the request shifts the next one
                            // into index i.
                            continue;
                        }
                    }
                    return (queueItem, request);
                }

                lock (gate)
                {
                    // A RealTime request with no more items is complete. A Background one is
                    // skipped but stays queued for later passes.
                    if (request.Priority == UploadPriority.RealTime)
                    {
                        PluginContext.Log.Info("SelectNextUploadDto - request completed, no more items to upload");
                        request.Tcs.TrySetResult(Unit.Default);
                        requestsCopy.Remove(request);
                        requests.Remove(request);
                    }
                    else
                        i++;
                }
            }
            return (null, null);
        }

        private static TimeSpan GetRetryIntervalAfterError(int uploadErrCounter)
        {
            // Doubles per error with a cap. An error count of 1 waits 2<<1 = 4 s, a count of 2
            // waits 8 s, and 6 or more waits 2<<6 = 128 s.
            return TimeSpan.FromSeconds(2 << Math.Min(6, uploadErrCounter));
        }
    }
}
