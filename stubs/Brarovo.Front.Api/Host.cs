// Stand-in for the point-of-sale front that hosts the plug-in: a plain host behind PluginContext, with its data
// in memory, filled by its caller (the example, a test), and the notifications raised by the caller's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Localization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Host
{
    public sealed class FrontHost : IOperationService, INotificationService, IIntegrationService, ILog
    {
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IUser, IViewManager)> beforeDeleteOrder = new Subject<(IOrder, IUser, IViewManager)>();
        private readonly Subject<(IOrder, IReadOnlyCollection<IOrderCookingItem>, IUser, IViewManager)> beforeServiceCheque =
            new Subject<(IOrder, IReadOnlyCollection<IOrderCookingItem>, IUser, IViewManager)>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> beforeOrderBill =
            new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<IUser> currentUserChanged = new Subject<IUser>();
        private readonly Subject<(CultureInfo, CultureInfo)> currentCultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        private readonly List<Func<(Guid, Document), TextDocumentExtensions>> beforePrintHandlers =
            new List<Func<(Guid, Document), TextDocumentExtensions>>();

        /// <summary>Sets the host up behind <see cref="PluginContext"/>, its data folder under <paramref name="dataFolder"/>.</summary>
        public FrontHost(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "data");
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public string DataFolder { get; set; }
        public TextWriter LogWriter { get; set; } = Console.Out;
        public Terminal Terminal { get; } = new Terminal();
        public List<IOrder> Orders { get; } = new List<IOrder>();
        public List<IProduct> Products { get; } = new List<IProduct>();
        public IUser CurrentUser { get; set; }
        public List<IPrintingDeviceInfo> PrintingDevices { get; } = new List<IPrintingDeviceInfo>();
        public List<ICashRegisterInfo> CashRegisters { get; } = new List<ICashRegisterInfo>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        /// <summary>What the host printed on its printers: the device and the whole laid-out document.</summary>
        public List<(Guid deviceId, XElement markup)> PrintedDocuments { get; } = new List<(Guid, XElement)>();

        public BillChequePosResolving BillChequePosResolving { get; } = new BillChequePosResolving();

        #region Notifications raised by the caller

        public void ChangeOrder(IOrder order) => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        public bool DeleteOrder(IOrder order, IUser user, IViewManager viewManager) =>
            Before(() => beforeDeleteOrder.OnNext((order, user, viewManager)));

        public bool PrintServiceCheque(IOrder order, IUser user, IViewManager viewManager) =>
            Before(() => beforeServiceCheque.OnNext((order, new IOrderCookingItem[0], user, viewManager)));

        public bool PrintBill(IOrder order, IUser user, IViewManager viewManager) =>
            Before(() => beforeOrderBill.OnNext((order, user, this, viewManager)));

        /// <summary>Prints a text document on a printing device, between what the before-print handlers add.</summary>
        public bool PrintTextDocument(Guid printingDeviceId, Document document)
        {
            var markup = new XElement("doc");
            var printed = Before(() =>
            {
                var extensions = beforePrintHandlers.Select(handler => handler((printingDeviceId, document))).Where(x => x != null).ToList();
                markup.Add(extensions.Select(x => x.BeforeDocument?.Markup), document.Markup, extensions.Select(x => x.AfterDocument?.Markup));
            });
            if (printed)
                PrintedDocuments.Add((printingDeviceId, FormatDocumentOnPrintingDevice(GetPrintingDeviceInfoById(printingDeviceId), markup).Markup));
            return printed;
        }

        public void ChangeCurrentUser(IUser user)
        {
            CurrentUser = user;
            currentUserChanged.OnNext(user);
        }

        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture)
        {
            Terminal.Culture = culture;
            Terminal.UICulture = uiCulture;
            currentCultureChanged.OnNext((culture, uiCulture));
        }

        private bool Before(Action notify)
        {
            try
            {
                notify();
                return true;
            }
            catch (OperationCanceledException e)
            {
                Warn("Operation cancelled: " + e.Message);
                ErrorMessages.Add(e.Message);
                return false;
            }
        }

        #endregion

        #region INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder => beforeDeleteOrder;
        public IObservable<(IOrder order, IReadOnlyCollection<IOrderCookingItem> cookingItems, IUser user, IViewManager viewManager)> BeforeServiceCheque => beforeServiceCheque;
        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => beforeOrderBill;
        public IObservable<IUser> CurrentUserChanged => currentUserChanged;
        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => currentCultureChanged;

        #endregion

        #region IOperationService

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => Terminal.PointsOfSale;

        public IHostTerminalSettings GetHostTerminalSettings() => Terminal;

        public IHostTerminal GetHostTerminal() => Terminal;

        /// <summary>No licence can be had here: registration is always refused.</summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            var moduleId = factory.GetType().Assembly.GetTypes()
                .Select(type => type.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                .FirstOrDefault(attribute => attribute != null)?.ModuleId;
            throw new LicenseRestrictionException($"No licence for module {moduleId}: cash register factory '{factory.Description}' is not registered.");
        }

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(order => order.Id == orderId);

        public IUser GetCurrentUser() => CurrentUser;

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IProduct TryGetProductById(Guid productId) => Products.FirstOrDefault(product => product.Id == productId);

        public ICashRegisterInfo TryGetCashRegisterInfoById(Guid id) => CashRegisters.FirstOrDefault(info => info.Id == id);

        public IPrintingDeviceInfo TryGetPrintingDeviceInfoById(Guid id) => PrintingDevices.FirstOrDefault(info => info.Id == id);

        public IPrintingDeviceInfo GetPrintingDeviceInfoById(Guid id) =>
            TryGetPrintingDeviceInfoById(id) ?? throw new InvalidOperationException("Unknown printing device " + id);

        public IDisposable RegisterBeforePrintDocumentHandler(Func<(Guid printingDeviceInfoId, Document document), TextDocumentExtensions> handler)
        {
            beforePrintHandlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => beforePrintHandlers.Remove(handler));
        }

        public void AddErrorMessage(string message, string source, TimeSpan timeout)
        {
            Warn($"[{source}] error message: {message}");
            ErrorMessages.Add(message);
        }

        public void AddNotificationMessage(string message, string source, TimeSpan timeout)
        {
            Info($"[{source}] notification: {message}");
            NotificationMessages.Add(message);
        }

        /// <summary>
        /// Lays the markup out as f0/f1/f2 lines of the device's widths: left, right, center, pair (left and right
        /// attributes), np (empty line) and f0-f2 lines.
        /// </summary>
        public Document FormatDocumentOnPrintingDevice(IPrintingDeviceInfo printingDeviceInfo, Document document)
        {
            var device = printingDeviceInfo as PrintingDeviceInfo ?? new PrintingDeviceInfo();
            var result = new XElement("doc");
            Layout(document.Markup, "left", device, result);
            return result;
        }

        private static void Layout(XElement element, string align, PrintingDeviceInfo device, XElement result)
        {
            foreach (var node in element.Nodes())
            {
                if (node is XText text)
                {
                    if (!string.IsNullOrWhiteSpace(text.Value))
                        AddLines("f0", text.Value.Trim(), align, device.Font0Width, result);
                    continue;
                }
                var child = (XElement)node;
                switch (child.Name.LocalName)
                {
                    case "f0":
                    case "f1":
                    case "f2":
                        var width = child.Name.LocalName == "f0" ? device.Font0Width
                            : child.Name.LocalName == "f1" ? device.Font1Width : device.Font2Width;
                        AddLines(child.Name.LocalName, child.Value, align, width, result);
                        break;
                    case "doc":
                        Layout(child, align, device, result);
                        break;
                    case "left":
                    case "right":
                    case "center":
                        Layout(child, child.Name.LocalName, device, result);
                        break;
                    case "pair":
                        var left = (string)child.Attribute("left") ?? string.Empty;
                        var right = (string)child.Attribute("right") ?? string.Empty;
                        if (left.Length + right.Length < device.Font0Width)
                            result.Add(new XElement("f0", left + right.PadLeft(device.Font0Width - left.Length)));
                        else
                        {
                            AddLines("f0", left, "left", device.Font0Width, result);
                            AddLines("f0", right, "right", device.Font0Width, result);
                        }
                        break;
                    case "np":
                        result.Add(new XElement("f0", string.Empty));
                        break;
                    default:
                        result.Add(new XElement(child));
                        break;
                }
            }
        }

        private static void AddLines(string font, string text, string align, int width, XElement result)
        {
            if (text.Length == 0)
            {
                result.Add(new XElement(font, string.Empty));
                return;
            }
            for (var start = 0; start < text.Length; start += width)
            {
                var line = text.Substring(start, Math.Min(width, text.Length - start));
                line = align == "right" ? line.PadLeft(width)
                    : align == "center" ? line.PadLeft((width + line.Length) / 2)
                    : line;
                result.Add(new XElement(font, line));
            }
        }

        #endregion

        public string GetDataStorageDirectoryPath() => DataFolder;

        #region ILog

        public void Info(string message) => Write("INFO", message);

        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            lock (LogWriter)
            {
                LogWriter.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
            }
        }

        #endregion
    }

    #region The host's data, filled by its caller

    public sealed class Terminal : IHostTerminal, IHostTerminalSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.InvariantCulture;
        public List<IPointOfSale> PointsOfSale { get; } = new List<IPointOfSale>();
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class PrintingDeviceInfo : IPrintingDeviceInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Font0Width { get; set; } = 42;
        public int Font1Width { get; set; } = 42;
        public int Font2Width { get; set; } = 21;
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsVirtual { get; set; }
    }

    public sealed class CookingPlaceType : ICookingPlaceType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public sealed class TaxCategory : ITaxCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        public string MeasuringUnitName { get; set; } = "pcs";
        public ICookingPlaceType CookingPlaceType { get; set; } = new CookingPlaceType();
        public ITaxCategory TaxCategory { get; set; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Dictionary<Guid, int> FiscalSectionMap { get; } = new Dictionary<Guid, int>();
        IReadOnlyDictionary<Guid, int> ITerminalsGroup.FiscalSectionMap => FiscalSectionMap;
    }

    public sealed class RestaurantSection : IRestaurantSection
    {
        public string Name { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup();
    }

    public sealed class Table : ITable
    {
        public int Number { get; set; }
        public IRestaurantSection RestaurantSection { get; set; }
    }

    public sealed class DeletionMethod : IDeletionMethod
    {
        public string Comment { get; set; }
    }

    public sealed class AppliedDiscount : IAppliedDiscountItem
    {
        public bool IsRounding { get; set; }
        public decimal DiscountSum => DiscountSumByOrderItemId.Values.Sum();
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; } = new Dictionary<Guid, decimal>();
        IReadOnlyDictionary<Guid, decimal> IAppliedDiscountItem.DiscountSumByOrderItemId => DiscountSumByOrderItemId;
    }

    /// <summary>A product line (or, in a compound item, a component; or a modifier): cost is price times amount.</summary>
    public sealed class OrderProductItem : IOrderProductItem, IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal? OpenPrice { get; set; }
        public decimal Price => OpenPrice ?? Product.Price;
        public decimal Cost => Math.Round(Price * Amount, 2, MidpointRounding.AwayFromZero);
        public decimal? TaxPercent { get; set; }
        public IRestaurantSection Kitchen { get; set; }
        public bool Deleted { get; set; }
        public IDeletionMethod DeletionMethod { get; set; }
        public List<IOrderModifierItem> AssignedModifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => AssignedModifiers;
    }

    public sealed class OrderServiceItem : IOrderServiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Service { get; set; }
        public decimal Price => Service.Price;
        public decimal Cost => Service.Price;
        public decimal? TaxPercent { get; set; }
        public IRestaurantSection Kitchen { get; set; }
        public bool Deleted { get; set; }
        public IDeletionMethod DeletionMethod { get; set; }
    }

    public sealed class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; } = 1;
        public IRestaurantSection Kitchen { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public bool Deleted { get; set; }
        public IDeletionMethod DeletionMethod { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public IUser Waiter { get; set; }
        public List<ITable> Tables { get; } = new List<ITable>();
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        public List<IOrderRootItem> Items { get; } = new List<IOrderRootItem>();
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        public List<IAppliedDiscountItem> AppliedDiscounts { get; } = new List<IAppliedDiscountItem>();
        IReadOnlyList<IAppliedDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        public Guid LastChangedTerminalId { get; set; }
    }

    public sealed class ViewManager : IViewManager
    {
        public List<string> Popups { get; } = new List<string>();

        public void ShowErrorPopup(string message) => Popups.Add(message);

        public void ShowOkPopup(string title, string message) => Popups.Add(title + ": " + message);
    }

    #endregion
}
