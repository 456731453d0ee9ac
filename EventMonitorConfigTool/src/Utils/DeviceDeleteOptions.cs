/*
 * Names four choices for deleting a device: Cancel, None, Local or Both.
 */
namespace EventMonitorConfigTool.Utils
{
    public enum DeviceDeleteOptions
    {
        Cancel,
        None,
        Local,
        Both
    }
}
