/*
 * Both checks share one helper that looks for a fixed module name anywhere in the device type
 * text, and a null text names no module.
 */
using System;

namespace EventMonitorConfigTool.Utils
{
    /// <summary>
    /// Tells which modules a device type text names, ignoring case.
    /// </summary>
    public static class DeviceNameParser
    {
        public static bool IncludesAdam6051(string deviceType)
        {
            return Includes(deviceType, "adam-6051");
        }

        public static bool IncludesDac8(string deviceType)
        {
            return Includes(deviceType, "dac8");
        }

        private static bool Includes(string deviceType, string name)
        {
            // A match anywhere counts, so "Module DAC8-X" includes dac8.
            return deviceType != null && deviceType.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
