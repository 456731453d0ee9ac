/*
 * Names the acknowledgement states an event can be in, each with Description text; Default is
 * zero, so an unset value reads Default.
 */
using System.ComponentModel;

namespace EventMonitorConfigTool.Utils
{
    public enum AckStates
    {
        [Description("Default")]
        Default,
        [Description("Acknowledgement Needed")]
        AckNeeded,
        [Description("Acknowledged")]
        Acked,
        [Description("Auto-Acknowledged")]
        AutoAcked,
        [Description("No Acknowledgement Needed")]
        NoAckNeeded,
        [Description("Silenced")]
        Silenced
    }
}
