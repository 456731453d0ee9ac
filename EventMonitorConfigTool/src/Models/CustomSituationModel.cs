/*
 * Holds the editable notification settings of one custom situation, built from defaults, from a
 * VxEvents.CustomSituation or from another instance, and turned back into Vx form by
 * GetVxCustomSituation. The raw fields such as Notify, AckNeeded, DisplayBanner, AutoAcknowledge
 * and SnoozeIntervals decide which of four selection flags is set. LoadNotificationSettings then
 * turns the first set flag into derived view state: sound, the auto-acknowledge time split into a
 * value and unit, the selected snooze options and cell alert visibility. Each constructor calls
 * LoadTimeOptions before LoadNotificationSettings, because snooze selection marks items in the
 * list that LoadTimeOptions fills.
 */
using EventMonitorConfigTool.Converters;
using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.Extensions.CollectionExtensions;
using Pelco.Phoenix.Common.Model;
using Pelco.Phoenix.Common.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EventMonitorConfigTool.Models
{
    public class CustomSituationModel : SeObservableObject
    {
        #region Properties & Fields

        private NotificationType _notificationType;
        private ServiceType _serviceType;
        /// <summary>
        /// The four Is*Selected flags stand for log only, banner, banner with acknowledgement and
        /// acknowledgement only. LoadNotificationSettings checks them in that order and acts on the
        /// first that is true, and the Should* flags are its outputs.
        /// </summary>
        private bool _isNoneSelected, _isBannerSelected, _isBannerAckSelected, _isAckSelected, _shouldAllowSnooze,
                     _shouldAutoAck, _shouldPlaySound, _shouldNotHideCellAlerts;
        private TimeUnits _selectedTimeUnit;
        private int _selectedTime;
        private SituationType _type;
        private bool _log, _notify, _displayBanner, _expandBanner, _audible, _ackNeeded;
        /// <summary>
        /// _totalSeconds keeps the last auto-acknowledge time given to SetAutoAckValue, with -1
        /// already replaced by 300.
        /// </summary>
        private int _autoAcknowledge, _totalSeconds;
        private string _situationType = string.Empty, _sourceDeviceId = string.Empty, _name = string.Empty;
        private int _severity = 1;
        private string _snoozeIntervals = string.Empty, _sourceDeviceName = string.Empty;

        /// <summary>
        /// Filled with five fixed choices by LoadTimeOptions; which of them are selected follows
        /// SnoozeIntervals through EnableSnoozeOptions.
        /// </summary>
        public SelectionObservableCollection<TimeOptionModel> SnoozeOptions { get; set; } = new SelectionObservableCollection<TimeOptionModel>();

        public string SituationType { get => _situationType; set => Set(ref _situationType, value); }
        public string SourceDeviceId { get => _sourceDeviceId; set => Set(ref _sourceDeviceId, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public int Severity { get => _severity; set => Set(ref _severity, value); }
        public bool Log { get => _log; set => Set(ref _log, value); }
        public bool Notify { get => _notify; set => Set(ref _notify, value); }
        public bool DisplayBanner { get => _displayBanner; set => Set(ref _displayBanner, value); }
        public bool ExpandBanner { get => _expandBanner; set => Set(ref _expandBanner, value); }
        public bool Audible { get => _audible; set => Set(ref _audible, value); }
        public bool AckNeeded { get => _ackNeeded; set => Set(ref _ackNeeded, value); }
        public int AutoAcknowledge { get => _autoAcknowledge; set => Set(ref _autoAcknowledge, value); }
        public string SnoozeIntervals { get => _snoozeIntervals; set => Set(ref _snoozeIntervals, value); }
        public NotificationType Notification { get => _notificationType; set => Set(ref _notificationType, value); }
        /// <summary>
        /// The setter is protected, so outside code cannot change the service type; it is assigned
        /// only in the constructors and UpdateSituationDetails.
        /// </summary>
        public ServiceType ServiceType { get => _serviceType; protected set => Set(ref _serviceType, value); }
        public SituationType Type { get => _type; set => Set(ref _type, value); }
        public string SourceDeviceName { get => _sourceDeviceName; set => Set(ref _sourceDeviceName, value); }
        public bool IsNoneSelected { get => _isNoneSelected; set => Set(ref _isNoneSelected, value); }
        public bool IsBannerSelected { get => _isBannerSelected; set => Set(ref _isBannerSelected, value); }
        public bool IsBannerAckSelected { get => _isBannerAckSelected; set => Set(ref _isBannerAckSelected, value); }
        public bool IsAckSelected { get => _isAckSelected; set => Set(ref _isAckSelected, value); }
        public bool ShouldPlaySound { get => _shouldPlaySound; set => Set(ref _shouldPlaySound, value); }
        public bool ShouldAutoAck { get => _shouldAutoAck; set => Set(ref _shouldAutoAck, value); }
        public bool ShouldAllowSnooze { get => _shouldAllowSnooze; set => Set(ref _shouldAllowSnooze, value); }
        public bool ShouldNotHideCellAlerts { get => _shouldNotHideCellAlerts; set => Set(ref _shouldNotHideCellAlerts, value); }
        public TimeUnits SelectedTimeUnit { get => _selectedTimeUnit; set => Set(ref _selectedTimeUnit, value); }
        public int SelectedTime { get => _selectedTime; set => Set(ref _selectedTime, value); }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a new situation with defaults: logged only, no notification, severity 5 and three
        /// snooze intervals. serviceType goes through GetServiceType, so null or an unknown name
        /// gives Device.
        /// </summary>
        public CustomSituationModel(string name = null, string type = null, string serviceType = null)
        {
            AckNeeded = false;
            Audible = false;
            // -1 means no automatic acknowledgement; LoadNotificationSettings tests for it and
            // SetAutoAckValue shows it as 5 minutes.
            AutoAcknowledge = -1;
            ExpandBanner = true;
            DisplayBanner = true;
            Log = true;
            Notify = false;
            Severity = 5;
            SourceDeviceId = null;
            SourceDeviceName = null;
            SnoozeIntervals = "60,300,600";
            Name = name;
            SituationType = type;
            // Must follow the assignments of AckNeeded, Notify and DisplayBanner, which
            // GetNotificationType reads; with Notify false here it returns None.
            Notification = GetNotificationType();
            Type = InitializeType(type);
            ServiceType = GetServiceType(serviceType);
            // Matches the None result above, so LoadNotificationSettings takes the log only path.
            IsNoneSelected = true;

            LoadTimeOptions();
            LoadNotificationSettings();
        }

        /// <summary>
        /// Loads a situation received in Vx form; ServiceType is fixed to Device whatever the
        /// source holds.
        /// </summary>
        public CustomSituationModel(VxEvents.CustomSituation serSituation)
        {
            AckNeeded = serSituation.AckNeeded;
            Audible = serSituation.Audible;
            AutoAcknowledge = serSituation.AutoAcknowledge;
            ExpandBanner = serSituation.ExpandBanner;
            DisplayBanner = serSituation.DisplayBanner;
            Log = serSituation.Log;
            Notify = serSituation.Notify;
            Severity = serSituation.Severity;
            SourceDeviceId = serSituation.SourceDeviceId;
            SourceDeviceName = serSituation.SourceDeviceId;
            SnoozeIntervals = serSituation.SnoozeIntervals;
            Name = serSituation.Name;
            SituationType = serSituation.SituationType;
            Notification = GetNotificationType();
            Type = InitializeType(serSituation.SituationType);
            ServiceType = ServiceType.Device;

            // Picks the selection flag by the same rules as GetNotificationType: acknowledgement
            // counts only when Notify is also true, and DisplayBanner then chooses between banner
            // with acknowledgement and acknowledgement only. For example, AckNeeded true with
            // Notify false selects None.
            if (AckNeeded && Notify)
            {
                if (DisplayBanner)
                {
                    IsBannerAckSelected = true;
                }
                else
                {
                    IsAckSelected = true;
                }
            }
            else if (Notify)
            {
                IsBannerSelected = true;
            }
            else
            {
                IsNoneSelected = true;
            }

            LoadTimeOptions();
            LoadNotificationSettings();
        }

        /// <summary>
        /// Copies the raw fields and selection flags of other, then rebuilds the snooze list and
        /// derived settings for this instance instead of taking them from other.
        /// </summary>
        public CustomSituationModel(CustomSituationModel other)
        {
            UpdateSituationDetails(other);
            IsNoneSelected = other.IsNoneSelected;
            IsBannerSelected = other.IsBannerSelected;
            IsBannerAckSelected = other.IsBannerAckSelected;
            IsAckSelected = other.IsAckSelected;
            LoadTimeOptions();
            LoadNotificationSettings();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load and manipulate custom situation details based on what type of notification is selected.
        /// </summary>
        public void LoadNotificationSettings()
        {
            // Only one branch runs; if several flags are true the earliest wins, and if none is
            // true no derived value changes. Log only clears sound, auto-ack, snooze and cell
            // alert settings and leaves SelectedTime as it was.
            if (IsNoneSelected) //Log Only
            {
                ShouldPlaySound = false;
                ShouldAutoAck = false;
                ShouldAllowSnooze = false;
                EnableSnoozeOptions(null);
                ShouldNotHideCellAlerts = false;
            }
            else if (IsBannerSelected) //Banner
            {
                ShouldPlaySound = Audible;
                // Banner mode always shows auto-acknowledge, even when AutoAcknowledge is -1, in
                // which case SetAutoAckValue shows 5 minutes.
                ShouldAutoAck = true;
                SetAutoAckValue(AutoAcknowledge);
                ShouldAllowSnooze = false;
                EnableSnoozeOptions(null);
                ShouldNotHideCellAlerts = ExpandBanner;
            }
            else if (IsBannerAckSelected) //Banner + Acknowledgement
            {
                ShouldPlaySound = Audible;
                // Auto-ack is on only when a time other than -1 is stored; the time fields are
                // still filled so the editor has a starting value.
                ShouldAutoAck = AutoAcknowledge != -1;
                SetAutoAckValue(AutoAcknowledge);
                // Snooze is allowed when at least one interval parses; GetSnoozeIntervals parses
                // the string afresh on each call.
                ShouldAllowSnooze = GetSnoozeIntervals().Count > 0;
                EnableSnoozeOptions(GetSnoozeIntervals());
                ShouldNotHideCellAlerts = ExpandBanner;
            }
            else if (IsAckSelected) //Acknowledgement only
            {
                ShouldPlaySound = Audible;
                ShouldAutoAck = AutoAcknowledge != -1;
                SetAutoAckValue(AutoAcknowledge);
                ShouldAllowSnooze = false;
                EnableSnoozeOptions(null);
                ShouldNotHideCellAlerts = ExpandBanner;
            }
        }

        /// <summary>
        /// Enable the snooze times that are shown based on the snooze interval.
        /// </summary>
        /// <param name="options">snooze intervals seen</param>
        private void EnableSnoozeOptions(IList<int> options)
        {
            // A null list means clear every selection; the banner, acknowledgement only and log
            // only modes pass null.
            if (options == null)
            {
                //disable all snooze options in list
                SnoozeOptions.ForEach(so => so.IsSelected = false);
                return;
            }

            //disable all snooze options in list
            EnableSnoozeOptions(null);

            // The options argument only picks this path; matching uses a new parse of
            // SnoozeIntervals. With the default "60,300,600", an option is selected only if its
            // Element.TotalSeconds is 60, 300 or 600, and an interval that no option matches is
            // dropped without notice.
            List<int> intervals = GetSnoozeIntervals();
            foreach (var so in SnoozeOptions.Where(so => intervals.Any(si => si == so.Element.TotalSeconds)))
            {
                so.IsSelected = true;
            }
        }

        /// <summary>
        /// Set the auto ack value.
        /// </summary>
        /// <param name="autoAck">auto ack value</param>
        public void SetAutoAckValue(int autoAck)
        {
            // Picks the largest unit that divides the seconds exactly. Examples: 7200 gives 2
            // Hours, 90 gives 90 Seconds, -1 becomes 300 and gives 5 Minutes, and 0 passes the
            // first test and gives 0 Days.
            _totalSeconds = autoAck == -1 ? 300 : autoAck;
            if (_totalSeconds % 86400 == 0)
            {
                SelectedTime = _totalSeconds / 86400;
                SelectedTimeUnit = TimeUnits.Days;
            }
            else if (_totalSeconds % 3600 == 0)
            {
                SelectedTime = _totalSeconds / 3600;
                SelectedTimeUnit = TimeUnits.Hours;
            }
            else if (_totalSeconds % 60 == 0)
            {
                SelectedTime = _totalSeconds / 60;
                SelectedTimeUnit = TimeUnits.Minutes;
            }
            else
            {
                SelectedTime = _totalSeconds;
                SelectedTimeUnit = TimeUnits.Seconds;
            }
        }

        /// <summary>
        /// Determines the notification type from the collection of options
        /// </summary>
        /// <returns>an enum to indicate the type of notification settings</returns>
        public NotificationType GetNotificationType()
        {
            // Reads the current flags, so it must run after they are set. AckNeeded without Notify
            // yields None, and DisplayBanner matters only when both are true.
            if (AckNeeded && Notify)
            {
                if (!DisplayBanner)
                {
                    return NotificationType.Acknowledgement;
                }
                return NotificationType.BannerRequiringAcknowledgement;
            }
            else if (Notify)
            {
                return NotificationType.Banner;
            }
            return NotificationType.None;
        }

        /// <summary>
        /// Update our Situation details to the object passed in.
        /// </summary>
        /// <param name="situationDetails">situation details object to copy values from</param>
        public void UpdateSituationDetails(CustomSituationModel situationDetails)
        {
            // A null source leaves this instance unchanged.
            if (situationDetails == null)
                return;

            this.Name = situationDetails.Name;
            this.SituationType = situationDetails.SituationType;
            this.AckNeeded = situationDetails.AckNeeded;
            this.Audible = situationDetails.Audible;
            this.AutoAcknowledge = situationDetails.AutoAcknowledge;
            this.ExpandBanner = situationDetails.ExpandBanner;
            this.DisplayBanner = situationDetails.DisplayBanner;
            this.Log = situationDetails.Log;
            this.Notify = situationDetails.Notify;
            this.Severity = situationDetails.Severity;
            this.SourceDeviceId = situationDetails.SourceDeviceId;
            this.SourceDeviceName = situationDetails.SourceDeviceName;
            this.SnoozeIntervals = situationDetails.SnoozeIntervals;
            // Recomputed from the flags just copied, not copied from the source. The Is*Selected
            // flags, snooze selection and derived settings are not touched here; the copy
            // constructor sets the flags and calls LoadNotificationSettings itself.
            this.Notification = GetNotificationType();
            this.Type = InitializeType(situationDetails.SituationType);
            this.ServiceType = situationDetails.ServiceType;
        }

        /// <summary>
        /// Gets a copy of the current Situation model details in their Vx format.
        /// </summary>
        /// <returns>Vx formatted CustomSituation object</returns>
        public VxEvents.CustomSituation GetVxCustomSituation()
        {
            // Only the raw fields are written out; SourceDeviceName, the selection flags,
            // SelectedTime and SelectedTimeUnit are left behind, so edits made only to those do
            // not reach the Vx object unless first carried into AutoAcknowledge, Notify and the
            // other raw fields.
            return new VxEvents.CustomSituation()
            {
                SituationType = this.SituationType,
                SourceDeviceId = this.SourceDeviceId,
                Name = this.Name,
                Severity = this.Severity,
                Log = this.Log,
                Notify = this.Notify,
                DisplayBanner = this.DisplayBanner,
                ExpandBanner = this.ExpandBanner,
                Audible = this.Audible,
                AckNeeded = this.AckNeeded,
                AutoAcknowledge = this.AutoAcknowledge,
                SnoozeIntervals = this.SnoozeIntervals,
            };
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Load all the available snooze intervals to the collection.
        /// </summary>
        private void LoadTimeOptions()
        {
            // Clearing first lets the method run again without duplicating options; any previous
            // selection is lost, so LoadNotificationSettings must run afterwards to restore it.
            SnoozeOptions.Clear();
            SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(1, 0))); // 1 min
            SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(5, 0))); // 5 min
            SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(15, 0))); // 15 min
            SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(30, 0))); // 30 min
            SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(60, 0))); // 1 hour
        }

        /// <summary>
        /// Convert the situation type retrieved from the service to the enum type needed for the config tool.
        /// </summary>
        /// <param name="type">situation type returned from the service</param>
        /// <returns>situation type</returns>
        private SituationType InitializeType(string type)
        {
            // Null or empty gives All.
            if (string.IsNullOrEmpty(type))
            {
                return Pelco.Phoenix.Common.Model.SituationType.All;
            }

            // Only the part before the first slash is parsed, trimmed and case-insensitive, so "X
            // / Y" is read as X. Text that names no member gives CustomSituation; Enum.TryParse
            // also accepts a numeric string and returns that number as the enum value.
            if (!Enum.TryParse(type.Split('/')[0].Trim(), true, out SituationType serviceType))
            {
                serviceType = Pelco.Phoenix.Common.Model.SituationType.CustomSituation; //Use this if there is an issue or new situation type
            }

            return serviceType;
        }

        /// <summary>
        /// Map the string of service type to the enum used in the config tool.
        /// </summary>
        /// <param name="serviceType">service type to map</param>
        /// <returns>enum of the service type used in the tool</returns>
        private ServiceType GetServiceType(string serviceType)
        {
            // Matching is exact and case-sensitive; null, "device" in lower case or any other
            // unknown name falls to Device.
            switch (serviceType)
            {
                case "AccessPoint":
                    return ServiceType.AccessPoint;
                case "AlarmInput":
                    return ServiceType.AlarmInput;
                case "DataSource":
                    return ServiceType.DataSource;
                case "DataStorage":
                    return ServiceType.DataStorage;
                case "Device":
                    return ServiceType.Device;
                case "Monitor":
                    return ServiceType.Monitor;
                case "RelayOutput":
                    return ServiceType.RelayOutput;
                default:
                    return ServiceType.Device;
            }
        }

        /// <summary>
        /// Get the intervals from the snooze intervals string.
        /// </summary>
        /// <returns>list of existing intervals</returns>
        public List<int> GetSnoozeIntervals()
        {
            List<int> intervals = new List<int>();
            try
            {
                // Null or empty gives an empty list.
                if (!string.IsNullOrEmpty(SnoozeIntervals))
                {
                    foreach (string s in SnoozeIntervals.Split(','))
                    {
                        // Convert.ToInt32 accepts surrounding spaces, so "60, 300" gives 60 and
                        // 300, but throws on an empty or non-numeric piece or one too large for
                        // int. The catch then keeps the values parsed so far: "60,,300" and
                        // "60,abc,600" both give just 60.
                        intervals.Add(Convert.ToInt32(s));
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is only traced, not raised, so callers see a shorter list instead of
                // an error.
                Trace.WriteLine("Exception parsing snooze intervals: " + e.Message);
            }
            return intervals;
        }

        #endregion
    }
}
