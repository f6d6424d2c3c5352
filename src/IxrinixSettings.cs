/*
 * Gives typed access to a device's saved CashRegisterSettings. Payment types, tax items and
 * Font0Width are read straight from it, while the other settings are looked up by name in its
 * Settings list. The private static Default fields are not read here; they are templates that the
 * factory collects by reflection to build the default settings list. Each template's Name must
 * therefore match the name its property looks up, or that property returns null.
 */
using Brarovo.Front.Api.GarmeZa.Protocol;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.GarmeZa
{
    public sealed class IxrinixSettings
    {
        /// <summary>
        /// The accessors do not check this for null, so a null value makes every property except
        /// CashRegisterSettings throw NullReferenceException.
        /// </summary>
        internal readonly CashRegisterSettings cashRegisterSettings;

        public IxrinixSettings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        public CashRegisterSettings CashRegisterSettings
        {
            get { return cashRegisterSettings; }
        }

        /// <summary>
        /// Returns the first setting with exactly this name, or null if there is none; if that
        /// setting is of a type other than T, the cast throws InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T) cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentItems
        {
            get { return cashRegisterSettings.FiscalRegisterPaymentTypes; }
        }

        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems
        {
            get { return cashRegisterSettings.FiscalRegisterTaxItems; }
        }

        private static readonly DeviceStringSetting DefaultDeviceEncoding = new DeviceStringSetting
        {
            Name = "DeviceEncoding",
            Label = IxrinixResources.DeviceEncodingLabel,
            Value = Constants.DefaultEncodingName
        };

        /// <summary>
        /// Reads the saved encoding by name rather than the static default, and returns null if the
        /// saved list has no DeviceEncoding entry.
        /// </summary>
        public DeviceStringSetting DeviceEncoding
        {
            get { return GetSetting<DeviceStringSetting>("DeviceEncoding"); }
        }

        /// <summary>
        /// Font0Width has no template here; its default comes from the factory, and it is read from
        /// CashRegisterSettings.Font0Width instead of the Settings list.
        /// </summary>
        public DeviceNumberSetting Font0Width
        {
            get { return cashRegisterSettings.Font0Width; }
        }

        /// <summary>
        /// The font attribute and width templates share the integer range 1 to 999 and differ only
        /// in name, label and default constant.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultFont0Attributes = new DeviceNumberSetting
        {
            Name = "Font0Attributes",
            Value = Constants.DefaultFont0Attribute,
            Label = IxrinixResources.Font0AttributesLabel,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting Font0Attributes
        {
            get { return GetSetting<DeviceNumberSetting>("Font0Attributes"); }
        }

        private static readonly DeviceNumberSetting DefaultFont1Width = new DeviceNumberSetting
        {
            Name = "Font1Width",
            Value = Constants.DefaultFont1Width,
            Label = IxrinixResources.Font1WidthLabel,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting Font1Width
        {
            get { return GetSetting<DeviceNumberSetting>("Font1Width"); }
        }

        private static readonly DeviceNumberSetting DefaultFont1Attributes = new DeviceNumberSetting
        {
            Name = "Font1Attributes",
            Value = Constants.DefaultFont1Attribute,
            Label = IxrinixResources.Font1AttributesLabel,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting Font1Attributes
        {
            get { return GetSetting<DeviceNumberSetting>("Font1Attributes"); }
        }

        private static readonly DeviceNumberSetting DefaultFont2Width = new DeviceNumberSetting
        {
            Name = "Font2Width",
            Value = Constants.DefaultFont2Width,
            Label = IxrinixResources.Font2WidthLabel,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting Font2Width
        {
            get { return GetSetting<DeviceNumberSetting>("Font2Width"); }
        }

        private static readonly DeviceNumberSetting DefaultFont2Attributes = new DeviceNumberSetting
        {
            Name = "Font2Attributes",
            Value = Constants.DefaultFont2Attribute,
            Label = IxrinixResources.Font2AttributesLabel,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting Font2Attributes
        {
            get { return GetSetting<DeviceNumberSetting>("Font2Attributes"); }
        }

        private static readonly DeviceStringSetting DefaultServiceChargeArticles = new DeviceStringSetting
        {
            Name = "ServiceChargeArticles",
            Label = IxrinixResources.ServiceChargeArticles,
            Value = string.Empty
        };

        public DeviceStringSetting ServiceChargeArticles
        {
            get { return GetSetting<DeviceStringSetting>("ServiceChargeArticles"); }
        }

        /// <summary>
        /// Until the user changes it, the default cashier name is the fixed text Self-service
        /// cashier.
        /// </summary>
        private static readonly DeviceStringSetting DefaultDefaultCashier = new DeviceStringSetting
        {
            Name = "DefaultCashier",
            Label = IxrinixResources.DefaultCashierLabel,
            Value = "Self-service cashier"
        };

        public DeviceStringSetting DefaultCashier
        {
            get { return GetSetting<DeviceStringSetting>("DefaultCashier"); }
        }

        /// <summary>
        /// Unlike the font templates, the Z report thresholds set no range and no number kind,
        /// leaving those at the DeviceNumberSetting defaults.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultWarningZReportValue = new DeviceNumberSetting
        {
            Name = "WarningZReportValue",
            Label = IxrinixResources.WarningZReportValue,
            Value = Constants.WarningZReportNumber
        };
        public DeviceNumberSetting WarningZReportValue
        {
            get { return GetSetting<DeviceNumberSetting>("WarningZReportValue"); }
        }

        private static readonly DeviceNumberSetting DefaultBlockZReportValue = new DeviceNumberSetting
        {
            Name = "BlockZReportValue",
            Label = IxrinixResources.BlockZReportValue,
            Value = Constants.BlockZReportNumber
        };

        /// <summary>
        /// Like WarningZReportValue, this returns null when the saved list lacks an entry with this
        /// name.
        /// </summary>
        public DeviceNumberSetting BlockZReportValue
        {
            get { return GetSetting<DeviceNumberSetting>("BlockZReportValue"); }
        }
    }
}
