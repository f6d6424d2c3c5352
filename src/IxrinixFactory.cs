/*
 * Supplies the host with cash registers of one kind. A fixed factory code and a localized
 * description identify them. A default settings template is built once in the constructor, and
 * Create turns a device id plus saved settings into an Ixrinix instance. The template's settings
 * list is gathered by reflection from the static defaults declared in IxrinixSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.GarmeZa.Resources;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.GarmeZa
{
    internal sealed class IxrinixFactory : ICashRegisterFactory
    {
        public string FactoryCode => "{21B6AB5B-7923-4F18-8D22-E3A5552D18F7}";

        public string Description => IxrinixResources.GarmeZaName;

        public DeviceSettings DefaultDeviceSettings { get; }

        public IxrinixFactory()
        {
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// Every private static field of IxrinixSettings is read and cast to DeviceSetting, so
        /// adding a field of another type there makes this cast throw. Font0Width is kept apart
        /// from that list and defaults to 42 within a range of 10 to 100.
        /// </summary>
        private DeviceSettings InitDefaultDeviceSettings()
        {
            const int defaultFont0Width = 42;
            const int maximumFont0Width = 100;
            const int minimumFont0Width = 10;

            return new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = new List<DeviceSetting>(
                    typeof(IxrinixSettings)
                        .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                        .Select(info => (DeviceSetting) info.GetValue(null))),
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = defaultFont0Width,
                    Label = IxrinixResources.Font0Width,
                    MaxValue = maximumFont0Width,
                    MinValue = minimumFont0Width,
                    SettingKind = DeviceNumberSettingKind.Integer
                }
            };
        }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            return new Ixrinix(deviceId, settings);
        }
    }
}
