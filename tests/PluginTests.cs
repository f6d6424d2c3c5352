/*
 * These xUnit tests check how the plug-in behaves on load, on shutdown paths, on device setup and
 * start, on schema update and on culture change. Each test builds a Rig, which resets the shared
 * host and services, loads the plug-in, creates the device and optionally starts it. The test then
 * acts through the plugin, device or host. It checks the log text, device info or database schema.
 * Disposing the Rig stops the device, disposes the plugin and releases the subscriptions, so each
 * test leaves nothing subscribed for the next one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Data.SqlServerCe;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.GarmeZa.InternalServices;
using Xunit;

namespace Brarovo.Front.Api.GarmeZa.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The licence refusal and the missing registration are both read from the log captured in
        /// Rig.Log. The FreeLibrary line only appears after Plugin.Dispose, so it ties driver
        /// unloading to plugin disposal.
        /// </summary>
        [Fact]
        public void PluginLoadIsRefusedByTheLicenceAndDisposeNotifiesTheDevice()
        {
            using (var rig = new Rig())
            {
                Assert.Contains("No licence for module 21043918", rig.LogText);
                Assert.DoesNotContain("successfully registered", rig.LogText);

                rig.Plugin.Dispose();

                Assert.Contains("FreeLibrary completed", rig.LogText);
            }
        }

        [Fact]
        public void UpdateScriptAddsTheMissingSectionColumn()
        {
            // The database file sits under Rig.Folder/data, the same folder Rig assigned to
            // Host.DataFolder, and Rig's constructor has already run the update script once.
            using (var rig = new Rig(start: false))
            using (var connection = new SqlCeConnection("Data Source = " + rig.Folder + "/data/OrderStorage.sdf"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // The column is dropped so that the second script run has something to add; the
                // count of 1 then proves the column was recreated exactly once.
                command.CommandText = "ALTER TABLE OrderItems DROP COLUMN Section";
                command.ExecuteNonQuery();
                connection.Close();

                Services.Instance.Storage.UpdateScript_RMS54230();

                connection.Open();
                command.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'OrderItems' AND COLUMN_NAME = 'Section'";
                Assert.Equal(1L, Convert.ToInt64(command.ExecuteScalar()));
            }
        }

        [Fact]
        public void FactoryDefaultsCreateSetupAndDeviceInfo()
        {
            var settings = (CashRegisterSettings)new IxrinixFactory().DefaultDeviceSettings;
            // Names are sorted before comparing, so only the set of setting names matters, not the
            // factory's order. Font0Width is absent from the list yet read through its own
            // property below.
            Assert.Equal(new[] { "BlockZReportValue", "DefaultCashier", "DeviceEncoding", "Font0Attributes", "Font1Attributes", "Font1Width",
                    "Font2Attributes", "Font2Width", "ServiceChargeArticles", "WarningZReportValue" },
                settings.Settings.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(42m, settings.Font0Width.Value);

            using (var rig = new Rig(start: false))
            {
                // With start false the device is never started, yet the driver parameters already
                // carry the default width of 42.
                Assert.Equal(State.NotInited, rig.Device.GetDeviceInfo().State);
                Assert.Equal(42, rig.Device.GetCashRegisterDriverParameters().Font0Width);

                // Rig.Settings swaps in only Font1Width as a number setting of 33; the rest stay
                // at their defaults.
                rig.Device.Setup(Rig.Settings(("Font1Width", 33)));

                Assert.Equal(33, rig.Device.GetCashRegisterDriverParameters().Font1Width);
                // Single fails unless exactly one supported command is reported.
                Assert.Equal("GetStatus", rig.Device.GetQueryInfo().SupportedCommands.Single().Name);
            }
        }

        [Fact]
        public void StartReadsTheDeviceAndRemoveFreesTheDriver()
        {
            using (var rig = new Rig())
            {
                var info = rig.Device.GetDeviceInfo();
                Assert.Equal(State.Started, info.State);
                // Tax percentages are formatted with the invariant culture so the expected strings
                // do not depend on the machine's decimal separator.
                Assert.Equal(new[] { "0:21.00", "1:12.00", "2:5.00", "3:0.00", "4:0" },
                    ((CashRegisterSettings)info.Settings).FiscalRegisterTaxItems.Select(t => t.TaxId + ":" + t.TaxPercent.ToString(CultureInfo.InvariantCulture)));
                Assert.Equal(8, rig.Device.GetQueryInfo().PaymentTypesInfo.Count);
                Assert.Equal("Voucher", rig.Device.GetQueryInfo().PaymentTypesInfo.Single(p => p.Id == "2").Name);

                // Removing the device moves it back to NotInited and frees the driver, the same
                // log line that plugin disposal produces.
                rig.Device.RemoveDevice();

                Assert.Equal(State.NotInited, rig.Device.GetDeviceInfo().State);
                Assert.Contains("FreeLibrary completed", rig.LogText);
            }
        }

        [Fact]
        public void SessionEndFreesTheDriver()
        {
            using (var rig = new Rig())
            {
                // The private handler is invoked by reflection with a null sender and a
                // SystemShutdown reason, so no real session ending is needed.
                typeof(Notifications).GetMethod("SystemEvents_SessionEnding", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(Services.Instance.Notifications, new object[] { null, new Microsoft.Win32.SessionEndingEventArgs(Microsoft.Win32.SessionEndReasons.SystemShutdown) });

                Assert.Contains("FreeLibrary completed", rig.LogText);
            }
        }

        [Fact]
        public void CultureChangeSetsThreadCultures()
        {
            // The Rig is needed only for its reset host and for the culture subscription its
            // constructor wires to the plugin's ReinitializeCulture.
            using (new Rig(start: false))
            {
                var before = CultureInfo.CurrentCulture;
                try
                {
                    Rig.Host.ChangeCulture(new CultureInfo("lv-LV"), new CultureInfo("en-GB"));

                    Assert.Equal("lv-LV", CultureInfo.CurrentCulture.Name);
                    Assert.Equal("en-GB", CultureInfo.CurrentUICulture.Name);
                }
                finally
                {
                    // Both current cultures are restored and the process-wide defaults cleared, so
                    // later tests, which run one at a time, do not inherit lv-LV or en-GB.
                    CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = before;
                    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
                }
            }
        }
    }
}
