using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommonServiceLocator;
using EventMonitorConfigTool.Services.Settings;

namespace EventMonitorConfigTool.ViewModels
{
    /// <summary>
    /// The rows of the alarm device list. A row removes itself from AlarmDevices and then calls
    /// AlarmServiceViewModel_PropertyChanged, which saves the change.
    /// </summary>
    internal static class AlarmServiceViewModel
    {
        public static ObservableCollection<AlarmDeviceViewModel> AlarmDevices { get; } = new ObservableCollection<AlarmDeviceViewModel>();

        /// <summary>
        /// Drops from the alarm configuration every device that has no row left, and saves it.
        /// </summary>
        public static void AlarmServiceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var settingsService = ServiceLocator.Current.GetInstance<ISettingsService>();
            var devices = settingsService.AlarmConfig.AlarmDevices;

            foreach (var device in devices.Where(device => AlarmDevices.All(row => row.DeviceModel != device)).ToList())
            {
                devices.Remove(device);
            }

            settingsService.SaveAlarmConfiguration();
        }
    }
}
