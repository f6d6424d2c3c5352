// Stand-in for the host's API Brarovo.Front.Api: the device types the plug-in uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Document = Brarovo.Front.Api.Data.Print.Document;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
    public interface ICashRegisterFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Setup(DeviceSettings newSettings);
        void Start();
        void Stop();
        void RemoveDevice();
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        QueryInfoResult GetQueryInfo();
        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        NotInited,
        Starting,
        Started,
        Stopping
    }

    public sealed class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        bool IsVirtual { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public sealed class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Integer
    }

    public sealed class DeviceNumberSetting : DeviceSetting
    {
        public decimal Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public sealed class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber,
            int? documentNumber, decimal? totalSum, int? billNumber)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            Session = session;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            TotalSum = totalSum;
            BillNumber = billNumber;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? Session { get; }
        public string SerialNumber { get; }
        public int? DocumentNumber { get; }
        public decimal? TotalSum { get; }
        public int? BillNumber { get; }
    }

    public sealed class CashRegisterStatus
    {
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool PrintDatailedChequeWithPrepay { get; set; }
    }

    public sealed class RequiredParameter
    {
    }

    public sealed class SupportedCommand
    {
        public SupportedCommand(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public List<RequiredParameter> Parameters { get; set; }
    }

    public sealed class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
        public List<FiscalRegisterPaymentType> PaymentTypesInfo { get; set; }
    }

    public sealed class Document
    {
        public List<string> Lines { get; set; }
    }

    public sealed class DirectIoResult
    {
        public Document Document { get; set; }
    }

    public sealed class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isCalculated, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            IsCalculated = isCalculated;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool IsCalculated { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class GetCashRegisterStatusTask
    {
    }

    public sealed class ZReportTask
    {
    }

    public sealed class XReportTask
    {
    }

    public sealed class OpenSessionTask
    {
    }

    public sealed class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class PrintTextTask
    {
        public Data.Print.Document Document { get; set; }
    }

    public sealed class DirectIoTask
    {
        public Results.SupportedCommand Command { get; set; }
    }

    public sealed class CustomerDisplayTextTask
    {
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string GuestName { get; set; }
        public string Comment { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public int Section { get; set; } = 1;
        public string TaxId { get; set; }
        public decimal? Vat { get; set; }
        public bool IsTaxable { get; set; }
    }

    public sealed class ChequeCardPayment
    {
        public decimal Sum { get; set; }
        public string PaymentRegisterId { get; set; }
        public bool IsDefaultNonCash { get; set; }
    }

    public class BillTask
    {
        public Guid OrderId { get; set; }
        public string CashierName { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
    }

    public sealed class ChequeTask : BillTask
    {
        public decimal CashPayment { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public decimal PrepaymentSum { get; set; }
        public decimal CreditSum { get; set; }
        public decimal ConsiderationSum { get; set; }
        public Document TextBeforeCheque { get; set; } = new XElement("doc");
        public Document TextAfterCheque { get; set; } = new XElement("doc");
    }
}
