namespace EventMonitorConfigTool.Models
{
    /// <summary>
    /// One selectable weekday or day-of-month entry.
    /// </summary>
    public class TimeFilterOptionModel
    {
        public string Value { get; }
        public string DisplayName { get; }

        public TimeFilterOptionModel(string value, bool isWeekday = false)
        {
            Value = value;
            // Weekday names are shortened to their first three characters for display, so a value
            // shorter than three characters would throw.
            DisplayName = isWeekday ? value.Substring(0, 3) : value;
        }
    }
}
