// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Resources.PhoenixStrings.
namespace Pelco.Phoenix.Common.Resources
{
    public static class PhoenixStrings
    {
        public static string AutoAckBannerAfterLabel => "Auto-acknowledge banner after";
        public static string ExpandBannerLabel => "Expand banner";
        public static string FailedDialogTitle => "Failed";
        public static string HourLabel => "Hour";
        public static string HoursLabel => "Hours";
        public static string MinuteLabel => "Minute";
        public static string MinutesLabel => "Minutes";
        public static string SecondsLabel => "Seconds";
        public static string SnoozeOptionsLabel => "Snooze options (minutes):";
    }
}
