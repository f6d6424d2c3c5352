/*
 * Holds one shared instance of the storage, event uploader and notifications services. Init must
 * run to subscribe to notifications, and Dispose releases only that subscription, so Dispose does
 * nothing if Init was never called.
 */
using System;
using Brarovo.Front.Api.GarmeZa.LocalStorage;

namespace Brarovo.Front.Api.GarmeZa.InternalServices
{
    internal sealed class Services : IDisposable
    {
        /// <summary>
        /// The instance is created on first access.
        /// </summary>
        public static Services Instance => instance ?? (instance = new Services());

        public readonly Storage Storage = new Storage();

        public readonly EventUploader EventUploader = new EventUploader();

        public readonly Notifications Notifications = new Notifications();

        private IDisposable subscriptions;

        private static Services instance;

        private Services()
        {
        }

        public void Init()
        {
            subscriptions = Notifications.Subscribe();
        }

        public void Dispose()
        {
            subscriptions?.Dispose();
        }
    }
}
