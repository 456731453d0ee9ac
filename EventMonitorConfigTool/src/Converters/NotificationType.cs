/*
 * Lists the notification choices for an event, each carrying Description text, from All and no
 * notification through banners to acknowledgement without a banner.
 */
using System.ComponentModel;

namespace EventMonitorConfigTool.Converters
{
    public enum NotificationType
    {
        [Description("All")]
        All,
        [Description("No Notification")]
        None,
        [Description("Pop-Up Banner")]
        Banner,
        [Description("Pop-Up Banner; Requires Acknowledgement")]
        BannerRequiringAcknowledgement,
        [Description("No Pop-Up Banner; Requires Acknowledgement")]
        Acknowledgement
    }
}
