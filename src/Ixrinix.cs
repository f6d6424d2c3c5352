/*
 * Drives a fiscal cash register through a FiscalUnit wrapper and exposes it to the host as an
 * ICashRegister. Start picks the text encoding and loads the unit, resets it, and reads its VAT
 * rows, payment slots and receipt header into settings and fields. It then starts background
 * upload of stored order events and subscribes to host notifications; Stop undoes the
 * subscriptions and frees the unit. Receipt methods validate taxes and payment slots first, then
 * reset the unit, open a receipt, print items with running position numbers, and close or discard
 * it. Device calls run under the gate lock, and the registered cashier name is cached so the clerk
 * command is sent again only when the name changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.GarmeZa.Dto;
using Brarovo.Front.Api.GarmeZa.Extensions;
using Brarovo.Front.Api.GarmeZa.InternalServices;
using Brarovo.Front.Api.GarmeZa.LocalStorage;
using Brarovo.Front.Api.GarmeZa.Protocol;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Localization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.GarmeZa.Serializer;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Document = Brarovo.Front.Api.Data.Print.Document;

namespace Brarovo.Front.Api.GarmeZa
{
  internal class Ixrinix : ICashRegister
  {
    /// <summary>
    /// Widths reported to the host in GetCashRegisterDriverParameters; font0Width also sets the
    /// length of the dash rule in the order header. ApplySettings fills them from settings, or from
    /// Constants defaults when a setting is missing.
    /// </summary>
    private int font0Width;
    private int font1Width;
    private int font2Width;

    /// <summary>
    /// Device text attributes for the f0, f1 and f2 tags, stored with bit 7 cleared by
    /// ApplySettings. GetFontOrDefault reads bit 7 of a header attribute as the centering flag, and
    /// font0Attribute is also sent with every SetClerk call.
    /// </summary>
    private int font0Attribute;
    private int font1Attribute;
    private int font2Attribute;

    /// <summary>
    /// Static, so all instances share it and it holds the value from the latest ApplySettings;
    /// GetCurrentOrDefaultUser returns it when the host has no current user with a name.
    /// </summary>
    private static string DefaultCashier;

    /// <summary>
    /// Z-report limits compared with the device counter in DoZReport: at or above the warning value
    /// a popup is shown, and at or above the block value the report is refused.
    /// </summary>
    private int WarningZReportValue;
    private int BlockZReportValue;

    /// <summary>
    /// It sizes the tenders array in DoCheque, bounds the slots read by InitPaymentTypes and limits
    /// the PaymentRegisterId values that DoCheque accepts.
    /// </summary>
    private const int NonCashPaymentsCount = 8; // Возможное количество различных видов оплат

    /// <summary>
    /// Start sets it before the unit is loaded; FiscalUnit.Init receives it, and every
    /// TryParseDataAs text decode and the footer decode use it, so those methods depend on Start
    /// having run.
    /// </summary>
    private Encoding encoding;

    /// <summary>
    /// Reported by GetDeviceInfo. Start moves it NotInited, Starting, Started and Stop moves it
    /// Stopping, NotInited; a failure during Start drops it back to NotInited with the error text.
    /// </summary>
    private Brarovo.Front.Api.Data.Device.State state = Brarovo.Front.Api.Data.Device.State.NotInited;
    /// <summary>
    /// Receipt header that ReadHeader builds as a doc element; TextDocumentPrinting returns it as
    /// BeforeDocument for documents sent to other printers.
    /// </summary>
    private XElement header;
    /// <summary>
    /// Null until InitFiscalUnit succeeds and again after TryFreeLibrary; InitFiscalUnit reuses an
    /// instance that is already set.
    /// </summary>
    private Brarovo.Front.Api.GarmeZa.Protocol.FiscalUnit fiscalUnit;

    /// <summary>
    /// Shown by GetDeviceInfo only while the state is NotInited, in place of the default stopped
    /// text.
    /// </summary>
    private string statusMessage = "";
    /// <summary>
    /// Monitor locks are reentrant, so a method that holds gate can call InitFiscalUnit,
    /// TryFreeLibrary, GetCashRegisterData or Stop, which lock it again.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Holds the subscriptions made in Start; Stop pops and disposes them in reverse order. The
    /// constructor's plugin-dispose and session-end subscriptions are not pushed here.
    /// </summary>
    private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();

    /// <summary>
    /// Keyed by printing-device id, each value holds that device's info and whether
    /// TextDocumentPrinting treats it as a cash register. Entries are never removed, so the first
    /// classification of an id lasts for the life of the instance.
    /// </summary>
    private Dictionary<Guid, (IPrintingDeviceInfo deviceInfo, Boolean isCashRegister)> cachedPrintingDevicesInfo
      = new Dictionary<Guid, (IPrintingDeviceInfo deviceInfo, Boolean isCashRegister)>();

    /// <summary>
    /// Settings are applied at once, so device info and driver parameters can be read before Start.
    /// The two subscriptions free the library when the plugin is disposed or the session ends, even
    /// if Stop is never called.
    /// </summary>
    public Ixrinix(Guid deviceId, CashRegisterSettings settings)
    {
      SetState(Brarovo.Front.Api.Data.Device.State.NotInited);
      DeviceId = deviceId;
      ApplySettings(settings);
      Services.Instance.Notifications.SubscribeBeforePluginDispose(PluginDisposing);
      Services.Instance.Notifications.SubscribeBeforeSessionEnd(SessionEnding);
    }

    /// <summary>
    /// Queries printer state, fiscal memory state and info block 9 under gate. With throwOnError
    /// false each problem is only logged, but GetFiscalDataExAsInt, Check and the ParseData methods
    /// can still throw on a device error or a short reply, which is why Start wraps the call. With
    /// true, the first failing check throws.
    /// </summary>
    private void CheckDeviceReadyOrReset(Boolean throwOnError)
    {
      PluginContext.Log.Info("CheckDeviceReady");

      int printerStatus = 0;
      int fiscalMemoryStatus = 0;
      int errorMask = 0;
      int extendedError = 0;

      lock (gate)
      {
        // Device not ready
        printerStatus = GetFiscalDataExAsInt(FiscalInfoType.PrinterStatus, 0);
        // A status of 0 counts as not ready.
        if (printerStatus == 0)
        {
          PluginContext.Log.Warn("CheckDeviceReady - printer not ready");
          if (throwOnError)
          {
            throw new DeviceException(IxrinixResources.FlagPrinterError);
          }
        }

        // EJ not ready
        fiscalMemoryStatus = GetFiscalDataExAsInt(FiscalInfoType.FiscalMemoryStatus, 0);
        if (fiscalMemoryStatus == 0)
        {
          PluginContext.Log.Warn("CheckDeviceReady - fiscal memory not ready");
          if (throwOnError)
          {
            throw new DeviceException(IxrinixResources.FiscalMemoryError);
          }
        }

        IList<byte[]> rawInfo;
        // resetOnError is false, so a failing query does not reset the unit, but a non-zero code
        // still throws because throwOnError defaults to true.
        Check(fiscalUnit.GetFiscalInfoEx(9, out rawInfo), false);

        extendedError = 0;
        // Fields are read only when present, so a short reply skips the extended-error and mask
        // checks instead of throwing.
        if (rawInfo.Count >= 3)
        {
          // Код последней постоянной ошибки fmb
          extendedError = ParseDataAsInt(rawInfo, 2);
          if (extendedError != 0)
          {
            PluginContext.Log.Warn($"CheckDeviceReady - Fmb status: extendedError={extendedError}");
            // Throws here only when a resource text exists for the code. A code with no text falls
            // through and is thrown with UnknownErrorFormat at the end, after the mask checks and
            // the reset.
            if (throwOnError && TryGetErrorDescription(extendedError, out string errorDescription))
            {
              throw new DeviceException(errorDescription);
            }
          }
        }

        if (rawInfo.Count >= 2)
        {
          // Field 1 must be a single raw byte, otherwise ParseDataAsByte throws
          // IncorrectResponseError. The mask is logged as a warning even when it is zero.
          errorMask = ParseDataAsByte(rawInfo, 1);
          PluginContext.Log.Warn($"CheckDeviceReady - Fmb status: errorMask={errorMask}");
          if (throwOnError)
          {
            // Bits are tested in the order 0, 2, 3, 4, 5 and the first set bit picks the message;
            // for example, mask 0x0C (bits 2 and 3) throws FlagSystemError. Bit 1 is not tested.
            if ((errorMask & (1 << 0)) != 0)
            {
              throw new DeviceException(IxrinixResources.FlagPrinterError);
            }
            if ((errorMask & (1 << 2)) != 0)
            {
              throw new DeviceException(IxrinixResources.FlagSystemError);
            }
            if ((errorMask & (1 << 3)) != 0)
            {
              throw new DeviceException(IxrinixResources.FlagEepromError);
            }
            if ((errorMask & (1 << 4)) != 0)
            {
              throw new DeviceException(IxrinixResources.FlagBackupPathError);
            }
            if ((errorMask & (1 << 5)) != 0)
            {
              throw new DeviceException(IxrinixResources.FlagMemoryError);
            }
          }
        }

        // A field 0 value of 2 triggers ResetFiscal in either mode, but the check runs after the
        // throwing checks, so when throwOnError is true a flagged error leaves this reset undone.
        if (rawInfo.Count >= 1 && ParseDataAsByte(rawInfo, 0) == 2)
        {
          PluginContext.Log.Warn("CheckDeviceReady - Fiscal state: document open, resetting...");
          Check(fiscalUnit.ResetFiscal(), false);
        }

        // Reached only for a non-zero extended error that has no resource text, because a code
        // with a text has already thrown above.
        if (throwOnError && extendedError != 0)
        {
          throw new DeviceException(IxrinixResources.UnknownErrorFormat, extendedError);
        }
      }
      PluginContext.Log.Info($"CheckDeviceReady.completed printerStatus={printerStatus}, " 
                                   + $"fiscalMemoryStatus={fiscalMemoryStatus}, " 
                                   + $"errorMask={errorMask}, extendedError={extendedError}");
    }

    public Guid DeviceId { get; }

    public string DeviceName => IxrinixResources.DeviceFriendlyName;

    private const string GetStatusCmd = "GetStatus";

    /// <summary>
    /// The only command DirectIo accepts; it takes no parameters.
    /// </summary>
    private readonly List<SupportedCommand> supportedCommands = new List<SupportedCommand>
    {
      // GetStatus
      new SupportedCommand(GetStatusCmd, IxrinixResources.GetFiscalModuleStatus)
      {
        Parameters = new List<RequiredParameter>()
      }
    };

    /// <summary>
    /// LoadServiceProducts fills it on Start; FindServiceProduct picks from it to name
    /// service-charge lines.
    /// </summary>
    private List<IProduct> serviceProducts = new List<IProduct>();

    /// <summary>
    /// ApplySettings and Setup replace it. ReadVatTable and InitPaymentTypes write the device's VAT
    /// and payment lists into it, and GetTaxId and GetQueryInfo read them back.
    /// </summary>
    private IxrinixSettings Settings { get; set; }

    /// <summary>
    /// Изменяет состояния.
    /// </summary>
    /// <param name="newState">Новое состояние.</param>
    /// <param name="message">Сообщение о состоянии.</param>
    private void SetState(Brarovo.Front.Api.Data.Device.State newState, String message = "")
    {
      state = newState;
      // Always overwritten, so a state change without a message clears any earlier error text that
      // GetDeviceInfo would show.
      statusMessage = message;
    }
    private void LogError(String message)
    {
      PluginContext.Log.Error(message);
    }

    private void LogWarn(String message)
    {
      PluginContext.Log.Warn(message);
    }

    private void LogInfo(String message)
    {
      PluginContext.Log.Info(message);
    }

    /// <summary>
    /// Проверяет код результата выполнения функции и выбрасывает исключение,
    /// если операция завершилась неудачей.
    /// </summary>
    /// <param name="resultCode">Код результата выполнения операции.</param>
    /// <param name="resetOnError">True - сбрасывает принтер если resultCode - ошибка.</param>
    /// <param name="throwOnError">True - выбрасывает исключение если resultCode - ошибка.</param>
    /// <returns>Возвращает true если код результата успешный.</returns>
    private bool Check(int resultCode, bool resetOnError = false, bool throwOnError = true)
    {
      // Zero is the only success code.
      if (resultCode == 0)
      {
        return true;
      }
      if (resetOnError)
      {
        ResetPrinter();
      }
      // The description is fetched even for unknown codes, because TryGetErrorDescription then
      // fills in a formatted unknown-code text; for example, code 7 with no resource yields
      // UknownErrorFormat filled with 7.
      TryGetErrorDescription(resultCode, out string errorDescription);
      LogError($"Operation failed with error: ({resultCode}){errorDescription}");
      if (!throwOnError)
      {
        return false;
      }
      // The exception carries both the numeric code and the text.
      throw new DeviceException(resultCode, errorDescription);
    }


    /// <summary>
    /// Builds the resource key from the code written as upper-case hex of at least two digits, so
    /// 26 gives ErrorCode_1A and 5 gives ErrorCode_05. Returns true only when the looked-up text is
    /// non-empty; otherwise the out value is the formatted unknown-code text, so callers always get
    /// a printable description.
    /// </summary>
    private bool TryGetErrorDescription(int resultCode, out string errorDescription)
    {
      errorDescription = resultCode == 0 ? IxrinixResources.NoError
                                         : IxrinixResources.ResourceManager.GetString($"ErrorCode_{resultCode:X2}");
      var found = !string.IsNullOrEmpty(errorDescription);
      if (!found)
      {
        errorDescription = string.Format(IxrinixResources.UknownErrorFormat, resultCode);
      }
      return found;
    }

    /// <summary>
    /// The capabilities are fixed; only the three widths come from settings, so they reflect the
    /// last ApplySettings.
    /// </summary>
    public CashRegisterDriverParameters GetCashRegisterDriverParameters()
    {
      return new CashRegisterDriverParameters
      {
        CanPrintText = true,
        CanPrintBarcode = true,
        CanPrintLogo = true,
        CanPrintQRCode = true,
        CanUseFontSizes = true,
        Font0Width = font0Width,
        Font1Width = font1Width,
        Font2Width = font2Width,
        IsCancellationSupported = false,
        IsBillTaskSupported = true,
        ZeroCashOnClose = true,
        PrintDatailedChequeWithPrepay = true
      };
    }

    /// <summary>
    /// Returns the raw result code; each caller decides whether to pass it to Check, and Start
    /// ignores it.
    /// </summary>
    private int ResetPrinter()
    {
      return fiscalUnit.ResetFiscal();
    }

    /// <summary>
    /// A null cashier counts as success and does not touch the device.
    /// </summary>
    private int SetCashier(IUser cashier)
    {
      if (cashier != null)
      {
        return SetCashier(cashier.Name);
      }
      return 0;
    }

    /// <summary>
    /// The name the last successful SetClerk registered; Start and UnregisterCashier set it to
    /// empty. RealtimeEventDtoCheckCancel treats an empty value as no cashier.
    /// </summary>
    private string lastRegisteredUserOnIxrinix;

    private int SetCashier(string cashierName)
    {
      // Skips the device call when the name is unchanged, so repeated operations by one cashier
      // send a single SetClerk. Start clears the cache, so the first call after Start always
      // registers.
      if (cashierName.Equals(lastRegisteredUserOnIxrinix))
      {
        return 0;
      }
      var result = fiscalUnit.SetClerk(font0Attribute, cashierName, 0, false, true);
      // The name is cached only on success, so a failed registration is tried again on the next
      // call.
      if (result == 0)
      {
        lastRegisteredUserOnIxrinix = cashierName;
      }
      return result;
    }

    /// <summary>
    /// Sends the cached name with a last argument of false instead of true; does nothing when no
    /// name is registered.
    /// </summary>
    private int UnregisterCashier()
    {
      if (string.IsNullOrEmpty(lastRegisteredUserOnIxrinix))
      {
        return 0;
      }
      var result = fiscalUnit.SetClerk(font0Attribute, lastRegisteredUserOnIxrinix, 0, false, false);
      if (result == 0)
      {
        lastRegisteredUserOnIxrinix = string.Empty;
      }
      return result;
    }

    /// <summary>
    /// Converts the host settings into IxrinixSettings and copies fonts, default cashier and
    /// Z-report limits into fields, using a Constants default for each missing value. It does not
    /// touch the device, so it can run before the unit is loaded.
    /// </summary>
    private void ApplySettings(Brarovo.Front.Api.Data.Device.Settings.CashRegisterSettings settings)
    {
      if (settings == null)
      {
        throw new ArgumentNullException(nameof(settings));
      }
      Settings = new IxrinixSettings(settings);

      font0Width = (int)(Settings.Font0Width?.Value ?? Constants.DefaultFont0Width);
      font1Width = (int)(Settings.Font1Width?.Value ?? Constants.DefaultFont1Width);
      font2Width = (int)(Settings.Font2Width?.Value ?? Constants.DefaultFont2Width);

      font0Attribute = (int)(Settings.Font0Attributes?.Value ?? Constants.DefaultFont0Attribute);
      font1Attribute = (int)(Settings.Font1Attributes?.Value ?? Constants.DefaultFont1Attribute);
      font2Attribute = (int)(Settings.Font2Attributes?.Value ?? Constants.DefaultFont2Attribute);

      // For example, a configured 0x85 becomes 0x05, which clears the bit that GetFontOrDefault
      // reads as centering.
      font0Attribute = font0Attribute & 0x7F; //Шрифт 0 без эмфазиса
      font1Attribute = font1Attribute & 0x7F; //Шрифт 1 без эмфазиса
      font2Attribute = font2Attribute & 0x7F; //Шрифт 2 без эмфазиса

      // Empty when unset; GetCurrentOrDefaultUser then returns an empty name and PrintText prints
      // nothing.
      DefaultCashier = Settings.DefaultCashier?.Value ?? string.Empty;

      WarningZReportValue = (int)(Settings.WarningZReportValue?.Value ?? Constants.WarningZReportNumber);
      BlockZReportValue = (int)(Settings.BlockZReportValue?.Value ?? Constants.BlockZReportNumber);

      LogInfo("IxrinixCashRegister configurated with: " +
              $"font0Width={font0Width}, font1Width={font1Width}, font2Width={font2Width}, " +
              $"font0Attribute={font0Attribute}, font1Attribute={font1Attribute}, font2Attribute={font2Attribute}, " +
              "defaultCashier=" + DefaultCashier
              );
    }

    /// <summary>
    /// Walks only the direct children of document. The f0, f1 and f2 tags become text lines,
    /// barcode and qrcode go to the device's barcode calls through Check, and any other name,
    /// wrappers included, is logged and skipped. isFiscalReceipt chooses comment lines inside an
    /// open fiscal receipt or plain lines in a non-fiscal one, and every caller opens the matching
    /// receipt first.
    /// </summary>
    private void PrintTextLines(XElement document, bool isFiscalReceipt)
    {
      foreach (var element in document.Elements())
      {
        var tagName = element.Name.LocalName;
        // Attributes are used only for the qrcode size.
        var tagAttributes = element.HasAttributes
                              ? element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)
                              : new Dictionary<string, string>();
        var tagValue = element.Value;
        switch (tagName)
        {
          case Constants.FontTags.F0:
          case Constants.FontTags.F1:
          case Constants.FontTags.F2:
            // An empty tag is sent as a single newline rather than an empty string. PrintLine's
            // result code is not checked here.
            PrintLine(string.IsNullOrEmpty(tagValue) ? "\n" : tagValue, tagName, isFiscalReceipt);
            break;
          case "pagecut":
            LogWarn("pagecut not supported");
            break;
          case "barcode":
            Check(fiscalUnit.PrintBarCodeTg2480(Constants.BarCodeType1, Constants.BarCodeHriBottom, Constants.BarCodeHeight100, Constants.BarCodeBarWidth, tagValue));
            break;
          case "qrcode":
            // A missing or unknown size falls back to Constants.DefaultQrSize through GetQrSize.
            var sizeRaw = tagAttributes.TryGetValue("size", out string size) ? size : string.Empty;
            var qrCodeSize = GetQrSize(sizeRaw);
            Check(fiscalUnit.PrintQRCode(qrCodeSize, Constants.QrCodeAlignmentCenter, tagValue));
            break;
          default:
            LogWarn("invalid tag: " + tagName);
            break;
        }
      }
    }

    /// <summary>
    /// Maps f2 and f1 to their attributes and anything else to font0Attribute. The result code goes
    /// back unchecked and PrintTextLines ignores it; a non-text font returns 0 without printing.
    /// </summary>
    private long PrintLine(string line, string font, bool isFiscalReceipt)
    {
      if (!IsTextFont(font))
      {
        LogWarn("PrintLine unsupported font");
        return 0;
      }
      var attribute = (font == Constants.FontTags.F2) ? font2Attribute : (font == Constants.FontTags.F1) ? font1Attribute : font0Attribute;
      return isFiscalReceipt ? fiscalUnit.PrintCommentLine(line, attribute)
                             : fiscalUnit.PrintNonFiscalLine(line, attribute);
    }

    private bool IsTextFont(string font)
    {
      return font == Constants.FontTags.F0 || font == Constants.FontTags.F1 || font == Constants.FontTags.F2;
    }

    /// <summary>
    /// Rebuilds the tax list from device parameters 40 to 43, each reply giving an id in field 0
    /// and a rate in field 1. Replies with a failing code or fields that do not parse are skipped,
    /// and a rate already present keeps its first id. For example, replies (1, 20.00), (2, 10.00),
    /// (3, 20.00) give taxable items 1 at 20 and 2 at 10, then the appended non-taxable item 4 at
    /// 0.
    /// </summary>
    private void ReadVatTable()
    {
      LogInfo("ReadVatTable");
      Settings.FiscalRegisterTaxItems.Clear();
      for (int i = 0; i < 4; i++)
      {
        var paramId = 40 + i;
        IList<byte[]> vatInfo;
        if (fiscalUnit.GetFiscalInfoEx(paramId, out vatInfo) == 0)
        {
          int? vatId;
          var vatIdParsed = TryParseDataAsInt(vatInfo, 0, out vatId);
          decimal? vatRate;
          var vatRateParsed = TryParseDataAsDecimal(vatInfo, 1, out vatRate);
          if (vatIdParsed && vatId.HasValue)
          {
            if (vatRateParsed && vatRate.HasValue
                              && !FindFiscalRegisterTaxItem(true, vatRate.Value, Settings.FiscalRegisterTaxItems))
            {
              Settings.FiscalRegisterTaxItems.Add(CreateFiscalRegisterTaxItem(vatId.ToString(), vatRate.Value, true));
            }
          }
        }
      }

      //Ставка без налога - для расчетов по умолчанию
      Settings.FiscalRegisterTaxItems.Add(CreateFiscalRegisterTaxItem(4.ToString(), 0, false));

      // After the append the list holds exactly one non-taxable item, and GetTaxIdOrDefault relies
      // on that through Single.
      foreach (var taxItem in Settings.FiscalRegisterTaxItems)
      {
        LogInfo($"ReadVatTable - vatId={taxItem.TaxId}, rate={taxItem.TaxPercent}, isTaxable={taxItem.IsTaxable}");
      }
      LogInfo("ReadVatTable - Ok");
    }

    /// <summary>
    /// Reads the names of the eight payment slots from info types 60 to 67, field 1, and lists only
    /// slots whose name is non-empty, each with its slot index as invariant text. DoCheque uses the
    /// same index into its tenders array, so a host payment register id has to name one of slots 0
    /// to 7.
    /// </summary>
    private void InitPaymentTypes()
    {
      LogInfo("InitPaymentTypes");
      Settings.FiscalRegisterPaymentItems.Clear();
      for (int i = 0; i < NonCashPaymentsCount; i++)
      {
        var fiscalInfoType = (FiscalInfoType)(60 + i);
        string paymentName;
        if (TryGetFiscalDataAsString(fiscalInfoType, 1, out paymentName) && !string.IsNullOrEmpty(paymentName))
        {
          Settings.FiscalRegisterPaymentItems.Add(
            new FiscalRegisterPaymentType
            {
              Id = i.ToString(CultureInfo.InvariantCulture),
              Name = paymentName
            });
          LogInfo($"InitPaymentTypes - paymentId={i}, name={paymentName}");
        }
      }
      LogInfo("InitPaymentTypes - Ok");
    }

    /// <summary>
    /// Reads header info 10 (with 512 as the second argument) as pairs of an attribute byte and a
    /// line text. A pair is skipped if its attribute field is empty or not one byte, or if its text
    /// is empty. An odd trailing item is ignored because the count is halved, so 7 items give 3
    /// lines. A run of centered lines shares one center element; a non-centered line ends the run,
    /// so the next centered line opens a new element.
    /// </summary>
    private void ReadHeader()
    {
      header = new XElement("doc");

      IList<byte[]> headerInfo;
      // A failing code throws here, and Start turns that into NotInited.
      Check(fiscalUnit.GetFiscalInfoEx(10, 512, out headerInfo));

      LogInfo($"ReadHeader - {headerInfo.Count} items returned");
      var headerLines = headerInfo.Count / 2;
      XElement center = null;

      for (var headerLineNumber = 0; headerLineNumber < headerLines; headerLineNumber++)
      {
        var index = headerLineNumber * 2;
        var headerData = headerInfo[index];
        byte? attribute;
        string value;

        if (headerData.Length != 0
            && TryParseDataAsByte(headerInfo, index, out attribute)
            && attribute != null
            && TryParseDataAsString(headerInfo, index + 1, out value)
            && !string.IsNullOrEmpty(value))
        {
          var (fontTag, isCenter) = GetFontOrDefault(attribute.Value);
          LogInfo($"Header line {headerLineNumber} - ({fontTag}) {value}");

          if (isCenter)
          {
            if (center == null)
            {
              center = new XElement("center");
              header.Add(center);
            }
            // Centered text is trimmed; other lines keep their spacing.
            center.Add(new XElement(fontTag, value.Trim()));
          }
          else
          {
            center = null;
            header.Add(new XElement(fontTag, value));
          }
        }
      }
      LogInfo("ReadHeader - Ok");
    }

    /// <summary>
    /// Only NotInited and Started get a comment, so Starting and Stopping report an empty one. A
    /// stored error message replaces the default stopped text.
    /// </summary>
    public DeviceInfo GetDeviceInfo()
    {
      lock (gate)
      {
        LogInfo("GetDeviceInfo");

        var comment = "";

        switch (state)
        {
          case Brarovo.Front.Api.Data.Device.State.NotInited:
            comment = !string.IsNullOrWhiteSpace(statusMessage)
                ? statusMessage
                : IxrinixResources.DeviceStoppedState;
            break;

          case Brarovo.Front.Api.Data.Device.State.Started:
            comment = IxrinixResources.DeviceStartedState;
            break;
        }

        LogInfo($"GetDeviceInfo.completed - state={state}, comment={comment}");

        return new DeviceInfo { State = state, Comment = comment, Settings = Settings.CashRegisterSettings };
      }
    }

    /// <summary>
    /// Order matters: the encoding is set before InitFiscalUnit because the unit and all reply
    /// parsing use it, and the VAT table, payment slots and header are read before any receipt can
    /// use them. Each failure sets NotInited with a message for GetDeviceInfo and rethrows.
    /// </summary>
    public void Start()
    {
      // Runs outside gate and before the state changes, so a failure here leaves the state as it
      // was.
      LoadServiceProducts();

      lock (gate)
      {
        LogInfo("Start");

        SetState(Data.Device.State.Starting);
        // Forces the next SetCashier to register even when the name matches the last one.
        lastRegisteredUserOnIxrinix = string.Empty;

        var encodingName = Settings.DeviceEncoding.Value;
        if (string.IsNullOrEmpty(encodingName))
          encodingName = Constants.DefaultEncodingName;

        try
        {
          // Encoding.GetEncoding throws ArgumentException for an unknown name; the catch turns
          // that into a DeviceException that includes the name.
          encoding = Encoding.GetEncoding(encodingName);
        }
        catch (ArgumentException e)
        {
          PluginContext.Log.Warn($"Failed to set encoding: \"{encodingName}\" with error: \"{e.Message}\"");
          statusMessage = string.Format(IxrinixResources.EncodingErrorFormat, encodingName);
          SetState(Data.Device.State.NotInited, statusMessage);
          throw new DeviceException(statusMessage);
        }

        try
        {
          InitFiscalUnit();
        }
        catch (DeviceException)
        {
          SetState(Data.Device.State.NotInited, IxrinixResources.ErrorLoadFiscalUnitLibrary);
          LogInfo("Start - Failed to load FiscalUnit.dll");
          throw;
        }

        try
        {
          // The reset result is not checked and readiness errors are only logged, so a unit with
          // warnings still starts; only errors from the three reads below stop Start.
          ResetPrinter();
          try
          {
            CheckDeviceReadyOrReset(false);
          }
          catch (DeviceException ex)
          {
            LogInfo("Start - CheckDeviceReady error: " + ex.Message);
          }
          ReadVatTable();
          InitPaymentTypes();
          ReadHeader();
        }
        catch (DeviceException ex)
        {
          SetState(Data.Device.State.NotInited, ex.Message);
          LogInfo("Start - Error: " + ex.Message);
          throw;
        }

        // Reads the counters once for the log; parse failures here leave nulls instead of
        // throwing.
        var cashInfo = GetCashRegisterData();
        LogInfo("Start - GetCashRegisterData serial " + cashInfo.SerialNumber);
        // Starts draining stored events in the background: BackgroundEventDtoSelectHandler takes
        // events for any order and BackgroundEventDtoCheckCancel never cancels.
        Services.Instance.EventUploader.StartUploadRequest(BackgroundEventDtoSelectHandler, SendEventHandler, BackgroundEventDtoCheckCancel, EventUploader.UploadPriority.Background);

        // notifications
        disposables.Push(Services.Instance.Notifications.SubscribeBeforeOrderDelete(BeforeOrderDelete));
        // Each subscription is pushed so that Stop can dispose it; a handler can fire as soon as
        // it is added, before the state is Started.
        disposables.Push(Services.Instance.Notifications.SubscribeBeforeServiceCheque(BeforeServiceCheque));
        disposables.Push(Services.Instance.Notifications.SubscribeBeforeOrderBill(BeforeOrderBill));
        disposables.Push(Services.Instance.Notifications.SubscribeBeforeTextDocumentPrint(TextDocumentPrinting));
        disposables.Push(Services.Instance.Notifications.SubscribeUserChanged(UserChanged));
        disposables.Push(Services.Instance.Notifications.SubscribeOrderDeleted(OrderDeleted));

        SetState(Brarovo.Front.Api.Data.Device.State.Started);
        statusMessage = "";
        LogInfo("Start - Ok");
      }
    }

    /// <summary>
    /// Stops event uploads, disposes the Start subscriptions in reverse order, then frees the unit.
    /// A second call finds an empty stack and a null unit.
    /// </summary>
    public void Stop()
    {
      lock (gate)
      {
        LogInfo("Stop");

        SetState(Brarovo.Front.Api.Data.Device.State.Stopping);
        Services.Instance.EventUploader.StopAll();

        // notifications
        while (disposables.Any())
        {
          var disposable = disposables.Pop();
          try
          {
            disposable.Dispose();
          }
          catch (System.Runtime.Remoting.RemotingException)
          {
            //do nothing: remoting connection fails in case when plugin is terminated from cashier 
          }
        }

        TryFreeLibrary();

        SetState(Brarovo.Front.Api.Data.Device.State.NotInited);

        LogInfo("Stop OK");
      }
    }

    //Вызывается при сохранении настроек регистратора
    public void Setup(DeviceSettings newSettings)
    {
      // Replaces the settings and reapplies fonts and limits. Loading the unit is attempted, but a
      // failure is only logged; InitFiscalUnit returns early when a unit already exists, so a
      // loaded unit is kept.
      lock (gate)
      {
        LogInfo("Setup");

        Settings = new IxrinixSettings((CashRegisterSettings)newSettings);
        ApplySettings((CashRegisterSettings)newSettings);

        try
        {
          InitFiscalUnit();
        }
        catch (DeviceException)
        {
          LogInfo("Setup - Failed to load FiscalUnit.dll");
        }

        LogInfo("Setup OK");
      }
    }

    /// <summary>
    /// Does nothing while a unit is loaded. On a DeviceException the field is reset to null before
    /// rethrowing, so the next call starts from scratch.
    /// </summary>
    private void InitFiscalUnit()
    {
      lock(gate)
      {
        if (fiscalUnit != null)
        {
          return;
        }

        try
        {
          fiscalUnit = new FiscalUnit();
          fiscalUnit.Init(encoding);
        }
        catch(DeviceException)
        {
          fiscalUnit = null;
          LogInfo("TryInitFiscalUnit - Failed to load FiscalUnit.dll");
          throw;
        }
      }
    }

    /// <summary>
    /// Frees and drops the unit. Stop and the plugin-dispose and session-end handlers call it, so
    /// any later device call needs InitFiscalUnit again through Start or Setup.
    /// </summary>
    private void TryFreeLibrary()
    {
      lock (gate)
      {
        fiscalUnit?.FreeLibrary();
        fiscalUnit = null;
      }
    }

    /// <summary>
    /// Stop takes gate again, which the reentrant lock allows.
    /// </summary>
    public void RemoveDevice()
    {
      lock (gate)
      {
        LogInfo("Remove Device");
        Stop();
        LogInfo("Remove Device - Ok");
      }
    }

    /// <summary>
    /// Prints a sale or refund receipt. For sales, stored events for the order are uploaded first,
    /// outside gate, because SendEventHandler takes gate for each event. Under gate, a task with
    /// prepayment ids goes to a non-fiscal deposit document. Otherwise taxes and payment slots are
    /// checked before the unit is reset and a receipt opened, so bad input fails with no receipt
    /// open; item lines, voided deleted items, optional texts and the closing call with tenders
    /// follow.
    /// </summary>
    public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context)
    {
      LogInfo("DoCheque");

      // Ждем, пока все события по заказу будут отправлены на устройство, иначе закрытие чека не пройдет.
      try 
      {
        if (!chequeTask.IsRefund) 
          Services.Instance.EventUploader.WaitUpload(() => OrderEventDtoSelectHandler(chequeTask.OrderId), SendEventHandler, RealtimeEventDtoCheckCancel);
      }
      catch (Exception ex) 
      {
        // A failure that holds a DeviceException is rewrapped with
        // ErrorUploadXmlBeforeChequeFormat; any other exception propagates unchanged.
        var deviceException = ex.GetInnerDeviceException();
        if (deviceException == null)
        {
          throw;
        }
        throw new DeviceException(IxrinixResources.ErrorUploadXmlBeforeChequeFormat, deviceException.Message);
      }

      // Looked up outside gate; when the order is not found the order header is skipped, but the
      // receipt is still printed.
      var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);

      lock (gate)
      {
       
        SetCashier(chequeTask.CashierName);

        if (chequeTask.PrepaymentIds.Any())
        {
          // распечатка чека с предоплатой
          PrintPrepaymentCheque(chequeTask);
          return GetCashRegisterData();
        }

        // A prepayment sum with no prepayment ids is refused.
        if (chequeTask.PrepaymentSum > 0)
        {
          throw new DeviceException(IxrinixResources.PrepaymentsNotReturnedError);
        }

        // проверяем ставки налогов
        foreach (var sale in chequeTask.Sales)
        {
          // The returned id is discarded; the call is made so that an unsupported rate throws
          // before anything is sent.
          GetTaxId(sale);
        }

        // Default non-cash payments always go to slot 0. Other payments must parse as an integer
        // below NonCashPaymentsCount: "3" passes, while "8" or "abc" throws
        // ErrorNonCashPaymentRegister.
        foreach (var cardPayment in chequeTask.CardPayments)
        {
          if (!cardPayment.IsDefaultNonCash)
          {
            var payTypeId = 0;
            if (int.TryParse(cardPayment.PaymentRegisterId, out payTypeId))
            {
              if (payTypeId >= NonCashPaymentsCount)
              {
                throw new DeviceException(IxrinixResources.ErrorNonCashPaymentRegister, cardPayment.PaymentRegisterId);
              }
            }
            else
            {
              throw new DeviceException(IxrinixResources.ErrorNonCashPaymentRegister, cardPayment.PaymentRegisterId);
            }
          }
        }

        // сброс в начальное состояние
        Check(ResetPrinter(), false);

        // открываем фискальный чек
        Check(fiscalUnit.BeginFiscalReceipt(), true);

        if (order != null)
        {
          // печатаем заголовок с информацией о заказе
          PrintOrderInfoHeader(order);
        }

        if (!chequeTask.TextBeforeCheque.Markup.IsEmpty)
        {
          PrintTextLines(chequeTask.TextBeforeCheque, true);
        }

        // Получает сторно, если оно есть по данному заказу
        var deletedOrderStateItems = Services.Instance.Storage.GetDeletedOrderStateItems(chequeTask.OrderId);
        // Positions start at 1 and advance by the number of lines AddSaleItems reports; for
        // example, 3 sales with one service charge return 4, so the voided deleted items start at
        // 5.
        int currentPosition = 1;
        currentPosition += AddSaleItems(chequeTask, currentPosition, false);
        // Deleted items of the order are printed and voided at once on the same receipt; sales are
        // not grouped by guest here.
        AddDtoItems(deletedOrderStateItems, currentPosition, true);

        // Tenders are summed per slot, so several payments in one slot add up: a default non-cash
        // payment of 100 and two payments with register "3" of 20 and 30 give tenders[0]=100 and
        // tenders[3]=50.
        var tenders = new decimal[NonCashPaymentsCount];

        foreach (var cardPayment in chequeTask.CardPayments)
        {
          // An id that does not parse falls back to 0, though the loop above has already rejected
          // such ids for non-default payments.
          var parsedPaymentRegisterId = int.TryParse(cardPayment.PaymentRegisterId, out var payTypeId) ? payTypeId : 0;
          var paymentTypeId = cardPayment.IsDefaultNonCash ? 0 : parsedPaymentRegisterId;
          tenders[paymentTypeId] = tenders[paymentTypeId] + cardPayment.Sum;
        }

        LogInfo($"{(chequeTask.IsRefund ? "GoodsReturnCurrEx" : "EndFiscalReceiptCurrEx")}, cashPayment={chequeTask.CashPayment}, "
              + $"credit1={tenders[0]}, credit2={tenders[1]}, credit3={tenders[2]}, "
              + $"credit4={tenders[3]}, credit5={tenders[4]}, credit6={tenders[5]}, "
              + $"credit7={tenders[6]}");

        if (!chequeTask.TextAfterCheque.Markup.IsEmpty)
        {
          PrintTextLines(chequeTask.TextAfterCheque, true);
        }

        // Refunds close with GoodsReturnCurrEx and sales with EndFiscalReceiptCurrEx, both taking
        // cash first and then the eight slots in order. resetOnError is true, so the unit is reset
        // if closing fails.
        Check(chequeTask.IsRefund
                ? fiscalUnit.GoodsReturnCurrEx(chequeTask.CashPayment, tenders[0], tenders[1],
                    tenders[2], tenders[3], tenders[4], tenders[5], tenders[6], tenders[7], 0, 0, 0) // закрываем возврат
                : fiscalUnit.EndFiscalReceiptCurrEx(chequeTask.CashPayment, tenders[0], tenders[1],
                    tenders[2], tenders[3], tenders[4], tenders[5], tenders[6], tenders[7], 0, 0, 0), // чек закрывается с указанием типов оплат
              true);
        LogInfo("DoCheque - Ok");
        return GetCashRegisterData();
      }
    }

    //Вызывается для получения состояния кассового аппарата.
    public CashRegisterResult GetCashRegisterData()
    {
      // Every read goes through a Try method, so a counter that fails or does not parse becomes
      // null in the result instead of throwing.
      const int CurrencyCents = 100;
      lock (gate)
      {
        LogInfo("GetCashRegisterData");

        string serialNumber;
        TryGetFiscalDataAsString(FiscalInfoType.SerialNumber, 0, out serialNumber);

        int? documentNumber;
        TryGetFiscalDataExAsInt(FiscalInfoType.DocumentNumber, 0, out documentNumber);

        if(documentNumber != null)
        {
          // The device counter is reduced by one, so 125 becomes 124, and the same value is passed
          // twice to CashRegisterResult; null stays null.
          documentNumber = documentNumber - 1;
        }

        int? sessionNumber;
        TryGetFiscalDataExAsInt(FiscalInfoType.SessionNumber, 0, out sessionNumber);

        decimal? cashSum;
        TryGetFiscalDataExAsDecimal(FiscalInfoType.CashSum, 1, out cashSum);

        decimal? salesSumInCents;
        var salesParsed = TryGetFiscalDataExAsDecimal(FiscalInfoType.SalesSum, 0, out salesSumInCents);

        decimal? refundSum;
        var refundParsed = TryGetFiscalDataExAsDecimal(FiscalInfoType.RefundsSum, 0, out refundSum);

        decimal? receivedDepositPaymentSum;
        var receivedDepositPaymentParsed = TryGetFiscalDataExAsDecimal(FiscalInfoType.DepisitIncomeSum, 0, out receivedDepositPaymentSum);

        decimal? refundedDepositPaymentSum;
        var refundedDepositPaymentParsed = TryGetFiscalDataExAsDecimal(FiscalInfoType.DepisitOutcomeSum, 0, out refundedDepositPaymentSum);

        // Computed only when all four sums parse: sales are divided by 100 and the others are used
        // as read. For example, sales 150000, refunds 200, deposits in 50 and out 10 give 1500 -
        // 200 + 50 - 10 = 1340.
        decimal? totalIncomeSum = (salesParsed && refundParsed && receivedDepositPaymentParsed && refundedDepositPaymentParsed)
                                    ? (salesSumInCents / CurrencyCents - refundSum) + receivedDepositPaymentSum - refundedDepositPaymentSum
                                    : null;
        
        LogInfo($"GetCashRegisterData serialNumber={serialNumber}, sessionNumber={sessionNumber}, "
              + $"documentNumber={documentNumber}, receiptNumber={documentNumber}, cashSum={cashSum}, "
              + $"salesSumInCents={salesSumInCents}, refundSum={refundSum}, depisitIncomeSum={receivedDepositPaymentSum}, "
              + $"depisitOutcomeSum={refundedDepositPaymentSum}, totalIncomeSum={totalIncomeSum}");
        LogInfo("GetCashRegisterData - Ok");
        return new CashRegisterResult(cashSum, totalIncomeSum, sessionNumber, serialNumber, documentNumber, null, documentNumber);
      }
    }

    //Вызывается для печати Z-отчета
    public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier,
                                        IViewManager viewManager)
    {
      // Reads the Z-report counter from info 7 as text, refuses when it has reached
      // BlockZReportValue, warns when it has reached WarningZReportValue, then prints the report.
      // With a block value of 1000 and a warning value of 900: 995 shows ZReportsLeft10 with 5
      // left, 950 shows ZReportsLeft50 with 50 left, and 1000 throws ZReportsLeft0 with 0.
      lock (gate)
      {
        LogInfo("DoZReport");
   
        // The reset result is ignored.
        ResetPrinter();

        // узнаем номер Z-отчета
        IList<byte[]> rawCount;
        if (fiscalUnit.GetFiscalInfo(7, out rawCount) != 0)
        {
          throw new DeviceException();
        }
        string zreports;
        if (!TryParseDataAsString(rawCount, 0, out zreports))
        {
          throw new DeviceException();
        }

        // int.Parse throws FormatException on non-numeric text, and that exception is not
        // converted to a DeviceException.
        var zreport = int.Parse(zreports);
        var zreportLeft = BlockZReportValue - zreport;
        LogInfo($"Z-report number: {zreport}");

        if (zreport >= BlockZReportValue)
        {
          throw new DeviceException(string.Format(IxrinixResources.ZReportsLeft0, zreportLeft));
        }

        if (zreport >= WarningZReportValue)
        {
          // The remaining count is computed again here; 10 or fewer uses the 10-left text.
          if (BlockZReportValue - zreport <= 10)
          {
            viewManager.ShowOkPopup("Z-reports", string.Format(IxrinixResources.ZReportsLeft10, zreportLeft));
          }
          else
          {
            viewManager.ShowOkPopup("Z-reports", string.Format(IxrinixResources.ZReportsLeft50, zreportLeft));
          }
        }

        // Throws on failure without resetting the unit.
        Check(fiscalUnit.PrintZReport(), false);

        LogInfo("DoZReport - Ok");
        return GetCashRegisterData();
      }
    }

    // Получить регулярный статус аппарата
    public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
    {
      // Returns a default status without querying the device.
      LogInfo("GetCashRegisterStatus");
      return new CashRegisterStatus();
    }

    //Вызывается для печати X-отчета
    public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
    {
      // Registers the cashier first (a null cashier is skipped); Check throws on failure without
      // resetting.
      lock (gate)
      {
        LogInfo("DoXReport");

        SetCashier(cashier);

        Check(fiscalUnit.PrintXReport());

        var res = GetCashRegisterData();

        LogInfo("DoXReport - Ok");

        return res;
      }
    }

    //Вызывается для печати текста на кассовом аппарате.
    public CashRegisterResult PrintText(PrintTextTask task, IUser cashier)
    {
      // Uses the host's current user or the configured default cashier, not the cashier argument.
      // With neither, nothing is printed, but the counters are still returned.
      lock (gate)
      {
        LogInfo("PrintText");

        var currentOperatorLogin = GetCurrentOrDefaultUser();
        if (currentOperatorLogin != null && !string.IsNullOrEmpty(currentOperatorLogin))
        {
          SetCashier(currentOperatorLogin);
          PrintNonfiscalReceipt(task.Document);
        }
        else
        {
          LogInfo("PrintText failed - user not logged in");
        }

        return GetCashRegisterData();
      }
    }


    // Открывает смену на кассовом аппарате.
    public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
    {
      // Only registers the cashier; no session command is sent to the device here.
      lock (gate)
      {
        LogInfo("DoOpenSession");

        SetCashier(cashier);

        LogInfo("DoOpenSession - Ok");
        return GetCashRegisterData();
      }
    }

    //Вызывается для внесения денег в кассу.
    public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
    {
      // A device failure throws without a reset; the counters are read after a successful pay-in.
      lock (gate)
      {
        LogInfo($"DoPayIn sum={task.Sum}");

        SetCashier(cashier);

        Check(fiscalUnit.MoneyInCurr(0, task.Sum));

        LogInfo("DoPayIn() - Ok!");
        return GetCashRegisterData();
      }
    }


    //Вызывается для выемки денег из кассы.
    public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
    {
      // Mirrors DoPayIn with MoneyOutCurr.
      lock (gate)
      {
        LogInfo($"DoPayOut sum={task.Sum}");

        SetCashier(cashier);

        Check(fiscalUnit.MoneyOutCurr(0, task.Sum));

        LogInfo("DoPayOut() - Ok!");
        return GetCashRegisterData();
      }
    }

    //Вызывается для открытия денежного ящика. 
    public void OpenDrawer(IUser cashier, IViewManager viewManager)
    {
      // The drawer call's result is not passed to Check.
      lock (gate)
      {
        LogInfo("OnOpenDrawer()");

        SetCashier(cashier);
        fiscalUnit.OpenCashDrawer();
      }
    }

    //Вызывается для проверки открытия денежного ящика
    public bool IsDrawerOpened()
    {
      // Always reports the drawer as closed, without querying the device.
      LogInfo("IsDrawerOpened");
      return false;
    }

    /// <summary>
    /// Получение общей информации об аппарате
    /// </summary>
    /// <returns>Информация о поддерживаемых командах.</returns>
    public QueryInfoResult GetQueryInfo()
    {
      // PaymentTypesInfo is the list InitPaymentTypes filled at the last Start.
      lock (gate)
      {
        LogInfo("Get Query Info");
        return new QueryInfoResult
        {
          SupportedCommands = supportedCommands,
          CapQueryElectronicJournalByLastSession = false,
          PaymentTypesInfo = Settings.FiscalRegisterPaymentItems
        };
      }
    }

    /// <summary>
    /// Вызывается для выполнения команд.
    /// </summary>
    /// <param name="task">Параметры задачи.</param>
    /// <returns>Данные, полученные в результате исполнения команды или пустые данные.</returns>
    public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
    {
      // Supports only GetStatus, which reports the same checks as CheckDeviceReadyOrReset as text
      // lines, without throwing on flags or resetting, then adds the pending event count and the
      // last upload error. A null command or an unknown one throws ArgumentException; device read
      // failures still throw from GetFiscalDataExAsInt and Check.
      if (task.Command == null)
      {
        throw new ArgumentException("task");
      }

      LogInfo($"DirectIo command={task.Command.Name}");
      var result = new Brarovo.Front.Api.Data.Device.Results.Document
      {
        Lines = new List<string>()
      };

      // Get printer status method
      if (task.Command.Name == GetStatusCmd)
      {
        // Check printer status
        lock (gate)
        {
          var printerStatus = GetFiscalDataExAsInt(FiscalInfoType.PrinterStatus, 0);
          result.Lines.Add(string.Format(IxrinixResources.PrinterStatusFormat, (printerStatus == 0 ? IxrinixResources.StatusError : IxrinixResources.StatusOk)));//Printer ready

          // Check fiscal memory
          var fiscalMemoryStatus = GetFiscalDataExAsInt(FiscalInfoType.FiscalMemoryStatus, 0);
          result.Lines.Add(string.Format(IxrinixResources.FiscalMemoryStatusFormat, (fiscalMemoryStatus == 0 ? IxrinixResources.StatusError : IxrinixResources.StatusOk)));//Fiscal memory ready
          IList<byte[]> rawInfo;
          Check(fiscalUnit.GetFiscalInfoEx(9, out rawInfo), false);

          if (rawInfo.Count >= 3)
          {
            // Код последней постоянной ошибки fmb
            var extendedError = ParseDataAsInt(rawInfo, 2);
            if (extendedError != 0)
            {
                TryGetErrorDescription(extendedError, out string errorDescription);
              result.Lines.Add(string.Format(IxrinixResources.ExtendedErrorFormat, extendedError, errorDescription));
            }
          }
          if (rawInfo.Count >= 2)
          {
            // Unlike the readiness check, every set flag gets its own line, so 0x0C adds both the
            // system and the EEPROM lines.
            var errorMask = ParseDataAsByte(rawInfo, 1);
            result.Lines.Add(string.Format(IxrinixResources.ErrorMaskFormat, errorMask));
            if ((errorMask & (1 << 0)) != 0)
            {
              result.Lines.Add("  " + IxrinixResources.FlagPrinterError);
            }
            if ((errorMask & (1 << 2)) != 0)
            {
              result.Lines.Add("  " + IxrinixResources.FlagSystemError);
            }
            if ((errorMask & (1 << 3)) != 0)
            {
              result.Lines.Add("  " + IxrinixResources.FlagEepromError);
            }
            if ((errorMask & (1 << 4)) != 0)
            {
              result.Lines.Add("  " + IxrinixResources.FlagBackupPathError);
            }
            if ((errorMask & (1 << 5)) != 0)
            {
              result.Lines.Add("  " + IxrinixResources.FlagMemoryError);
            }
          }
        }
        // Read outside gate; these values come from local storage and the uploader, not from the
        // unit.
        var sendEventsCount = Services.Instance.Storage.CalcSendEventsCount();
        result.Lines.Add(string.Format(IxrinixResources.EventUploadCount, sendEventsCount));
        var lastEventUploadError = Services.Instance.EventUploader.LastUploadErrorCode;
        if (lastEventUploadError.HasValue)
        {
            TryGetErrorDescription(lastEventUploadError.Value, out string errorDescription);
          result.Lines.Add(string.Format(IxrinixResources.EventUploadLastError, lastEventUploadError, errorDescription));
        }
        return new DirectIoResult { Document = result };
      }
      LogError($"Command {task.Command.Name} is not supported");
      throw new ArgumentException("Command " + task.Command.Name + " is not supported", "task");
    }

    //Распечатывает предварительный чек.
    public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
    {
      // A bill needs a cashier name: an empty name throws before anything is sent.
      lock (gate)
      {
        if (string.IsNullOrEmpty(billTask.CashierName))
        {
          throw new DeviceException(IxrinixResources.ErrorCashierNotRegistered);
        }

        SetCashier(billTask.CashierName);

        return PrintBillCheque(billTask, viewManager);
      }
    }

    public void CustomerDisplayIdle(TimeSpan timeToIdle)
    {
      // The customer display is not driven; both display calls only log.
      LogInfo("CustomerDisplayIdle not supported");
    }
    public void CustomerDisplayText(CustomerDisplayTextTask task)
    {
      LogInfo("CustomerDisplayText not supported");
    }

    private void LoadServiceProducts()
    {
      // Matches article numbers from the comma-separated setting against all host products,
      // ignoring surrounding spaces and leading zeros on both sides. The setting "007, 12" gives
      // "7" and "12", and a product numbered "0007" matches. The list is rebuilt on each Start.
      LogInfo("LoadServiceProducts");
      // Разбор ProductIds
      var serviceChargeArticles = Settings.ServiceChargeArticles.Value.Split(',')
                                              .Select(x => x.Trim())
                                              .Select(x => x.TrimStart('0'))
                                              .ToList();
      for (int i = 0; i < serviceChargeArticles.Count; i++)
      {
        LogInfo($"LoadServiceProducts serviceChargeArticles_i={i}, name={serviceChargeArticles[i]}");
      }
      var allProducts = PluginContext.Operations.GetAllProducts();
      serviceProducts = allProducts.Where(product
                      => serviceChargeArticles.Any(serviceItem => serviceItem == product.Number.TrimStart('0')))
                      .ToList();
      foreach (var product in serviceProducts)
      {
        LogInfo($"Service charge product: Name={product.Name}, Code={product.Number}," +
                $"taxCategory={product.TaxCategory?.Name}");
      }
    }

    private IProduct FindServiceProduct(Guid productId)
    {
      // Returns the first service product whose tax category matches the sale product's, meaning
      // both null or the same Id, so the service-charge line carries a name and code with the same
      // taxation. Returns null for an unknown product or when nothing matches, and AddSaleItems
      // then uses the default name and the sale's code.
      var product = PluginContext.Operations.TryGetProductById(productId);
      if (product == null)
      {
        return null;
      }
      var result = serviceProducts.FirstOrDefault(serviceProduct =>
        (serviceProduct.TaxCategory == null && product.TaxCategory == null)
        || (serviceProduct.TaxCategory != null && product.TaxCategory != null && serviceProduct.TaxCategory.Id == product.TaxCategory.Id));
      LogInfo("FindServiceProduct serviceProduct=" + result?.Name);
      return result;
    }

    /// <summary>
    /// Returns false with an empty string on a device error or on a reply too short for the index.
    /// </summary>
    public bool TryGetFiscalDataAsString(FiscalInfoType infoType, int paramIndex, out string value)
    {
      if (fiscalUnit.GetFiscalInfo((int)infoType, out var data) == 0
          && data.Count > paramIndex)
      {
        return TryParseDataAsString(data, paramIndex, out value);
      }
      value = string.Empty;
      return false;
    }

    /// <summary>
    /// The ArgumentException catch also covers a null field and decoder fallback errors, since
    /// those exceptions derive from ArgumentException.
    /// </summary>
    public bool TryParseDataAsString(IList<byte[]> data, int paramIndex, out string value)
    {
      value = string.Empty;
      try
      {
        value = encoding.GetString(data[paramIndex]);
        return true;
      }
      catch (ArgumentException e)
      {
        LogWarn($"Error parsing string value: {e.Message}");
        return false;
      }
    }

    /// <summary>
    /// Returns false with null when the query fails or the reply is short; device error codes do
    /// not throw here.
    /// </summary>
    public bool TryGetFiscalDataExAsInt(FiscalInfoType infoType, int paramIndex, out int? value)
    {
      if (fiscalUnit.GetFiscalInfoEx((int)infoType, out var data) == 0
          && data.Count > paramIndex)
      {        
        return TryParseDataAsInt(data, paramIndex, out value);
      }
      value = null;
      return false;
    }

    /// <summary>
    /// The strict form: a failing code throws from Check without a reset, and a missing or
    /// unparsable field throws IncorrectResponseError.
    /// </summary>
    public int GetFiscalDataExAsInt(FiscalInfoType infoType, int paramIndex)
    {
      IList<byte[]> rawInfo;
      Check(fiscalUnit.GetFiscalInfoEx((int)infoType, out rawInfo), false);
      if (rawInfo.Count > paramIndex)
      {
        return ParseDataAsInt(rawInfo, paramIndex);
      }
      throw new DeviceException(IxrinixResources.IncorrectResponseError);
    }

    /// <summary>
    /// Decodes the field as text and parses it with integer style in the invariant culture, which
    /// allows surrounding spaces and a sign: " 42 " gives 42 and "-3" gives -3, while "4.2" raises
    /// FormatException and returns false.
    /// </summary>
    public bool TryParseDataAsInt(IList<byte[]> data, int paramIndex, out int? value)
    {
      value = null;

      if (data.Count <= paramIndex)
      {
        LogWarn($"Error parsing int value. Fields index {paramIndex} requested, but field count is {data.Count}");
        return false;
      }

      try
      {
        value = int.Parse(encoding.GetString(data[paramIndex]), NumberStyles.Integer, CultureInfo.InvariantCulture);
        return true;
      }
      catch (ArgumentException e)
      {
        LogWarn($"Error parsing int value: {e.Message}");
        return false;
      }
      catch (FormatException e)
      {
        LogWarn($"Error parsing int value: {e.Message}");
        return false;
      }
      catch (OverflowException e)
      {
        LogWarn($"Error parsing int value: {e.Message}");
        return false;
      }
    }

    /// <summary>
    /// Throws IncorrectResponseError when the field is missing or does not parse.
    /// </summary>
    public int ParseDataAsInt(IList<byte[]> data, int paramIndex)
    {
      int? value;
      if (TryParseDataAsInt(data, paramIndex, out value) && value != null)
      {
        return (int)value;
      }
      throw new DeviceException(IxrinixResources.IncorrectResponseError);
    }

    /// <summary>
    /// Reads the field as one raw byte, not as text: a field holding the byte 0x02 gives 2, while
    /// an empty or two-byte field returns false.
    /// </summary>
    public bool TryParseDataAsByte(IList<byte[]> data, int paramIndex, out byte? value)
    {
      value = null;

      if (data.Count <= paramIndex)
      {
        LogWarn(
          $"Error parsing byte value. Fields index {paramIndex} requested, but field count is {data.Count}");
        return false;
      }

      if (data[paramIndex].Length != 1)
      {
        LogWarn(
          $"Error parsing byte value. Expected length: 1, but actual length was: {data[paramIndex].Length}");
        return false;
      }

      value = data[paramIndex][0];
      return true;
    }

    /// <summary>
    /// Throws IncorrectResponseError when the field is missing or is not exactly one byte.
    /// </summary>
    public byte ParseDataAsByte(IList<byte[]> data, int paramIndex)
    {
      byte? value;
      if (TryParseDataAsByte(data, paramIndex, out value) && value != null)
      {
        return (byte)value;
      }
      throw new DeviceException(IxrinixResources.IncorrectResponseError);
    }

    /// <summary>
    /// Returns false with null when the query fails or the reply is short.
    /// </summary>
    public bool TryGetFiscalDataExAsDecimal(FiscalInfoType infoType, int paramIndex, out decimal? value)
    {
      if (fiscalUnit.GetFiscalInfoEx((int)infoType, out var data) == 0
          && data.Count > paramIndex)
      {
        return TryParseDataAsDecimal(data, paramIndex, out value);
      }
      value = null;
      return false;
    }

    /// <summary>
    /// Parses with AllowDecimalPoint only, so "12.50" gives 12.50, but a sign, spaces or group
    /// separators fail: "-1" and " 5" return false.
    /// </summary>
    public bool TryParseDataAsDecimal(IList<byte[]> data, int paramIndex, out decimal? value)
    {
      value = null;

      try
      {
        value = decimal.Parse(encoding.GetString(data[paramIndex]), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        return true;
      }
      catch (ArgumentException e)
      {
        LogWarn($"Error parsing decimal value: {e.Message}");
        return false;
      }
      catch (FormatException e)
      {
        LogWarn($"Error parsing decimal value: {e.Message}");
        return false;
      }
      catch (OverflowException e)
      {
        LogWarn($"Error parsing decimal value: {e.Message}");
        return false;
      }
    }

    /// <summary>
    /// Before an order is deleted, checks readiness with throwing on and waits until the order's
    /// stored events are sent. Device failures become an OperationCanceledException with
    /// OrderDeleteErrorFormat; other exceptions propagate unchanged.
    /// </summary>
    private void BeforeOrderDelete((IOrder order, IUser cashier, IViewManager viewManager) args)
    {
      PluginContext.Log.Info($"BeforeOrderDelete number={args.order.Number}");
      try
      {
        CheckDeviceReadyOrReset(true);
        Services.Instance.EventUploader.WaitUpload(
          () => OrderEventDtoSelectHandler(args.order.Id), 
          SendEventHandler, 
          RealtimeEventDtoCheckCancel
        );
      }
      catch (Exception ex)
      {
        var deviceException = ex.GetInnerDeviceException();
        if (deviceException == null)
        {
          throw;
        }
        PluginContext.Log.Error(deviceException.Message);
        throw new OperationCanceledException(
          string.Format(IxrinixResources.OrderDeleteErrorFormat, deviceException.Message));
      }
      PluginContext.Log.Info("BeforeOrderDelete.completed");
    }

    /// <summary>
    /// Follows BeforeOrderDelete, but also shows an error popup before the
    /// OperationCanceledException is thrown.
    /// </summary>
    private void BeforeServiceCheque((IOrder order, IReadOnlyCollection<IOrderCookingItem> cookingItems, IViewManager viewManager) args)
    {
      PluginContext.Log.Info($"BeforeServiceCheque number={args.order.Number}");
      try
      {
        CheckDeviceReadyOrReset(true);
        Services.Instance.EventUploader.WaitUpload(
          () => OrderEventDtoSelectHandler(args.order.Id), 
          SendEventHandler, 
          RealtimeEventDtoCheckCancel
        );
      }
      catch (Exception ex)
      {
        var deviceException = ex.GetInnerDeviceException();
        if (deviceException == null)
        {
          throw;
        }
        PluginContext.Log.Error(deviceException.Message);
        args.viewManager.ShowErrorPopup(string.Format(IxrinixResources.ServiceChequeErrorFormat, deviceException.Message));
        throw new OperationCanceledException(
          string.Format(IxrinixResources.ServiceChequeErrorFormat, deviceException.Message));
      }
      PluginContext.Log.Info("BeforeServiceCheque.completed");
    }

    /// <summary>
    /// Follows BeforeServiceCheque, with BillErrorFormat for both the popup and the exception.
    /// </summary>
    private void BeforeOrderBill((IOrder order, IUser cashier, IOperationService operationService, IViewManager viewManager) args)
    {
      PluginContext.Log.Info($"BeforeOrderBill number={args.order.Number}");
      try
      {
        CheckDeviceReadyOrReset(true);
        Services.Instance.EventUploader.WaitUpload(
          () => OrderEventDtoSelectHandler(args.order.Id), 
          SendEventHandler, 
          RealtimeEventDtoCheckCancel
        );
      }
      catch (Exception ex)
      {
        var deviceException = ex.GetInnerDeviceException();
        if (deviceException == null)
        {
          throw;
        }
        PluginContext.Log.Error(deviceException.Message);
        args.viewManager.ShowErrorPopup(string.Format(IxrinixResources.BillErrorFormat, deviceException.Message));
        throw new OperationCanceledException(
          string.Format(IxrinixResources.BillErrorFormat, deviceException.Message));
      }
      PluginContext.Log.Info("BeforeOrderBill.completed");
    }

    /// <summary>
    /// Keeps the unit's clerk in step with the host user. A named user is registered; a null or
    /// nameless user unregisters the cashier, which also makes RealtimeEventDtoCheckCancel report
    /// cancel.
    /// </summary>
    private void UserChanged(IUser user)
    {
      PluginContext.Log.Info("UserChanged name=" + user?.Name);

      lock (gate)
      {
        if (user != null && !string.IsNullOrEmpty(user.Name))
        {
          SetCashier(user.Name);
        }
        else
        {
          UnregisterCashier();
        }
      }

      PluginContext.Log.Info("UserChanged.completed");
    }

    private static IUser GetUser()
    {
      return PluginContext.Operations.GetCurrentUser();
    }

    /// <summary>
    /// Static, so it can be called without an instance; it falls back to the static DefaultCashier,
    /// which may be empty.
    /// </summary>
    internal static string GetCurrentOrDefaultUser()
    {
       var user = GetUser();
      if (user == null || string.IsNullOrEmpty(user.Name))
      {
        return DefaultCashier;
      }
      return user.Name;
    }

    private void OrderDeleted(IOrder order)
    {
      // Runs after deletion; PrintCancellationCheque throws on device errors, so a failure
      // propagates out of this handler.
      PluginContext.Log.Info($"OrderDeleted number={order.Number}");

      lock (gate)
      {
        PrintCancellationCheque(order);
      }

      PluginContext.Log.Info("OrderDeleted.completed");
    }

    #region event handlers

    private void PluginDisposing()
    {
      // Frees the unit without changing the state or the Start subscriptions.
      PluginContext.Log.Info("PluginDisposing");
      TryFreeLibrary();
      PluginContext.Log.Info("PluginDisposing.completed");
    }

    private void SessionEnding()
    {
      PluginContext.Log.Info("SessionEnding");
      TryFreeLibrary();
      PluginContext.Log.Info("SessionEnding.completed");
    }

    #endregion

    #region Печать чеков

    /// <summary>
    /// Печать предоплаты. Терминалом оплаты может быть только наличными.
    /// Поддерживается только полная предоплата и оплата при закрытии.
    /// </summary>
    private void PrintPrepaymentCheque(ChequeTask chequeTask)
    {
      // Any card payment, prepayment, credit or consideration amount above zero rejects the task
      // before the unit is touched.
      PluginContext.Log.Info("PrintPrepaymentCheque");

      if (chequeTask == null)
      {
        throw new ArgumentNullException(nameof(chequeTask));
      }

      // printing preliminary cheque with prepayment
      if (chequeTask.CardPayments.Any(payment => payment.Sum > decimal.Zero)
          || chequeTask.PrepaymentSum > decimal.Zero
          || chequeTask.CreditSum > decimal.Zero
          || chequeTask.ConsiderationSum > decimal.Zero)
      {
        throw new DeviceException(IxrinixResources.OnlyCashPaymentAllowedForPrepayment);
      }

      Check(fiscalUnit.ResetFiscal(), false);
      Check(fiscalUnit.BeginNonFiscalReceipt(), false);

      // Each sale is printed on the non-fiscal document as a deposit receive, or as a deposit
      // refund for refunds.
      foreach (var sale in chequeTask.Sales)
      {
        var amount = sale.Amount.GetValueOrDefault();
        var sum = sale.Sum.GetValueOrDefault();
        // The rounded unit price is kept only if it reproduces the sum; otherwise the line is
        // printed as one unit at the full sum. Sum 10 over amount 3 cannot be reproduced, so it
        // prints 1 × 10, while sum 9 over 3 prints 3 × 3.
        var price = MoneyUtils.MoneyRound(sum / amount);

        if (MoneyUtils.MoneyRound(price * amount) != sum)
        {
          amount = 1;
          price = sum;
        }

        Check(chequeTask.IsRefund
                ? fiscalUnit.PrintDepositRefund(sale.Name, amount, price)
                : fiscalUnit.PrintDepositReceive(sale.Name, amount, price)
        );
      }

      // An EndNonFiscalReceipt failure throws without a reset.
      Check(fiscalUnit.EndNonFiscalReceipt(), false);
      PluginContext.Log.Info("PrintPrepaymentCheque.completed");
    }

    /// <summary>
    /// Печатает предварительный чек
    /// </summary>
    private CashRegisterResult PrintBillCheque(BillTask billTask, IViewManager viewManager)
    {
      // Refunds and unknown orders print nothing and only return the counters. Otherwise taxes are
      // checked first; then a fiscal receipt is opened, filled with the header, guest-grouped
      // sales and voided deleted items, and closed with EndPreReceipt instead of a payment call.
      if(billTask == null)
      {
        throw new ArgumentNullException(nameof(billTask));
      }

      LogInfo("PrintBillCheque");
      if (billTask.IsRefund)
      {
        LogInfo("BillCheque for refund not required");
        return GetCashRegisterData();
      }
      var order = PluginContext.Operations.TryGetOrderById(billTask.OrderId);
      if (order == null)
      {
        LogInfo($"Order with Id={billTask.OrderId} not found");
        return GetCashRegisterData();
      }

      foreach (var sale in billTask.Sales)
      {
        GetTaxId(sale);
      }

      var deletedOrderStateItems = Services.Instance.Storage.GetDeletedOrderStateItems(order.Id).ToList();

      Check(fiscalUnit.ResetFiscal(), false);

      Check(fiscalUnit.BeginFiscalReceipt(), true);
      PrintOrderInfoHeader(order);
      
      int currentPosition = 1;
      currentPosition += AddSaleItems(billTask, currentPosition, true);
      AddDtoItems(deletedOrderStateItems, currentPosition, true);
      
      Check(fiscalUnit.EndPreReceipt(), true);

      LogInfo("PrintBillCheque.completed");
      return GetCashRegisterData();
    }

    /// <summary>
    /// fit names the shorter side: left "Hall" (4) with right "Table 12" (8) gives left, and equal
    /// lengths also give left.
    /// </summary>
    private static XElement CreatePair(string leftContent, string rightContent) => new XElement(
      "pair", new XAttribute("left", leftContent), new XAttribute("right", rightContent),
      new XAttribute("fit", leftContent.Length > rightContent.Length ? "right" : "left"));

    /// <summary>
    /// Печатает заголовок с информацией о заказе
    /// </summary>
    private void PrintOrderInfoHeader(IOrder order)
    {
      // Builds layout markup (a pair, left lines and a dash rule font0Width long), has the host
      // format it for this device, then prints the result as comment lines inside the open fiscal
      // receipt. Only the first table's section and number are shown; with no tables the formats
      // receive null.
      var printingDeviceInfo = PluginContext.Operations.GetPrintingDeviceInfoById(DeviceId);
      var document = new Document
      {
        Markup = new XElement("doc",
          CreatePair(string.Format(IxrinixResources.BillHeaderSectionPattern,
                              order.Tables.FirstOrDefault()?.RestaurantSection?.Name),
                string.Format(IxrinixResources.BillHeaderTablePattern, order.Tables.FirstOrDefault()?.Number)),
          new XElement("left",string.Format(IxrinixResources.BillHeaderOrderOpenPattern, order.OpenTime)),
          new XElement("left",string.Format(IxrinixResources.BillHeaderOrderNumberPattern, order.Number)),
          new XElement("left",string.Format(IxrinixResources.BillHeaderWaiterPattern, order.Waiter.Name)),
          new XElement("left",new string('-', font0Width))
        )
      };

      var formattedDocument = PluginContext.Operations.FormatDocumentOnPrintingDevice(printingDeviceInfo,
                                                                                             document);
      PrintTextLines(formattedDocument, true);
    }

    /// <summary>
    /// Печатает имя гостя разделитель
    /// </summary>
    private void PrintGuestName(string guestName)
    {
      // Formatted by the host like the order header and printed inside the open fiscal receipt.
      var printingDeviceInfo = PluginContext.Operations.GetPrintingDeviceInfoById(DeviceId);
      var document = new Document
      {
        Markup = new XElement("doc", new XElement("left", string.Format(IxrinixResources.GuestName, guestName)))
      };

      var formattedDocument = PluginContext.Operations.FormatDocumentOnPrintingDevice(printingDeviceInfo,
                                                                                             document);
      PrintTextLines(formattedDocument, true);
    }

    /// <summary>
    /// Печатает итог суммы с именем гостя и разделитель, имитируя группировку по гостям
    /// </summary>
    private void PrintGuestTotal(string guestName, decimal totalSum)
    {
      // The total is the guest's sum passed in by AddSaleItems, shown as a pair under the
      // delimiter line.
      var printingDeviceInfo = PluginContext.Operations.GetPrintingDeviceInfoById(DeviceId);
      var document = new Document
      {
        Markup = new XElement("doc",
          new XElement("right", IxrinixResources.GuestTotalDelimiter),
          CreatePair(string.Format(IxrinixResources.GuestTotalSumCaption, guestName),
                     string.Format(IxrinixResources.GuestTotalSumValue, totalSum)),
          new XElement("np")
        )
      };

      var formattedDocument = PluginContext.Operations.FormatDocumentOnPrintingDevice(printingDeviceInfo,
                                                                                             document);
      PrintTextLines(formattedDocument, true);
    }

    /// <summary>
    /// Печатает чек отмены (сторно) пречека или заказа
    /// </summary>
    /// <param name="order">Удаленный заказ.</param>
    private void PrintCancellationCheque(IOrder order)
    {
      // Prints the order's remaining items as plain lines and its deleted items each followed by a
      // void, inside a fiscal receipt that is never closed with an End call; the final ResetFiscal
      // is its last step.
      if (order == null)
      {
        throw new ArgumentNullException(nameof(order));
      }

      LogInfo("PrintCancellationCheque");

      // в случае удаления заказа остается оператор, который делал его удаление
      // перезаписываем зарегистрированного ранее на нового на случай отличий
      var currentUser = GetUser();
      if (currentUser != null)
        SetCashier(currentUser.Name);

      // получаем невоиденные элементы
      IList<OrderStateItemDto> nonDeletedOrderStateItemsDto = Services.Instance.Storage.GetNonDeletedOrderStateItems(order.Id);
      List<OrderStateItemDto> deletedOrderStateItemsDto = Services.Instance.Storage.GetDeletedOrderStateItems(order.Id).ToList();

      // Nothing is sent to the device when both lists are empty.
      if (!nonDeletedOrderStateItemsDto.Any() && !deletedOrderStateItemsDto.Any())
      {
        LogInfo("PrintOrderCancelReceipt - no items to void or all items moved to another order");
        return;
      }

      Check(fiscalUnit.ResetFiscal(), false);
      // открываем фискальный чек
      Check(fiscalUnit.BeginFiscalReceipt(), true);

      //Печатается в любом случае
      PrintOrderInfoHeader(order);

      int currentPosition = 1;
      // Positions continue across both lists: 2 remaining items take 1 and 2, then 1 deleted item
      // takes 3 and its void takes 4.
      currentPosition += AddDtoItems(nonDeletedOrderStateItemsDto, currentPosition, false);
      AddDtoItems(deletedOrderStateItemsDto, currentPosition, true);

      Check(fiscalUnit.ResetFiscal(), false); // отмена чека

      LogInfo("PrintCancellationCheque.completed");
    }
    /// <summary>
    /// Runs before the host prints a text document. For this register or any non-virtual register
    /// it returns null. For other printers it formats the document for that printer, sends its font
    /// lines to the unit as a non-fiscal document closed with EndNonFiscalDocNoPrint, and returns
    /// the stored header and the device footer as extra content, or null when the footer reply is
    /// empty.
    /// </summary>
    private TextDocumentExtensions TextDocumentPrinting((Guid printingDeviceInfoId, Document document) args)
    {
      lock (gate)
      {
        PluginContext.Log.Info("TextDocumentPrinting");

        var currentUser = GetUser();
        if (currentUser != null)
          SetCashier(currentUser.Name);

        // Cached on first sight. If the register lookup throws, the entry keeps isCashRegister
        // false and is cached anyway, so the lookup is not tried again.
        if (!cachedPrintingDevicesInfo.TryGetValue(args.printingDeviceInfoId, out var printingDeviceInfo))
        {
          if (args.printingDeviceInfoId == DeviceId)
          {
            printingDeviceInfo.isCashRegister = true;
          }
          else
          {
            try
            {
              var cashRegisterInfo = PluginContext.Operations.TryGetCashRegisterInfoById(args.printingDeviceInfoId);
              printingDeviceInfo.isCashRegister = cashRegisterInfo != null && cashRegisterInfo.IsVirtual == false;
            }
            catch (Exception ex)
            {
              PluginContext.Log.Warn("Can't execute TryGetCashRegisterInfoById: " + ex.Message);
            }
          }
          printingDeviceInfo.deviceInfo = PluginContext.Operations.TryGetPrintingDeviceInfoById(args.printingDeviceInfoId);
          cachedPrintingDevicesInfo.Add(args.printingDeviceInfoId, printingDeviceInfo);
        }

        if (printingDeviceInfo.isCashRegister)
        {
          LogInfo("Printing text document on Ixrinix cash register. No additional registration required");
          return null;
        }

        Document preprocessedDocument;
        try
        {
          preprocessedDocument = PluginContext.Operations.FormatDocumentOnPrintingDevice(printingDeviceInfo.deviceInfo, args.document);
        }
        catch (Exception e)
        {
          LogError($"Failed to format document: {e}");
          throw new DeviceException(e.Message);
        }

        Check(fiscalUnit.BeginNonFiscalReceiptIiko());
        foreach (var textElement in preprocessedDocument.Markup.Elements())
        {
          // Elements other than the three font tags are skipped.
          if (GetTextAttributeOrDefault(textElement, out int textAttribute))
          {
            Check(fiscalUnit.PrintNonFiscalLineIiko(textElement.Value, textAttribute));
          }
        }
        Check(fiscalUnit.EndNonFiscalDocNoPrint());

        var footerCenterElement = new XElement("center");
        var afterDocument = new XElement("doc", footerCenterElement);
        // Footer info 20 (with 2048 as the second argument) arrives as one text field. CRLF and
        // lone CR are turned into LF before splitting, and each line is trimmed into an f0 element
        // inside a single center element.
        Check(fiscalUnit.GetFiscalInfoEx(20, 2048, out var footerInfo));
        if (footerInfo.Count > 0)
        {

          var footerLines = encoding.GetString(footerInfo[0]).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
          PluginContext.Log.Info($"Footer lines ({footerLines.Length}):");
          foreach (var line in footerLines)
          {
            footerCenterElement.Add(new XElement(Constants.FontTags.F0, line.Trim()));
            PluginContext.Log.Info(line);
          }

          PluginContext.Log.Info("TextDocumentPrinting.comleted");
          return new TextDocumentExtensions { BeforeDocument = header, AfterDocument = afterDocument };
        }

        PluginContext.Log.Info("TextDocumentPrinting.completed with null");
        return null;
      }
    }

    /// <summary>
    /// Prints each sale as an item line at the next position, adds a separate service-charge line
    /// when the sale has an increase, and prints any comment. Returns the number of item lines so
    /// callers can continue numbering. Cheque-level discount and increase are spread over the sales
    /// by their sums and added to each sale's own amounts; with grouping, sales are sorted by guest
    /// and framed by guest-name and guest-total blocks.
    /// </summary>
    private int AddSaleItems(BillTask chequeTask, int startPosition, bool groupByGuestName)
    {
      var currentPosition = startPosition;
      int itemsPrinted = 0;
      var guestCount = chequeTask.Sales.Select(item => item.GuestName).Distinct().Count();
      // Grouping applies only with more than one distinct guest name, and null counts as a name.
      groupByGuestName &= guestCount > 1;

      // Sorting happens before the distribution below so that chequeDiscounts[i] and
      // chequeIncreases[i] line up with chequeSales[i].
      List<ChequeSale> chequeSales = groupByGuestName
                             ? chequeTask.Sales.OrderBy(item => item.GuestName).ToList()
                             : chequeTask.Sales.ToList();
      var chequeDiscountSum = chequeTask.DiscountSum.GetValueOrDefault();
      var chequeDiscounts = CurrencyHelper.CurrencySpecificFractionalDistributeUniformly(
        chequeDiscountSum,
        chequeSales.Select(sale => sale.Sum.GetValueOrDefault()).ToArray());

      var chequeIncreaseSum = chequeTask.IncreaseSum.GetValueOrDefault();
      var chequeIncreases = CurrencyHelper.CurrencySpecificFractionalDistributeUniformly(
        chequeIncreaseSum,
        chequeSales.Select(sale => sale.Sum.GetValueOrDefault()).ToArray());

      string lastGuestName = null;
      // Guest totals use each sale's Sum without the cheque-level shares. Guest A with sales 100
      // and 50 and then guest B with 70 print A's name, two lines, total 150, then B's name, one
      // line, total 70.
      decimal totalSum = 0.0M;
      for (var saleNumber = 0; saleNumber < chequeSales.Count; ++saleNumber)
      {
        var sale = chequeSales[saleNumber];
        if (groupByGuestName && sale.GuestName != lastGuestName)
        {
          if (lastGuestName != null)
          {
            PrintGuestTotal(lastGuestName, totalSum);
            totalSum = 0.0M;
          }
          // An empty guest name gets no name line, but still gets a total when the guest changes.
          if (!string.IsNullOrEmpty(sale.GuestName))
            PrintGuestName(sale.GuestName);
          lastGuestName = sale.GuestName;
        }

        var productName = sale.Name;
        var productPrice = sale.Price.GetValueOrDefault();
        var amount = sale.Amount.GetValueOrDefault();

        totalSum += sale.Sum.GetValueOrDefault();
        var currentDiscount = sale.DiscountSum.GetValueOrDefault() +
                              chequeDiscounts[saleNumber];
        var currentIncrease = sale.IncreaseSum.GetValueOrDefault() +
                              chequeIncreases[saleNumber];
 
        var currentDiscountType = currentDiscount == 0m
                                     ? DiscountType.DiscountTypeNo
                                     : DiscountType.SumDiscount;
        var itemPosition = currentPosition++;
        var vatId = GetTaxId(sale);

        // Sections are shifted down by one, so section 1 goes out as 0, and the discount is sent
        // negated.
        Check(fiscalUnit.PrintRecNewItem(itemPosition, productName, amount, productPrice,
          vatId,
          string.Empty, // Цена за единицу товара с учетом последующих скидок и наценок
          sale.Section - 1, // id отдела
          (int)currentDiscountType, // тип скидки на строку
          -currentDiscount, // размер скидки
          string.Empty,
          sale.Code //Код товара
        ));

        // Если есть начисление сервиса, печатаем его отдельной позицией
        if (currentIncrease != decimal.Zero)
        {
          // The service line takes the next position at quantity 1 and the increase amount, with
          // the sale's VAT id and section.
          itemPosition = currentPosition++;
          var serviceProduct = FindServiceProduct(sale.ProductId);

          Check(fiscalUnit.PrintRecNewItem(itemPosition,
            serviceProduct?.Name ?? IxrinixResources.DefaultServiceChargeName, // Наименование товара
            1, // кол-во товара
            currentIncrease, // цена за единицу товара
            vatId,
            string.Empty, // Цена за единицу товара с учетом последующих скидок и наценок
            sale.Section - 1, // id отдела
            (int)DiscountType.DiscountTypeNo, // тип скидки на строку
            decimal.Zero, // размер скидки
            string.Empty,
            serviceProduct?.Number ?? sale.Code //Код товара
          ));
          itemsPrinted++;
        }

        // The comment prints as text after the item lines and takes no position.
        if (!string.IsNullOrWhiteSpace(sale.Comment))
        {
          var element = new XElement("doc", new XElement(Constants.FontTags.F0, sale.Comment));
          PrintTextLines(element, true); //комментарий к позиции
        }
        itemsPrinted++;
      }
      if (groupByGuestName && lastGuestName != null)
      {
        PrintGuestTotal(lastGuestName, totalSum);
      }

      return itemsPrinted;
    }
    /// <summary>
    /// Prints stored order items and derives each discount as the rounded full price minus
    /// SumAfterDiscount: price 10 × 3 with 27 after discount gives 3, sent as -3. A negative
    /// discount throws. With voidItems each item is followed by a void that refers to its position,
    /// so a start of 5 gives items at 5 and 7 with voids at 6 and 8, and a return value of 4.
    /// </summary>
    private int AddDtoItems(IEnumerable<OrderStateItemDto> items, int startPosition, bool voidItems)
    {
      var currentPosition = startPosition;
      var itemsPrinted = 0;
      foreach (var item in items)
      {
        var discountSum = MoneyUtils.MoneyRound(item.Price * item.Amount) - item.SumAfterDiscount;
        if (discountSum < 0)
        {
          throw new InvalidOperationException($"Unexpected discountSum: {discountSum}");
        }

        var discountType = discountSum == decimal.Zero
                            ? DiscountType.DiscountTypeNo
                            : DiscountType.SumDiscount;

        var itemPosition = currentPosition++;
        // An unknown rate falls back to the non-taxable item instead of failing the receipt.
        var vatId = GetTaxIdOrDefault(item);

        Check(fiscalUnit.PrintRecNewItem(itemPosition, item.Name, item.Amount, item.Price,
          vatId,
          string.Empty, // Цена за единицу товара с учетом последующих скидок и наценок
          item.Section, // id отдела
          (int)discountType, // тип скидки на строку
          -discountSum, // размер скидки
          string.Empty,
          item.Code  //Код товара
        ));

        itemsPrinted++;

        //Сторнирование
        if (voidItems)
        {
          var currentPositionVoid = currentPosition++;
          Check(fiscalUnit.PrintItemNewVoid(currentPositionVoid, itemPosition), true);
          
          itemsPrinted++;
        }
      }
      return itemsPrinted;
    }

    /// <summary>
    /// Печатает не фискальный текст на чековой ленте кассового аппарата. Сам текст состоит из внутренних
    /// тегов.
    /// </summary>
    /// <param name="document">Документ, содержащий текст.</param>
    private void PrintNonfiscalReceipt(XElement document)
    {
      // The document is logged before the null and empty checks.
      LogInfo($"PrintNonfiscalReceipt():{Environment.NewLine}{document}");

      if (document == null || !document.Elements().Any())
      {
        return;
      }

      // A trailing pagecut is removed from the caller's own document, since PrintTextLines only
      // logs it; a document left empty prints nothing.
      if(document.Elements().Last().Name == "pagecut")
      {
        document.Elements().Last().Remove();
        if (!document.Elements().Any())
        {
          return;
        }
      }

      // The reset result is ignored; open and close failures throw without a reset.
      ResetPrinter();
      Check(fiscalUnit.BeginNonFiscalReceipt(), false);

      PrintTextLines(document, false);
      
      Check(fiscalUnit.EndNonFiscalReceipt(), false);

      LogInfo("PrintNonfiscalReceipt.completed");
    }

    private static int GetQrSize(string size)
    {
      // An unknown key, including the empty size used when the attribute is absent, gives
      // Constants.DefaultQrSize.
      return Constants.QrCodeSizes.TryGetValue(size, out var qrSize) ? qrSize : Constants.DefaultQrSize;
    }

    private (string fontTag, bool isCenterExpected) GetFontOrDefault(int deviceFontAttribute)
    {
      // Both sides are compared with bit 7 set, so centering does not affect the match. f2 is
      // tried before f1 and anything else is f0; with font1Attribute 0x01, a device attribute 0x81
      // gives (f1, centered).
      var fontTag = ((deviceFontAttribute | 0x80) == (font2Attribute | 0x80)) ? Constants.FontTags.F2
                        : ((deviceFontAttribute | 0x80) == (font1Attribute | 0x80)) ? Constants.FontTags.F1
                        : Constants.FontTags.F0;
      var centerExpected = (deviceFontAttribute & 0x80) != 0;
      return (fontTag, centerExpected);
    }

    /// <summary>
    /// Maps the three font tags to the configured attributes for PrintNonFiscalLineIiko; any other
    /// tag returns false with 0.
    /// </summary>
    private bool GetTextAttributeOrDefault(XElement element, out int attribute)
    {
      if (element.Name.LocalName.Equals(Constants.FontTags.F0))
      {
        attribute = font0Attribute;
        return true;
      }
      if (element.Name.LocalName.Equals(Constants.FontTags.F1))
      {
        attribute = font1Attribute;
        return true;
      }
      if (element.Name.LocalName.Equals(Constants.FontTags.F2))
      {
        attribute = font2Attribute;
        return true;
      }
      attribute = 0;
      return false;
    }

    /// <summary>
    /// The item name uses the taxable or the non-taxable format, filled with the id and the rate.
    /// </summary>
    private static FiscalRegisterTaxItem CreateFiscalRegisterTaxItem(string taxId, decimal taxRate, bool isTaxable)
    {
      string taxName = isTaxable
                       ? string.Format(IxrinixResources.TaxableTaxItemFormat, taxId, taxRate)
                       : string.Format(IxrinixResources.NoTaxableTaxItemFormat, taxId, taxRate);
      return new FiscalRegisterTaxItem(taxId, isTaxable, false, taxRate, taxName);
    }

    private int GetTaxId(ChequeSale sale)
    {
      return GetTaxId(sale.TaxId, sale.Vat, sale.IsTaxable);
    }

    /// <summary>
    /// A stored item counts as taxable when it has a TaxPercent. When no item matches, the id of
    /// the single non-taxable item is used, and Single throws if the list has none or several.
    /// </summary>
    private int GetTaxIdOrDefault(OrderStateItemDto saleItemDto)
    {
      try
      {
        return GetTaxId(String.Empty, saleItemDto.TaxPercent, saleItemDto.TaxPercent != null);
      }
      catch (DeviceException)
      {
        return int.Parse(Settings.FiscalRegisterTaxItems.Single(item=>!item.IsTaxable).TaxId, NumberStyles.Number, CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// With a taxId the item is matched by id alone; otherwise by taxability, not calculated, and
    /// equal rate, where a null rate counts as 0. No id, not taxable and no rate matches the
    /// non-taxable item 4 at 0 from ReadVatTable and returns 4. No match throws
    /// ErrorVatNotSupported for an id or ErrorVatRateNotSupported for a rate, and a non-numeric
    /// item id also throws.
    /// </summary>
    private int GetTaxId(String taxId, decimal? taxPercent, bool isTaxable)
    {
      FiscalRegisterTaxItem fiscalRegisterTaxItem = null;
      var foundTaxItem = false;
      foreach (var taxItem in Settings.FiscalRegisterTaxItems)
      {
        if (!string.IsNullOrEmpty(taxId))
        {
          foundTaxItem = taxItem.TaxId == taxId;
        }
        else
        {
          foundTaxItem = (taxItem.IsTaxable == isTaxable
                            && !taxItem.IsCalculated
                            && (taxItem.TaxPercent == taxPercent.GetValueOrDefault()));
        }
        if (foundTaxItem)
        {
          fiscalRegisterTaxItem = taxItem;
          break;
        }
      }
      if (!foundTaxItem)
      {
        if(!string.IsNullOrEmpty(taxId))
        {
          throw new DeviceException(IxrinixResources.ErrorVatNotSupported, taxId);
        }
        throw new DeviceException(IxrinixResources.ErrorVatRateNotSupported, taxPercent);
      }
      if (int.TryParse(fiscalRegisterTaxItem.TaxId, NumberStyles.Number, CultureInfo.InvariantCulture, out var taxItemTaxId))
      {
        return taxItemTaxId;
      }
      throw new DeviceException(IxrinixResources.ErrorVatNotSupported, taxId);
    }

    private bool FindFiscalRegisterTaxItem(bool isTaxable, decimal vatRate, List<FiscalRegisterTaxItem> taxItems)
    {
      // For a non-taxable request any non-taxable item counts; for a taxable request the rate must
      // match as well.
      foreach (FiscalRegisterTaxItem taxItem in taxItems)
      {
        if (!taxItem.IsTaxable && !isTaxable)
        {
          return true;
        }
        if (taxItem.IsTaxable && isTaxable && taxItem.TaxPercent == vatRate)
        {
          return true;
        }
      }
      return false;
    }

    #endregion

    #region Event uploader

    private SendEventDto BackgroundEventDtoSelectHandler()
    {
      // null asks storage for the first pending event of any order; the overload below restricts
      // it to one order.
      return Services.Instance.Storage.TryGetFirstSendEvent(null);
    }

    private SendEventDto OrderEventDtoSelectHandler(Guid orderId)
    {
      return Services.Instance.Storage.TryGetFirstSendEvent(orderId);
    }

    private bool BackgroundEventDtoCheckCancel()
    {
      return false;
    }

    /// <summary>
    /// Realtime waits are cancelled while no cashier is registered, for example after UserChanged
    /// with no user.
    /// </summary>
    private bool RealtimeEventDtoCheckCancel()
    {
      return string.IsNullOrEmpty(lastRegisteredUserOnIxrinix);
    }

    /// <summary>
    /// Serializes the event with its order items, registers the current or default user, and sends
    /// the event under gate. The event is deleted from storage only after the send succeeds; any
    /// failure raises its error count in storage and is rethrown so the uploader sees it. The
    /// storage calls run outside gate.
    /// </summary>
    private void SendEventHandler(SendEventDto dto)
    {
      var eventEntity = dto.ToEntity();
      var serializedEvent = DtoSerializer.SerializeEvent(eventEntity, dto.OrderItems.Select(item => item.ToEntity()).ToList());
      var operatorName = GetCurrentOrDefaultUser();
      if (operatorName == null)
      {
        throw new DeviceException(IxrinixResources.ErrorCashierNotRegistered);
      }
      PluginContext.Log.Info($"SendEvent - id={eventEntity.Order}, retryCount={eventEntity.UploadErrorCount}");
      try
      {
        lock (gate)
        {
          SetCashier(operatorName);
          Check(fiscalUnit.SendOrderEvent(serializedEvent));
        }
        Services.Instance.Storage.DeleteSendEvent(dto);
      }
      catch(Exception ex)
      {
        PluginContext.Log.Warn("SendEvent failed: " + ex.Message);
        Services.Instance.Storage.UpdateIncreaseErrorCount(dto);
        throw;
      }
      PluginContext.Log.Info("SendEvent.completed");
    }

    #endregion
  }
}
