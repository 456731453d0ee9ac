/*
 * Holds a duration as whole seconds and names it in the largest fitting unit, rounding down.
 */
using Pelco.Phoenix.Common.Resources;

namespace EventMonitorConfigTool.Models
{
    public class TimeOptionModel
    {
        /// <summary>
        /// Minutes fold into seconds, so (2, 30) gives 150.
        /// </summary>
        public TimeOptionModel(uint minutes = 0, uint seconds = 0)
        {
            TotalSeconds = minutes * 60;
            TotalSeconds += seconds;            
        }

        public uint TotalSeconds { get; }
        public uint TotalMinutes => TotalSeconds / 60;
        public uint TotalHours => TotalMinutes / 60;

        /// <summary>
        /// Integer division truncates: 90 s gives "1" with MinuteLabel, 150 s gives 2 minutes, and
        /// 7199 s gives TotalMinutes 119 and TotalHours 1, so "1" with HourLabel.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                uint value;
                string unit;

                if (TotalSeconds < 60)
                {
                    value = TotalSeconds;
                    unit = PhoenixStrings.SecondsLabel;
                }
                else if (TotalMinutes == 1)
                {
                    value = TotalMinutes;
                    unit = PhoenixStrings.MinuteLabel;
                }
                else if (TotalMinutes < 60)
                {
                    value = TotalMinutes;
                    unit = PhoenixStrings.MinutesLabel;
                }
                else if (TotalHours == 1)
                {
                    value = TotalHours;
                    unit = PhoenixStrings.HourLabel;
                }
                else
                {
                    value = TotalHours;
                    unit = PhoenixStrings.HoursLabel;
                }

                return $"{value} {unit}";
            }
        }
    }
}
