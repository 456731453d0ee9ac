/*
 * Names three log levels, Off, Debug and Verbose, with Off as zero.
 */
namespace EventMonitorConfigTool.Utils
{
    public enum LogLevels
    {
        Off,
        Debug,
        Verbose
    }
}
