/*
 * Names the three alarm device types the tool tells apart.
 */
namespace EventMonitorConfigTool.Utils
{
    public enum AlarmDeviceTypes
    {
        IoLogik,
        Maxibus,
        Halo
    }
}
