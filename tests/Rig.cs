/*
 * Builds a fresh environment for one test on top of a single static FrontHost. It makes a unique
 * temp folder, points the tape variable and the host's data folder into it, and clears the host's
 * lists. It then nulls the private Services singleton so Init builds a new one, creates the plugin
 * and binds its private OrderChanged and ReinitializeCulture handlers by reflection. Next it runs
 * the storage update script and creates the device through the factory, starting it and logging
 * the cashier in when asked. Because the host and singleton are process-wide, the assembly
 * attribute turns off parallel tests. The helpers build orders and cheques, inject printer faults
 * and poll for conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.GarmeZa.InternalServices;
using Brarovo.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.GarmeZa.Tests
{
    /// <summary>
    /// The stand-in host with the plug-in loaded: the licence is refused, so it runs what the plug-in's constructor
    /// does after registration, and creates the device through the factory as the host would.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public static readonly FrontHost Host = new FrontHost();

        /// <summary>
        /// Dispose pops in reverse order, so the culture subscription goes first, then the order
        /// subscription, and the Services instance last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private int orderNumber;

        public Rig(bool start = true, CashRegisterSettings settings = null)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each Rig gets its own folder
            // and its own tape file.
            Folder = Path.Combine(Path.GetTempPath(), "garmeza-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("FISCALUNIT_TAPE", Path.Combine(Folder, "tape.txt"));
            Host.DataFolder = Path.Combine(Folder, "data");
            Host.LogWriter = Log;
            Host.CurrentUser = null;
            // Every list is emptied, and PointsOfSale is then refilled with only this Rig's
            // PointOfSale.
            foreach (var list in new System.Collections.IList[] { Host.Orders, Host.Products, Host.PrintingDevices, Host.CashRegisters,
                         Host.ErrorMessages, Host.NotificationMessages, Host.PrintedDocuments, Host.Terminal.PointsOfSale })
                list.Clear();
            Host.Terminal.PointsOfSale.Add(PointOfSale);
            // This must run before the plugin is constructed and Init is called, otherwise
            // Services.Instance would return the previous test's object.
            typeof(Services).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Plugin = new IxrinixPlugin();
            Services.Instance.Init();
            subscriptions.Push(Services.Instance);
            // OrderChanged is non-public, so PluginMethod binds a delegate to this Rig's Plugin
            // instance.
            subscriptions.Push(Services.Instance.Notifications.SubscribeOrderChanged(PluginMethod<Func<EntityChangedEventArgs<IOrder>, bool>>("OrderChanged")));
            var reinitializeCulture = PluginMethod<Action<CultureInfo, CultureInfo>>("ReinitializeCulture");
            subscriptions.Push(PluginContext.Notifications.CurrentCultureChanged.Subscribe(xc => reinitializeCulture(xc.Item1, xc.Item2)));
            // Runs for every Rig, so the OrderStorage schema is up to date before any test touches
            // it.
            Services.Instance.Storage.UpdateScript_RMS54230();

            // The device info is registered with the same DeviceId the factory receives, so the
            // host lists the created device.
            Host.PrintingDevices.Add(new PrintingDeviceInfo { Id = DeviceId, Name = "Ixrinix" });
            Device = (Ixrinix)new IxrinixFactory().Create(DeviceId, settings ?? Settings());
            if (start)
            {
                // CurrentUser was set to null above, so logging the cashier in here is a real user
                // change after the device has started.
                Device.Start();
                Host.ChangeCurrentUser(Cashier);
            }
        }

        public string Folder { get; }
        public StringWriter Log { get; } = new StringWriter();
        public string LogText
        {
            get
            {
                lock (Log)
                    return Log.ToString();
            }
        }
        public IxrinixPlugin Plugin { get; }
        public Guid DeviceId { get; } = Guid.NewGuid();
        public Ixrinix Device { get; }
        public User Cashier { get; } = new User { Name = "Anna" };
        public ViewManager View { get; } = new ViewManager();
        public PointOfSale PointOfSale { get; } = new PointOfSale { Name = "Hall" };
        public RestaurantSection Section { get; } = new RestaurantSection { Name = "Main" };
        /// <summary>
        /// Tape is empty until something has written the file.
        /// </summary>
        public string Tape => File.Exists(TapePath) ? File.ReadAllText(TapePath, Encoding.GetEncoding(1257)) : string.Empty;
        private string TapePath => Path.Combine(Folder, "tape.txt");

        /// <summary>The factory's default settings, with the settings named changed.</summary>
        public static CashRegisterSettings Settings(params (string name, object value)[] changes)
        {
            var settings = (CashRegisterSettings)new IxrinixFactory().DefaultDeviceSettings;
            // Each default setting is replaced by a change with the same name: a string becomes a
            // string setting, and anything else is converted to decimal. For example
            // ("Font1Width", 33) gives a number setting of 33m. Names not among the defaults are
            // ignored, and two changes with one name make Single throw.
            settings.Settings = settings.Settings.Select(setting => changes.Where(c => c.name == setting.Name)
                .Select(c => c.value is string text
                    ? (DeviceSetting)new DeviceStringSetting { Name = c.name, Value = text }
                    : new DeviceNumberSetting { Name = c.name, Value = Convert.ToDecimal(c.value) })
                .DefaultIfEmpty(setting).Single()).ToList();
            return settings;
        }

        /// <summary>Sets or clears (0) the fiscal printer stand-in's fault, an error code it answers with.</summary>
        public static void Fault(int code) => Environment.SetEnvironmentVariable("FISCALUNIT_FAULT", code == 0 ? null : code.ToString());

        /// <summary>
        /// Does the change while the printer is faulty, until an upload of order events has failed and the uploader is
        /// idle: the events stay queued till its retry seconds later, unless something waits for them.
        /// </summary>
        public void WhileUploadFails(Action change)
        {
            // The failure count is read first so that only failures caused by this change are
            // awaited.
            var failed = FailedUploads;
            var worker = typeof(EventUploader).GetField("workerTask", BindingFlags.NonPublic | BindingFlags.Instance);
            Fault(1);
            change();
            // This waits until a new "SendEvent failed" line is logged and the private worker task
            // has finished. The fault is cleared only after that.
            Eventually(() => FailedUploads > failed && ((Task)worker.GetValue(Services.Instance.EventUploader)).IsCompleted);
            Fault(0);
        }

        /// <summary>
        /// Splitting on the marker gives one more piece than it has matches; for example, two
        /// failures give 3 pieces and return 2.
        /// </summary>
        public int FailedUploads => LogText.Split(new[] { "SendEvent failed" }, StringSplitOptions.None).Length - 1;

        /// <summary>The order events on the tape, when it holds nothing else.</summary>
        public List<XElement> UploadedEvents =>
            XDocument.Parse("<t>" + string.Join("", Tape.Split('\n').Where(l => !l.StartsWith("["))) + "</t>").Root.Elements("r").ToList();

        private T PluginMethod<T>(string name) where T : Delegate =>
            (T)typeof(IxrinixPlugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(T), Plugin);

        /// <summary>
        /// The product number is "0" plus the name's length, so "Tea" gets "03". TaxPercent 21
        /// matches the Vat that Cheque sets.
        /// </summary>
        public OrderProductItem Item(string name, decimal price, decimal amount = 1) => new OrderProductItem
        {
            Product = new Product { Name = name, Number = "0" + name.Length, Price = price },
            Amount = amount,
            Kitchen = Section,
            TaxPercent = 21m
        };

        public Order Order(params OrderProductItem[] items)
        {
            // The counter is pre-incremented, so a Rig's first order is number 1; the order is
            // added to Host.Orders so the host sees it.
            var order = new Order { Number = ++orderNumber, Waiter = Cashier, LastChangedTerminalId = Host.Terminal.Id };
            order.Tables.Add(new Table { Number = 5, RestaurantSection = Section });
            order.Items.AddRange(items);
            Host.Orders.Add(order);
            return order;
        }

        /// <summary>
        /// Only product items become sales, and each sale's Sum is the item's Cost.
        /// </summary>
        public ChequeTask Cheque(Order order) => new ChequeTask
        {
            OrderId = order.Id,
            CashierName = Cashier.Name,
            Sales = order.Items.OfType<OrderProductItem>().Select(item => new ChequeSale
            {
                ProductId = item.Product.Id,
                Name = item.Product.Name,
                Code = item.Product.Number,
                Price = item.Price,
                Amount = item.Amount,
                Sum = item.Cost,
                Vat = 21m,
                IsTaxable = true
            }).ToList()
        };

        public int SendEventsCount => Services.Instance.Storage.CalcSendEventsCount();

        public static void Eventually(Func<bool> condition)
        {
            // Polls up to 200 times with 50 ms sleeps, about 10 seconds. The assert checks once
            // more, so success on the last moment still passes.
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The device is stopped before the plugin is disposed and before the subscriptions and
            // Services are released; clearing the fault keeps it from leaking into the next test.
            Device.Stop();
            Plugin.Dispose();
            while (subscriptions.Any())
                subscriptions.Pop().Dispose();
            Fault(0);
        }
    }
}
