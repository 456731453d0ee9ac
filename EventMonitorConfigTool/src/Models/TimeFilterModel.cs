/*
 * Holds an event's time restriction in editable form and turns it back into a ValidTimeFilter. The
 * constructor builds seven weekday and thirty-one day-of-month options, then reads the filter's
 * time strings and comma-separated day lists into them. Every change ends by rebuilding
 * FilterItems, three label/value rows summarising time of day, weekdays and month days. Update
 * pulls another model's state in and can rebuild TimeFilter from the current selections.
 */
using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.Extensions.CollectionExtensions;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VxEvents;

namespace EventMonitorConfigTool.Models
{
    public class TimeFilterModel : SeObservableObject, ICloneable<TimeFilterModel>
    {
        /// <summary>
        /// The filter the model was built from. Apart from the constructor and Clone, only Update
        /// with updateValidTimeFilter set replaces it, and null means no restriction.
        /// </summary>
        public ValidTimeFilter TimeFilter { get; set; } = null;

        /// <summary>
        /// Both stay DateTime.MinValue until a time string parses; only hour and minute are shown
        /// or written back.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime EndTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Each flag decides whether its part appears in FilterItems and in a rebuilt TimeFilter.
        /// </summary>
        public bool AreWeekdaysEnabled { get; set; } = false;
        public bool AreDaysEnabled { get; set; } = false;
        public bool AreTimesEnabled { get; set; } = false;

        public ObservableCollection<KeyValuePair<string, string>> FilterItems { get; set; } = new ObservableCollection<KeyValuePair<string, string>>();
        public SelectionObservableCollection<TimeFilterOptionModel> WeekdayOptions { get; private set; } = new SelectionObservableCollection<TimeFilterOptionModel>();
        public SelectionObservableCollection<TimeFilterOptionModel> DayOptions { get; private set; } = new SelectionObservableCollection<TimeFilterOptionModel>();

        public TimeFilterModel() : this(null) { }
        public TimeFilterModel(ValidTimeFilter timeFilter)
        {
            WeekdayOptions.Clear();
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Monday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Tuesday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Wednesday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Thursday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Friday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Saturday", true)));
            WeekdayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel("Sunday", true)));

            DayOptions.Clear();
            // Day options are the strings "1" to "31", so DaysOfMonth must list plain numbers to
            // match.
            for (var i = 1; i < 32; i++) DayOptions.Add(new SelectionItem<TimeFilterOptionModel>(new TimeFilterOptionModel(i.ToString())));

            TimeFilter = timeFilter;
            // With no filter all three flags stay false, so every FilterItems row reads "No
            // Restriction".
            if (timeFilter != null)
            {
                SetTimeOptions(timeFilter.StartTime, true);
                SetTimeOptions(timeFilter.EndTime, false);
                SetDayOptions(timeFilter.DaysOfWeek, true);
                SetDayOptions(timeFilter.DaysOfMonth, false);
            }
            SetTimeFilterItems();
        }

        private void SetDayOptions(string days, bool isDayOfWeek)
        {
            var options = isDayOfWeek ? WeekdayOptions : DayOptions;

            // An empty list clears every selection but leaves the enabled flag as it was.
            if (string.IsNullOrEmpty(days))
            {
                options.ForEach(so => so.IsSelected = false);
            }
            else
            {
                SetDayOptions(null, isDayOfWeek);
                // Matching ignores case and surrounding spaces: "Monday, friday" yields "Monday"
                // and " friday", selecting Monday and Friday; unmatched names are ignored.
                foreach (var so in options.Where(so => days.Split(',').Any(si => si.ToLower().Trim() == so.Element.Value.ToLower().Trim()))) so.IsSelected = true;

                // The flag follows whether anything matched, so "Funday" alone leaves the part
                // disabled.
                if (isDayOfWeek)
                {
                    AreWeekdaysEnabled = options.IsAnySelected;
                }
                else
                {
                    AreDaysEnabled = options.IsAnySelected;
                }
            }
            SetTimeFilterItems();
        }

        public void SetTimeFilterItems()
        {
            FilterItems.Clear();
            // Times show in 24-hour form, e.g. "08:30 - 17:00"; selected days join with ", " in
            // option order, not input order.
            FilterItems.Add(new KeyValuePair<string, string>("Time of Day", AreTimesEnabled ? $"{StartTime:HH:mm} - {EndTime:HH:mm}" : "No Restriction"));
            FilterItems.Add(new KeyValuePair<string, string>("Days of the Week", AreWeekdaysEnabled ? string.Join(", ", WeekdayOptions.Where(option => option.IsSelected).Select(si => si.Element.Value).ToList()) : "No Restriction"));
            FilterItems.Add(new KeyValuePair<string, string>("Days of the Month", AreDaysEnabled ? string.Join(", ", DayOptions.Where(option => option.IsSelected).Select(si => si.Element.Value).ToList()) : "No Restriction"));
        }

        public void SetTimeOptions(string time, bool isStart)
        {
            // An unparsable string changes nothing; one parsed end enables times while the other
            // stays MinValue and shows as 00:00.
            if (!DateTime.TryParse(time, out DateTime parsedTime)) return;
            if (isStart)
            {
                StartTime = parsedTime;
            }
            else
            {
                EndTime = parsedTime;
            }
            AreTimesEnabled = true;
            SetTimeFilterItems();
        }

        /// <summary>
        /// The option collections are taken by reference, so later selection changes on either
        /// model show on both; disabled times reset both ends to MinValue.
        /// </summary>
        public void Update(TimeFilterModel timeFilterModel, bool updateValidTimeFilter = false)
        {
            AreDaysEnabled = timeFilterModel.AreDaysEnabled;
            DayOptions = timeFilterModel.DayOptions;
            AreWeekdaysEnabled = timeFilterModel.AreWeekdaysEnabled;
            WeekdayOptions = timeFilterModel.WeekdayOptions;
            AreTimesEnabled = timeFilterModel.AreTimesEnabled;
            StartTime = AreTimesEnabled ? timeFilterModel.StartTime : DateTime.MinValue;
            EndTime = AreTimesEnabled ? timeFilterModel.EndTime : DateTime.MinValue;
            SetTimeFilterItems();

            if (!updateValidTimeFilter) return;

            // With nothing enabled TimeFilter becomes null rather than an empty filter.
            if (!AreTimesEnabled && !AreWeekdaysEnabled && !AreDaysEnabled)
            {
                TimeFilter = null;
            }
            else
            {
                // Disabled parts are written as null; the ", "-joined lists read back through
                // SetDayOptions, which splits on commas and trims.
                TimeFilter = new ValidTimeFilter
                {
                    StartTime = AreTimesEnabled ? StartTime.ToString("HH:mm") : null,
                    EndTime = AreTimesEnabled ? EndTime.ToString("HH:mm") : null,
                    DaysOfWeek = AreWeekdaysEnabled ? string.Join(", ", WeekdayOptions.Where(option => option.IsSelected).Select(si => si.Element.Value).ToList()) : null,
                    DaysOfMonth = AreDaysEnabled ? string.Join(", ", DayOptions.Where(option => option.IsSelected).Select(si => si.Element.Value).ToList()) : null,
                };
            }
        }

        /// <summary>
        /// The copy shares FilterItems and both option collections with this model; only TimeFilter
        /// becomes a new object.
        /// </summary>
        public TimeFilterModel Clone()
        {
            var model = new TimeFilterModel
            {
                AreWeekdaysEnabled = AreWeekdaysEnabled,
                AreDaysEnabled = AreDaysEnabled,
                AreTimesEnabled = AreTimesEnabled,
                StartTime = StartTime,
                EndTime = EndTime,
                FilterItems = FilterItems,
                WeekdayOptions = WeekdayOptions,
                DayOptions = DayOptions
            };

            if (TimeFilter != null)
                model.TimeFilter = new ValidTimeFilter
                {
                    StartTime = TimeFilter.StartTime,
                    EndTime = TimeFilter.EndTime,
                    DaysOfWeek = TimeFilter.DaysOfWeek,
                    DaysOfMonth = TimeFilter.DaysOfMonth
                };
            return model;
        }
    }
}
