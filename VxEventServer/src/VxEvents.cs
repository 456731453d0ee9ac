using System;
using System.Text;
using System.Xml.Serialization;

namespace VxEvents
{
    /// <summary>
    /// Connection settings of the service (VxEventMonitorServiceSettings.xml); the user name and
    /// password are stored as base64 text.
    /// </summary>
    public class VxEventMonitorServiceSettings
    {
        private bool _changed = false;

        public int DebugLevel { get; set; }
        public string VxCoreAddress { get; set; }
        public int VxCorePort { get; set; }
        public string VxUsername { get; set; }
        public string VxPassword { get; set; }
        public string IntegrationId { get; set; }
        public int IntegrationPort { get; set; }

        public string GetUserName()
        {
            return Decode(VxUsername);
        }

        public string GetPassword()
        {
            return Decode(VxPassword);
        }

        public bool IsChanged()
        {
            return _changed;
        }

        public void SetChanged(bool changed)
        {
            _changed = changed;
        }

        private static string Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return string.Empty;
            return Encoding.ASCII.GetString(Convert.FromBase64String(base64));
        }
    }

    /// <summary>
    /// The custom situations that the service makes sure exist in the video system
    /// (CustomSituations.xml).
    /// </summary>
    public class CustomSituations
    {
        [XmlElement("CustomSituation")]
        public CustomSituation[] customSituations { get; set; }
    }

    public class CustomSituation
    {
        public string SituationType { get; set; }
        public string SourceDeviceId { get; set; }
        public string Name { get; set; }
        public int Severity { get; set; }
        public bool Log { get; set; }
        public bool Notify { get; set; }
        public bool DisplayBanner { get; set; }
        public bool ExpandBanner { get; set; }
        public bool Audible { get; set; }
        public bool AckNeeded { get; set; }
        /// <summary>
        /// Seconds; -1 when the situation is not acknowledged automatically.
        /// </summary>
        public int AutoAcknowledge { get; set; } = -1;
        /// <summary>
        /// Comma separated snooze intervals in seconds.
        /// </summary>
        public string SnoozeIntervals { get; set; }
    }

    /// <summary>
    /// The alarm devices and the Halo listener (AlarmConfiguration.xml).
    /// </summary>
    public class AlarmConfiguration
    {
        public string HaloListenIp { get; set; }
        public string HaloListenPort { get; set; }

        [XmlElement("AlarmDevice")]
        public AlarmDevice[] alarmDevices { get; set; }
    }

    /// <summary>
    /// One alarm device; numbers are kept as text ("0x" prefix for hex) the way the tool writes
    /// them. alarms[i] belongs to input i; the online/offline alarm stands apart.
    /// </summary>
    public class AlarmDevice
    {
        public string DeviceType { get; set; }
        public string DeviceVendor { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIP { get; set; }
        public string InterfaceType { get; set; }
        public string TcpPort { get; set; }
        public bool Enabled { get; set; }
        public string Die { get; set; }
        public string NumberInputs { get; set; }
        public string NumberOutputs { get; set; }
        public string StartInputs { get; set; }
        public string StartOutputs { get; set; }
        public string StartHolding { get; set; }
        public string UnitId { get; set; }
        public string ModbusBitMask { get; set; }
        public string ModbusRegisterAddress { get; set; }
        /// <summary>
        /// Milliseconds between two polls of the device.
        /// </summary>
        public string PollFrequency { get; set; }
        /// <summary>
        /// Seconds between two heartbeats of a device that sends them.
        /// </summary>
        public string HeartbeatFrequency { get; set; }
        /// <summary>
        /// Heartbeats that may be missed before the device counts as offline.
        /// </summary>
        public string HeartbeatGap { get; set; }
        public string HeartbeatRecovery { get; set; }

        [XmlElement("Alarm")]
        public Alarm[] alarms { get; set; }

        /// <summary>
        /// Alarm state 1 is the device online, 0 the device offline.
        /// </summary>
        public Alarm OnlineOfflineAlarm { get; set; }
    }

    public class Alarm
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public string GeneratorDeviceId { get; set; }
        public string SourceDeviceId { get; set; }
        public string RegisterAddress { get; set; }
        public string BitMask { get; set; }
        public string Threshold { get; set; }
        public string Value { get; set; }

        [XmlElement("Situation")]
        public vxSituation[] Situations { get; set; }
    }

    /// <summary>
    /// A situation to inject (an alarm's) or to watch for (a subscription's), with the commands to
    /// run when it happens.
    /// </summary>
    public class vxSituation
    {
        public string Type { get; set; }
        public int AlarmState { get; set; }
        public string SourceDeviceId { get; set; }
        public string AckState { get; set; }
        public ValidTimeFilter ValidTimeFilter { get; set; }

        [XmlElement("Property")]
        public SituationProperty[] properties { get; set; }

        [XmlElement("Command")]
        public Command[] commands { get; set; }
    }

    public class SituationProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// When a situation applies: "HH:mm" times, weekday names and days of the month, each list
    /// comma separated; a part left out does not restrict.
    /// </summary>
    public class ValidTimeFilter
    {
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string DaysOfWeek { get; set; }
        public string DaysOfMonth { get; set; }
    }

    public class Command
    {
        public string Name { get; set; }
        public string Monitor { get; set; }
        public string Cell { get; set; }
        public string Camera { get; set; }
        public string Layout { get; set; }
        public string Preset { get; set; }
        public string Pattern { get; set; }
        public string PreviousSeconds { get; set; }
        public string Relay { get; set; }
        public string State { get; set; }
        public string DeviceIP { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The situations the service watches for, with the commands to run (Subscriptions.xml).
    /// </summary>
    public class Subscriptions
    {
        [XmlElement("Subscription")]
        public vxSituation[] subscriptions { get; set; }
    }
}
