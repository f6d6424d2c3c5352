// Stand-in for the host's API Brarovo.Front.Api: only the types and members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Localization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationDataContext
    {
    }

    public interface IOperationService
    {
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IHostTerminalSettings GetHostTerminalSettings();
        IHostTerminal GetHostTerminal();
        IOrder TryGetOrderById(Guid orderId);
        IUser GetCurrentUser();
        IReadOnlyList<IProduct> GetAllProducts();
        IProduct TryGetProductById(Guid productId);
        ICashRegisterInfo TryGetCashRegisterInfoById(Guid id);
        IPrintingDeviceInfo TryGetPrintingDeviceInfoById(Guid id);
        IPrintingDeviceInfo GetPrintingDeviceInfoById(Guid id);
        Document FormatDocumentOnPrintingDevice(IPrintingDeviceInfo printingDeviceInfo, Document document);
        IDisposable RegisterBeforePrintDocumentHandler(Func<(Guid printingDeviceInfoId, Document document), TextDocumentExtensions> handler);
        void AddErrorMessage(string message, string source, TimeSpan timeout);
        void AddNotificationMessage(string message, string source, TimeSpan timeout);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IOrderCookingItem> cookingItems, IUser user, IViewManager viewManager)> BeforeServiceCheque { get; }
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        BillChequePosResolving BillChequePosResolving { get; }
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>
    /// Where the host asks which point of sale a bill of an order goes to. The plug-in subscribes only past the
    /// licence check, which the stand-in host always refuses, so nothing here asks.
    /// </summary>
    public sealed class BillChequePosResolving
    {
        public IDisposable Subscribe(Func<IOrder, IPointOfSale> resolver) => Disposable.Empty;
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class DeviceException : Exception
    {
        public DeviceException()
        {
        }

        public DeviceException(string message)
            : base(message)
        {
        }

        public DeviceException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }

        public DeviceException(int code, string message)
            : base(message)
        {
            InternalErrorCode = code;
        }

        public int InternalErrorCode { get; }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message)
            : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message)
            : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
    }
}
