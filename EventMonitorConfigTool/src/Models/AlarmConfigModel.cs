using Pelco.Phoenix.Common.ViewModel;
using System.Collections.ObjectModel;
using System.Linq;

namespace EventMonitorConfigTool.Models
{
    /// <summary>
    /// The alarm devices and the Halo listener address of the service's alarm configuration.
    /// </summary>
    public class AlarmConfigModel : SeObservableObject
    {
        #region Properties & Fields

        private string _haloListenIp, _haloListenPort;

        public AlarmConfigModel()
        {
            AlarmDevices = new ObservableCollection<AlarmDeviceModel>();
        }

        /// <summary>
        /// Create the model from a Vx alarm configuration object.
        /// </summary>
        public AlarmConfigModel(VxEvents.AlarmConfiguration configuration) : this()
        {
            HaloListenIp = configuration.HaloListenIp;
            HaloListenPort = configuration.HaloListenPort;
            if (configuration.alarmDevices != null)
            {
                foreach (var device in configuration.alarmDevices)
                {
                    AlarmDevices.Add(new AlarmDeviceModel(device));
                }
            }
        }

        public ObservableCollection<AlarmDeviceModel> AlarmDevices { get; }
        public string HaloListenIp { get => _haloListenIp; set => Set(ref _haloListenIp, value); }
        public string HaloListenPort { get => _haloListenPort; set => Set(ref _haloListenPort, value); }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a Vx alarm configuration object for the current model.
        /// </summary>
        public VxEvents.AlarmConfiguration GetVxAlarmConfiguration()
        {
            return new VxEvents.AlarmConfiguration()
            {
                HaloListenIp = HaloListenIp,
                HaloListenPort = HaloListenPort,
                alarmDevices = AlarmDevices.Select(device => device.GetVxAlarmDevice()).ToArray(),
            };
        }

        #endregion
    }
}
