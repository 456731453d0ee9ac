/*
 * These round-trip tests build the VxEvents file types, convert them into the tool's models and
 * back, and check that the fields survive. The file types are an alarm device, a situation, a
 * custom situation and the service settings. The alarm device test also goes through
 * AlarmDeviceModel's copy constructor and Update, and through
 * AlarmConfigModel.GetVxAlarmConfiguration. The NewAlarm helper gives every alarm an on situation
 * (AlarmState 1) and an off situation (AlarmState 0).
 */
using System.Linq;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Utils;
using VxEvents;
using Xunit;

namespace EventMonitorConfigTool.Tests
{
    public class ModelConversionTests
    {
        /// <summary>
        /// For example, NewAlarm("input1", 1) gives "external/ems/input1_on" with AlarmState 1 and
        /// "external/ems/input1_off" with AlarmState 0.
        /// </summary>
        private static Alarm NewAlarm(string name, int number) => new Alarm
        {
            Name = name,
            Number = number,
            Situations = new[]
            {
                new vxSituation { Type = "external/ems/" + name + "_on", AlarmState = 1 },
                new vxSituation { Type = "external/ems/" + name + "_off", AlarmState = 0 }
            }
        };

        [Fact]
        public void AlarmDeviceKeepsItsOnlineOfflineAlarmApartAndItsModbusNumbers()
        {
            var device = new AlarmDevice
            {
                DeviceType = "adam-6060", DeviceName = "Dock", DeviceIP = "127.0.0.3", Enabled = true,
                NumberInputs = "2", StartInputs = "0x10", StartOutputs = "0x20", StartHolding = "5", UnitId = "3",
                alarms = new[] { NewAlarm("input1", 1), NewAlarm("input2", 2) },
                OnlineOfflineAlarm = NewAlarm("status", 0)
            };

            var model = new AlarmDeviceModel(device);
            Assert.Equal(3, model.Alarms.Count);
            Assert.True(model.Alarms.Single(alarm => alarm.IsOfflineAlarm).Name == "status");

            // This edits a copy and applies it to the original with Update. Afterwards the name
            // has changed, while the alarms, addresses, unit id and Enabled flag come back as they
            // were.
            var edit = new AlarmDeviceModel(model) { DeviceName = "Loading Dock" };
            model.Update(edit);
            // The single device is wrapped in an AlarmConfigModel by a collection initializer,
            // which is the path that writes alarm devices back to file form.
            var back = new AlarmConfigModel { AlarmDevices = { model } }.GetVxAlarmConfiguration().alarmDevices.Single();

            Assert.Equal("Loading Dock", back.DeviceName);
            Assert.Equal(new[] { "input1", "input2" }, back.alarms.Select(alarm => alarm.Name));
            Assert.Equal("status", back.OnlineOfflineAlarm.Name);
            // The status alarm's off situation is found by AlarmState 0, which shows that the
            // situations' states survive the round trip.
            Assert.Equal("external/ems/status_off", back.OnlineOfflineAlarm.Situations.Single(sit => sit.AlarmState == 0).Type);
            Assert.Equal(new[] { "0x10", "0x20", "5", "3" }, new[] { back.StartInputs, back.StartOutputs, back.StartHolding, back.UnitId });
            Assert.True(back.Enabled);
        }

        [Fact]
        public void ServiceSettingsStoreTheCredentialsAsBase64()
        {
            // Worked example: the password "secret" is written to the file as its Base64 form,
            // "c2VjcmV0".
            var file = new ServiceSettingsModel { VxUsername = "admin", VxPassword = "secret", DebugLevel = LogLevels.Verbose }.GetVxEventMonitorServiceSettings();

            Assert.Equal("c2VjcmV0", file.VxPassword);
            // The log level is stored in the file as a number: LogLevels.Verbose becomes 2.
            Assert.Equal(2, file.DebugLevel);
            // Reading the file back decodes the password to "secret". The username is only checked
            // after the round trip.
            var model = new ServiceSettingsModel(file);
            Assert.Equal("admin", model.VxUsername);
            Assert.Equal("secret", model.VxPassword);
        }

        [Fact]
        public void SituationKeepsItsCommandsPropertiesAndTimeFilter()
        {
            // The time filter holds times as "HH:mm" text and its days as one comma-separated
            // string, and both are expected back unchanged.
            var file = new vxSituation
            {
                Type = "external/ems/door_open",
                AlarmState = 1,
                AckState = "AckNeeded",
                ValidTimeFilter = new ValidTimeFilter { StartTime = "08:00", EndTime = "17:30", DaysOfWeek = "Monday, Friday" },
                properties = new[] { new SituationProperty { Key = "zone", Value = "lobby" } },
                commands = new[] { new Command { Name = "DisplayCamera", Monitor = "1", Cell = "2", Camera = "3", PreviousSeconds = "0" } }
            };

            var back = new SituationModel(file).GetVxSituation();

            Assert.Equal("AckNeeded", back.AckState);
            Assert.Equal("lobby", back.properties.Single().Value);
            // The display command's name, monitor, cell and camera are checked in order.
            // PreviousSeconds is not checked.
            Assert.Equal(new[] { "DisplayCamera", "1", "2", "3" }, new[] { back.commands[0].Name, back.commands[0].Monitor, back.commands[0].Cell, back.commands[0].Camera });
            Assert.Equal("Monday, Friday", back.ValidTimeFilter.DaysOfWeek);
            Assert.Equal("17:30", back.ValidTimeFilter.EndTime);
        }

        [Fact]
        public void CustomSituationKeepsItsNotificationSettings()
        {
            var file = new CustomSituation { SituationType = "external/ems/door_open", Name = "Door Open", Severity = 3, Notify = true, AckNeeded = true, DisplayBanner = true, AutoAcknowledge = 300, SnoozeIntervals = "60,300" };

            var model = new CustomSituationModel(file);
            var back = model.GetVxCustomSituation();

            // A custom situation with Notify, AckNeeded and DisplayBanner all true reads into the
            // model as IsBannerAckSelected. Converting back keeps the severity, the 300 seconds of
            // auto-acknowledge and the snooze list "60,300".
            Assert.True(model.IsBannerAckSelected);
            Assert.Equal(new[] { "external/ems/door_open", "Door Open", "60,300" }, new[] { back.SituationType, back.Name, back.SnoozeIntervals });
            Assert.Equal(3, back.Severity);
            Assert.Equal(300, back.AutoAcknowledge);
        }
    }
}
