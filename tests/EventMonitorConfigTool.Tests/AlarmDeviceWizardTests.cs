/*
 * These tests drive the add/edit alarm device wizard's view model through its commands, in the
 * order the window would. Each test sets fields, steps pages with NextCommand and saves with a
 * TestWindow that records whether it closed and with what DialogResult. Both tests start with
 * TestSupport.UseServices. The second test uses the settings that call returns to put an existing
 * device in the configuration before building the wizard. A failed check shows up as error text on
 * the view model and a window left open.
 */
using System.Linq;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.ViewModels;
using Xunit;

namespace EventMonitorConfigTool.Tests
{
    public class AlarmDeviceWizardTests
    {
        [Fact]
        public void SaveBuildsTheAlarmsAndTheirCustomSituations()
        {
            TestSupport.UseServices();
            var wizard = new AddOrEditAlarmDeviceWindowViewModel();
            // Names without spaces: Constants.ValidNamePattern allows none.
            wizard.DeviceName = "FrontDoor";
            wizard.DeviceIp = "127.0.0.2";
            wizard.AlarmDevice.NumberInputs = "2";
            wizard.IsAddDeviceOfflineAlarmEnabled = true;
            wizard.AlarmName = "Input{num}";
            wizard.SituationNameOn = "{device}-{alarm}-On";
            wizard.SituationNameOff = "{device}-{alarm}-Off";
            // Three Next steps would take DialogIndex from 0 to 3. The assert after the loop
            // confirms that no page refused the name, IP, input count or naming fields set above.
            for (var page = 0; page < 3; page++)
                wizard.NextCommand.Execute(null);
            Assert.Equal(3, wizard.DialogIndex);

            var window = new TestWindow();
            wizard.SaveCommand.Execute(window);

            Assert.True(window.IsClosed);
            Assert.True(window.DialogResult);
            var alarms = wizard.AlarmDevice.Alarms;
            // Three alarms: the device-offline alarm turned on by IsAddDeviceOfflineAlarmEnabled
            // comes first. Then there is one alarm per input for NumberInputs "2", numbered 1 and
            // 2.
            Assert.Equal(3, alarms.Count);
            Assert.True(alarms[0].IsOfflineAlarm);
            Assert.Equal(new[] { 1, 2 }, alarms.Skip(1).Select(alarm => alarm.Number));
            // The "{num}" in the pattern "Input{num}" becomes the input number, so input 2 is
            // named "Input2".
            Assert.Equal("Input2", alarms[2].Name);
            // Worked type: device "FrontDoor" and alarm "Input2" are lowercased and joined by "_"
            // under "external/ems/", then "_on" or "_off" is added. This gives
            // "external/ems/frontdoor_input2_on".
            Assert.Equal("external/ems/frontdoor_input2_on", alarms[2].OnSituation.Type);
            Assert.Equal("external/ems/frontdoor_input2_off", alarms[2].OffSituation.Type);
            // Six custom situations: one on and one off situation for each of the three alarms,
            // the offline alarm included (3 × 2 = 6).
            Assert.Equal(6, wizard.CustomSituationList.Count);
            var situation = wizard.CustomSituationList.Single(sit => sit.SituationType == "external/ems/frontdoor_input2_on");
            // The name pattern "{device}-{alarm}-On" keeps the original case
            // ("FrontDoor-Input2-On"), while the situation type above is lowercased.
            Assert.Equal("FrontDoor-Input2-On", situation.Name);
        }

        [Fact]
        public void DevicePageRejectsATrailingSeparatorAndAnEditedDeviceWithoutAName()
        {
            var settings = TestSupport.UseServices();
            settings.AlarmConfig.AlarmDevices.Add(new AlarmDeviceModel { DeviceName = "BackDoor", DeviceIp = "127.0.0.3" });
            var wizard = new AddOrEditAlarmDeviceWindowViewModel();
            // A name ending in "." fails the device page's check. NextCommand then leaves
            // DialogIndex at 0 and sets NameErrorText.
            wizard.DeviceName = "FrontDoor.";
            wizard.DeviceIp = "127.0.0.2";
            wizard.NextCommand.Execute(null);
            Assert.Equal("Disallowed characters included.", wizard.NameErrorText);
            Assert.Equal(0, wizard.DialogIndex);

            // The edit constructor takes a device with only an IP. Saving it still checks the
            // name: the empty-name error is set and the window stays open.
            var edit = new AddOrEditAlarmDeviceWindowViewModel(new AlarmDeviceModel { DeviceIp = "127.0.0.4" });
            var window = new TestWindow();
            edit.SaveCommand.Execute(window);
            Assert.Equal("The device name can not be empty.", edit.NameErrorText);
            Assert.False(window.IsClosed);
        }
    }
}
