using System.Collections.Generic;
using VxEventServer.AlarmListeners;

namespace VxEventServer.Interfaces
{
    /// <summary>
    /// What every alarm device driver offers the event handler.
    /// </summary>
    internal interface IAlarmDeviceDriver
    {
        bool Polled { get; }
        string Type { get; }
        string Name { get; }
        string IpAddress { get; }

        void SetConfiguration(VxEvents.AlarmDevice alarmDevice);
        List<string> GetSupportedDevices();

        bool SetOutputState(int output, int state);
        bool GetOutputState(int output, out int state);
        /// <summary>
        /// Null when the device does not answer.
        /// </summary>
        List<int> GetOutputStates();
        bool GetInputState(int input, out int state);
        /// <summary>
        /// Null when the device does not answer.
        /// </summary>
        List<int> GetInputStates();

        void Shutdown();
    }

    /// <summary>
    /// Called by the HaloListener with each message it receives.
    /// </summary>
    public delegate void HaloCallback(HaloMessage message);
}
