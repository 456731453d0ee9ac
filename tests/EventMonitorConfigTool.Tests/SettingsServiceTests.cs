/*
 * Checks that SettingsService writes its four configuration files in a form the service side reads
 * back with XmlSerializer, and that a second SettingsService on the same folder loads them again.
 * A SettingsService takes a data folder and a local settings path, and Load must run before its
 * properties are read. Each Save method raises ConfigFileUpdated, and the Has flags show which
 * files exist. A second test covers the fallback to default files when none exist, and local
 * settings stored at their own path. The last test checks that the settings view model shows a
 * stored address.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.ViewModels;
using VxEvents;
using Xunit;

namespace EventMonitorConfigTool.Tests
{
    public class SettingsServiceTests
    {
        /// <summary>
        /// Loads a file the way VxEventServerManager does.
        /// </summary>
        private static T LoadAsService<T>(string folder, string fileName)
        {
            // The using block closes the stream even when Deserialize throws, so later tests can
            // still open or delete the file.
            using (var reader = File.OpenRead(Path.Combine(folder, fileName)))
            {
                // Malformed XML makes XmlSerializer throw InvalidOperationException, and a root
                // that is not T fails the cast; either way the test fails instead of passing
                // silently.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Builds one value of every kind, saves each file, then reads it twice: once as the
        /// service's own types and once through a fresh SettingsService.
        /// </summary>
        [Fact]
        public async Task SavedFilesAreWhatTheServiceLoadsAndWhatTheToolLoadsBack()
        {
            // An empty folder, so Load finds no files and every Has flag starts false.
            var folder = TestSupport.NewFolder();
            var service = new SettingsService(folder, Path.Combine(folder, "LocalSettings.xml"));
            // Load runs before the handler is attached, so only the four saves below add entries
            // to filesAtUpdate.
            service.Load();
            // how many files the service has when each update is raised: the saved one counts already
            var filesAtUpdate = new List<int>();
            // Counts the true flags; after SaveSettings only HasVxEventMonitorServiceSettings is
            // true, giving 1.
            service.ConfigFileUpdated += (sender, args) => filesAtUpdate.Add(new[] { service.HasVxEventMonitorServiceSettings, service.HasAlarmConfiguration, service.HasCustomSituations, service.HasSubscriptions }.Count(has => has));

            // DebugLevel Debug is expected to come out as 1 in the service file.
            service.EventMonitorSettings = new ServiceSettingsModel { VxCoreAddress = "127.0.0.1", VxCorePort = 443, VxUsername = "admin", VxPassword = "secret", DebugLevel = LogLevels.Debug };
            // NumberInputs is a string here, as in the saved XML.
            var device = new AlarmDeviceModel { DeviceType = "maxibus", DeviceName = "Front Door", DeviceIp = "127.0.0.2", NumberInputs = "1", Enabled = true };
            // The first AlarmModel is built with true and is expected to land in the device's
            // OnlineOfflineAlarm, not in its alarms list.
            device.Alarms.Add(new AlarmModel(true) { Name = "Front Door Online/Offline Status" });
            var alarm = new AlarmModel(false) { Name = "Alarm 1", Number = 1 };
            // The situation type matches the custom situation and the subscription below, so all
            // four files refer to the same type.
            alarm.OnSituation.Type = "external/ems/front_door_alarm_1_on";
            alarm.OnSituation.Commands.Add(new CommandModel { Name = CommandNames.SaveMonitorState, Monitor = 1 });
            device.Alarms.Add(alarm);
            service.AlarmConfig.AlarmDevices.Add(device);
            service.AlarmConfig.HaloListenIp = "127.0.0.1";
            service.CustomSituationList.Add(new CustomSituationModel("Front Door Alarm 1 On", "external/ems/front_door_alarm_1_on"));
            service.SubscriptionList.Add(new SituationModel(1) { Type = "external/ems/front_door_alarm_1_on" });

            // Only SaveSettings returns a result that is checked; the other three saves are only
            // awaited.
            Assert.True(await service.SaveSettings());
            await service.SaveAlarmConfiguration();
            await service.SaveCustomSituations();
            await service.SaveSubscriptions();
            // Exactly one entry per save, rising by one each time, shows that each save sets its
            // Has flag before it raises the event.
            Assert.Equal(new[] { 1, 2, 3, 4 }, filesAtUpdate);

            var settings = LoadAsService<VxEventMonitorServiceSettings>(folder, "VxEventMonitorServiceSettings.xml");
            // The password must be recovered through GetPassword, not read from a field.
            Assert.Equal("secret", settings.GetPassword());
            Assert.Equal(1, settings.DebugLevel);
            var alarmDevice = LoadAsService<AlarmConfiguration>(folder, "AlarmConfiguration.xml").alarmDevices[0];
            Assert.Equal("Front Door Online/Offline Status", alarmDevice.OnlineOfflineAlarm.Name);
            // Assert.Single proves the online/offline alarm was kept out of alarms, leaving only
            // Alarm 1 with its one command.
            Assert.Equal("SaveMonitorState", Assert.Single(alarmDevice.alarms).Situations[0].commands[0].Name);
            Assert.Equal("Front Door Alarm 1 On", LoadAsService<CustomSituations>(folder, "CustomSituations.xml").customSituations[0].Name);
            Assert.Equal("external/ems/front_door_alarm_1_on", LoadAsService<Subscriptions>(folder, "Subscriptions.xml").subscriptions[0].Type);

            // A new instance shares no memory with the first, so everything it shows must come
            // from the files.
            var reloaded = new SettingsService(folder, Path.Combine(folder, "LocalSettings.xml"));
            reloaded.Load();
            Assert.True(reloaded.HasVxEventMonitorServiceSettings && reloaded.HasAlarmConfiguration && reloaded.HasCustomSituations && reloaded.HasSubscriptions);
            Assert.Equal("admin", reloaded.EventMonitorSettings.VxUsername);
            // Two alarms: the online/offline alarm and Alarm 1 are merged back into one Alarms
            // list.
            Assert.Equal(2, reloaded.AlarmConfig.AlarmDevices[0].Alarms.Count);
            Assert.Single(reloaded.CustomSituationList);
            Assert.Single(reloaded.SubscriptionList);
        }

        /// <summary>
        /// Only the two default files are copied, so custom situations and subscriptions have
        /// neither a file nor a default.
        /// </summary>
        [Fact]
        public async Task MissingFilesLoadTheDefaultsAndLocalSettingsHaveTheirOwnFile()
        {
            var folder = TestSupport.NewFolder();
            foreach (var name in new[] { "defaultVxEventMonitorServiceSettings.xml", "defaultAlarmConfiguration.xml" })
                File.Copy(Path.Combine(TestSupport.RepoRoot, "VxEventServer", name), Path.Combine(folder, name));
            // The local folder does not exist yet, so the reload below only sees "doors" if saving
            // creates it.
            var localFile = Path.Combine(folder, "local", "LocalSettings.xml");
            var service = new SettingsService(folder, localFile);
            service.Load();

            // Values loaded from defaults do not count as having a file; all four flags stay
            // false.
            Assert.False(service.HasVxEventMonitorServiceSettings || service.HasAlarmConfiguration || service.HasCustomSituations || service.HasSubscriptions);
            Assert.Equal("admin", service.EventMonitorSettings.VxUsername);
            // Both values come from the copied default files, since no real settings file exists.
            Assert.Equal("5555", service.AlarmConfig.HaloListenPort);

            service.LocalSettings.DefaultSituationPrefix = "doors";
            await service.SaveLocalSettings();
            // A second instance on the same paths proves the prefix was written to the local file.
            var reloaded = new SettingsService(folder, localFile);
            reloaded.Load();
            Assert.Equal("doors", reloaded.LocalSettings.DefaultSituationPrefix);
        }

        [Fact]
        public void SettingsScreenShowsAStoredAddressWithoutAUserName()
        {
            // The settings are replaced before the view model is built, so it must read them when
            // it is constructed.
            var settings = TestSupport.UseServices();
            settings.EventMonitorSettings = new ServiceSettingsModel { VxCoreAddress = "127.0.0.1", VxCorePort = 443 };
            // No user name is set, and the address must still be shown.
            Assert.Equal("127.0.0.1", new ServiceSettingsViewModel().VxCoreAddress);
        }
    }
}
