/*
 * Names the kinds of service entity the tool handles, each with Description text; Invalid, the
 * zero default, has none and marks an unset type.
 */
using System.ComponentModel;

namespace EventMonitorConfigTool.Utils
{
    public enum ServiceType
    {
        Invalid,

        [Description("Access Point")]
        AccessPoint,

        [Description("Alarm Input")]
        AlarmInput,

        [Description("Data Source")]
        DataSource,

        [Description("Data Storage")]
        DataStorage,

        [Description("Device")]
        Device,

        [Description("Monitor")]
        Monitor,

        [Description("Relay Output")]
        RelayOutput
    }
}
