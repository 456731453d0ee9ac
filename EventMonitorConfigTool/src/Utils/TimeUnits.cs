/*
 * Names four time units, from Seconds up to Days.
 */
namespace EventMonitorConfigTool.Utils
{
    public enum TimeUnits
    {
        Seconds,
        Minutes,
        Hours,
        Days
    }
}
