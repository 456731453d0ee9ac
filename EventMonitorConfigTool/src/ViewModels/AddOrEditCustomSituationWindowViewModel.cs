using EventMonitorConfigTool.Converters;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Extensions.CollectionExtensions;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using VxSdkNet;


namespace EventMonitorConfigTool.ViewModels
{
	/// <summary>
	/// This class is used for adding and editing the Custom Situation.
	/// </summary>
	internal class AddOrEditCustomSituationWindowViewModel : CommonViewModelBase
	{
		private bool _isAckSelected;
		private bool _isBannerAckSelected;
		private bool _isBannerSelected;
		private bool _isDuplicate;
		private bool _isEditMode;
		private bool _isNoneSelected;
		private NotificationType _notificationType;
		private PropertyModel _selectedDevice;
		private int _selectedTime;
		private TimeUnits _selectedTimeUnit;
		private bool _shouldAllowSnooze;
		private bool _shouldAutoAck;
		private bool _shouldNotHideCellAlerts;
		private bool _shouldPlaySound;
		private CustomSituationModel _situation;
		private bool _useIntegrationId;
		private string _errorText;
		private string _nameErrorText;

		private string _originalSituationType = string.Empty;
		private string _situationName = string.Empty;
		private string _situationType = string.Empty;
		private string _headerEmphasisText;
		private string _headerText;

		/// <summary>
		/// Initializes a new instance of the AddOrEditCustomSituationWindowViewModel class.
		/// </summary>
		/// <param name="editSituation">The situation we are editing.</param>
		/// <param name="isDuplicate">Whether this situation is a duplicate.</param>
		public AddOrEditCustomSituationWindowViewModel(CustomSituationModel editSituation = null, bool isDuplicate = false)
		{
			IsDuplicate = isDuplicate;

			NotificationSelectedCommand = new RelayCommand(ExecuteNotificationSelectedCommand);
			// Save is disabled while an error message is showing. Editing the name or type clears
			// its message, which enables Save again.
			SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, window => string.IsNullOrEmpty(NameErrorText) && string.IsNullOrEmpty(ErrorText));

			LoadSituationSettings(editSituation);
			LoadNotificationSettings();
		}

		/// <summary>
		/// The list of device configurations.
		/// </summary>
		public ObservableCollection<PropertyModel> DeviceList { get; } = new ObservableCollection<PropertyModel>();

		/// <summary>
		/// Notification selected command.
		/// </summary>
		public RelayCommand NotificationSelectedCommand { get; }

		/// <summary>
		/// Save command.
		/// </summary>
		public RelayCommand<ICloseable> SaveCommand { get; }

		/// <summary>
		/// The <see cref="ISettingsService"/> instance.
		/// </summary>
		public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();

		/// <summary>
		/// The <see cref="IVxService"/> instance.
		/// </summary>
		public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

		/// <summary>
		/// SelectedDevice gets or sets the certain device.
		/// </summary>
		public PropertyModel SelectedDevice
		{
			get
			{
				return _selectedDevice;
			}
			set
			{
				Set(ref _selectedDevice, value);
			}
		}

		/// <summary>
		/// Gets or sets the notification type.
		/// </summary>
		public NotificationType Notification
		{
			get
			{
				return _notificationType;
			}
			set
			{
				Set(ref _notificationType, value);
			}
		}

		/// <summary>
		/// Gets the snooze options.
		/// </summary>
		public SelectionObservableCollection<TimeOptionModel> SnoozeOptions { get; } = new SelectionObservableCollection<TimeOptionModel>();

		/// <summary>
		/// Gets or sets the selected time unit.
		/// </summary>
		public TimeUnits SelectedTimeUnit
		{
			get
			{
				return _selectedTimeUnit;
			}
			set
			{
				Set(ref _selectedTimeUnit, value);
			}
		}

		/// <summary>
		/// Gets or sets the selected time.
		/// </summary>
		public int SelectedTime
		{
			get
			{
				return _selectedTime;
			}
			set
			{
				Set(ref _selectedTime, value);
			}
		}

		/// <summary>
		/// Gets or sets the situation.
		/// </summary>
		public CustomSituationModel Situation
		{
			get
			{
				return _situation;
			}
			set
			{
				Set(ref _situation, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether none is selected.
		/// </summary>
		public bool IsNoneSelected
		{
			get
			{
				return _isNoneSelected;
			}
			set
			{
				Set(ref _isNoneSelected, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the banner is selected.
		/// </summary>
		public bool IsBannerSelected
		{
			get
			{
				return _isBannerSelected;
			}
			set
			{
				Set(ref _isBannerSelected, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the banner ack is selected.
		/// </summary>
		public bool IsBannerAckSelected
		{
			get
			{
				return _isBannerAckSelected;
			}
			set
			{
				Set(ref _isBannerAckSelected, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the ack is selected.
		/// </summary>
		public bool IsAckSelected
		{
			get
			{
				return _isAckSelected;
			}
			set
			{
				Set(ref _isAckSelected, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether should allow snooze.
		/// </summary>
		public bool ShouldAllowSnooze
		{
			get
			{
				return _shouldAllowSnooze;
			}
			set
			{
				Set(ref _shouldAllowSnooze, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to play sound.
		/// </summary>
		public bool ShouldPlaySound
		{
			get
			{
				return _shouldPlaySound;
			}
			set
			{
				Set(ref _shouldPlaySound, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to should auto ack.
		/// </summary>
		public bool ShouldAutoAck
		{
			get
			{
				return _shouldAutoAck;
			}
			set
			{
				Set(ref _shouldAutoAck, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether should not hide cell alerts.
		/// </summary>
		public bool ShouldNotHideCellAlerts
		{
			get
			{
				return _shouldNotHideCellAlerts;
			}
			set
			{
				Set(ref _shouldNotHideCellAlerts, value);
			}
		}

		/// <summary>
		/// Gets or sets the header text.
		/// </summary>
		public string HeaderText
		{
			get
			{
				return _headerText;
			}
			set
			{
				Set(ref _headerText, value);
			}
		}

		/// <summary>
		/// Gets or sets the header emphasis.
		/// </summary>
		public string HeaderEmphasisText
		{
			get
			{
				return _headerEmphasisText;
			}
			set
			{
				Set(ref _headerEmphasisText, value);
			}
		}

		/// <summary>
		/// Gets or sets the error text.
		/// </summary>
		public string ErrorText
		{
			get
			{
				return _errorText;
			}
			set
			{
				Set(ref _errorText, value);
			}
		}

		/// <summary>
		/// Gets or sets the name error text.
		/// </summary>
		public string NameErrorText
		{
			get
			{
				return _nameErrorText;
			}
			set
			{
				Set(ref _nameErrorText, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to use integration.
		/// </summary>
		public bool UseIntegrationId
		{
			get
			{
				return _useIntegrationId;
			}
			set
			{
				Set(ref _useIntegrationId, value);
			}
		}

		/// <summary>
		/// Gets or sets the name of the situation.
		/// </summary>
		public string SituationName
		{
			get
			{
				return _situationName;
			}
			set
			{
				Set(ref _situationName, value);
				// Clears the name error as soon as the user types, so Save becomes available; the
				// name is checked again when saving.
				NameErrorText = string.Empty;
			}
		}

		/// <summary>
		/// Gets or sets the type of the situation.
		/// </summary>
		public string SituationType
		{
			get
			{
				return _situationType;
			}
			set
			{
				Set(ref _situationType, value);
				// Clears the type error on any change, so Save becomes available; the type is
				// checked again when saving.
				ErrorText = string.Empty;
			}
		}

		/// <summary>
		/// Gets the total seconds.
		/// </summary>
		public int TotalSeconds { get; private set; }


		/// <summary>
		/// Gets or sets a value indicating whether is in edit mode.
		/// </summary>
		public bool IsEditMode
		{
			get
			{
				return _isEditMode;
			}
			set
			{
				Set(ref _isEditMode, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether is a duplicate.
		/// </summary>
		public bool IsDuplicate
		{
			get
			{
				return _isDuplicate;
			}
			set
			{
				Set(ref _isDuplicate, value);
			}
		}

		/// <summary>
		/// Gets or sets the original situation type.
		/// </summary>
		public string OriginalSituationType
		{
			get
			{
				return _originalSituationType;
			}
			set
			{
				Set(ref _originalSituationType, value);
			}
		}

		private void ExecuteNotificationSelectedCommand()
		{
			LoadNotificationSettings();
		}
		/// <summary>
		/// Fills the device list, works out whether the dialog is creating, editing or duplicating,
		/// and sets the notification radio buttons from the stored flags. The device list must be
		/// filled before the stored source device is looked up in it.
		/// </summary>
		private void LoadSituationSettings(CustomSituationModel editSituation)
		{
			// "NONE" marks the entry meaning no source device; on save it is written back as a
			// null device id and name.
			PropertyModel defaultDevice = new PropertyModel("None", "NONE");
			SelectedDevice = defaultDevice;
			DeviceList.Add(defaultDevice);

			foreach (Device device in VxService.AllDevices)
			{
				DeviceList.Add(new PropertyModel(device.Name, device.Id));
			}

			IsEditMode = editSituation != null;

			if (IsEditMode == true)
			{
				HeaderText = IsDuplicate ? "Duplicate the Custom Situation" : "Edit the Custom Situation";
				HeaderEmphasisText = editSituation?.SituationType;

				// Edits a copy, so cancelling the dialog leaves the caller's situation unchanged.
				Situation = new CustomSituationModel(editSituation);

				SituationType = Situation?.SituationType;
				SituationName = Situation?.Name;
				UseIntegrationId = Situation?.SourceDeviceId?.ToUpper() == "USE_INTEGRATION_ID";

				if (IsDuplicate == true)
				{
					if (!string.IsNullOrEmpty(Situation?.SituationType))
					{
						// A duplicate shows its type without the "external/" prefix; the prefix is
						// added back on save, and the duplicate check in ValidateFields compares
						// against it.
						SituationType = Situation.SituationType.Replace("external/", string.Empty);
						OriginalSituationType = Situation.SituationType;
					}
				}

				// A stored device id that is not in the current device list is added as its own
				// entry, so saving does not silently change the source device. This is not done
				// when the integration id is in use.
				// No source device is stored as a null id, which is the None entry.
				PropertyModel selectedDevice = DeviceList.FirstOrDefault(dev => dev.Value == (Situation.SourceDeviceId ?? "NONE"));

				if (selectedDevice != null)
				{
					SelectedDevice = selectedDevice;
				}
				// Check for not using integration ID, but second case for legacy purposes.
				else if (UseIntegrationId == false)
				{
					PropertyModel otherDevice = new PropertyModel(Situation?.SourceDeviceId, Situation?.SourceDeviceId);
					DeviceList.Add(otherDevice);
					SelectedDevice = otherDevice;
				}
			}
			else
			{
				HeaderText = "Create a new Custom Situation";
				HeaderEmphasisText = null;

				// A new situation starts logged and with no auto-acknowledge time (-1).
				Situation = new CustomSituationModel(null, null, null)
				{
					Log = true,
					AutoAcknowledge = -1
				};

				SituationType = SettingsService.LocalSettings.DefaultSituationPrefix;

				// Makes sure the default prefix ends with a separator, so the user only has to
				// type the second section.
				if (!SettingsService.LocalSettings.DefaultSituationPrefix.EndsWith("/"))
				{
					SituationType += "/";
				}
			}

			// The snooze options must exist before the notification settings are loaded;
			// EnableSnoozeOptions selects items from this list.
			LoadTimeOptions();
			SetAutoAckValue(Situation.AutoAcknowledge);
			ShouldAllowSnooze = !string.IsNullOrEmpty(Situation.SnoozeIntervals);

			// Acknowledgement needs Notify as well. A stored situation with AckNeeded set but
			// Notify clear is loaded as None.
			if (Situation.AckNeeded == true && Situation.Notify == true)
			{
				if (Situation.DisplayBanner == true)
				{
					Notification = NotificationType.BannerRequiringAcknowledgement;
					IsBannerAckSelected = true;
				}
				else
				{
					Notification = NotificationType.Acknowledgement;
					IsAckSelected = true;
				}
			}
			else if (Situation.Notify == true)
			{
				Notification = NotificationType.Banner;
				IsBannerSelected = true;
			}
			else
			{
				Notification = NotificationType.None;
				IsNoneSelected = true;
			}
		}

		/// <summary>
		/// Runs when the dialog is built and again each time the notification radio button changes.
		/// It resets the dependent options from the stored Situation, not from earlier edits in the
		/// dialog.
		/// </summary>
		private void LoadNotificationSettings()
		{
			if (IsNoneSelected == true)
			{
				ShouldPlaySound = false;
				ShouldAutoAck = false;
				ShouldAllowSnooze = false;
				EnableSnoozeOptions(null);
				ShouldNotHideCellAlerts = false;
			}
			else if (IsBannerSelected == true)
			{
				ShouldPlaySound = Situation.Audible;
				// Banner-only mode always turns auto-acknowledge on.
				ShouldAutoAck = true;
				SetAutoAckValue(Situation.AutoAcknowledge);
				ShouldAllowSnooze = false;
				EnableSnoozeOptions(null);
				ShouldNotHideCellAlerts = Situation.ExpandBanner;
			}
			else if (IsBannerAckSelected == true)
			{
				ShouldPlaySound = Situation.Audible;
				ShouldAutoAck = Situation.AutoAcknowledge != -1;
				SetAutoAckValue(Situation.AutoAcknowledge);
				ShouldAllowSnooze = Situation.GetSnoozeIntervals().Count > 0;
				EnableSnoozeOptions(Situation.GetSnoozeIntervals());
				ShouldNotHideCellAlerts = Situation.ExpandBanner;
			}
			else if (IsAckSelected == true)
			{
				ShouldPlaySound = Situation.Audible;
				ShouldAutoAck = Situation.AutoAcknowledge != -1;
				SetAutoAckValue(Situation.AutoAcknowledge);
				ShouldAllowSnooze = false;
				EnableSnoozeOptions(null);
				ShouldNotHideCellAlerts = Situation.ExpandBanner;
			}
		}
		private void EnableSnoozeOptions(System.Collections.Generic.IList<int> options)
		{
			// A null list only clears every selection, which is how the notification modes without
			// snooze reset the checkboxes.
			if (options == null)
			{
				SnoozeOptions.ForEach(so => so.IsSelected = false);
				return;
			}

			// The intervals are read from Situation itself; the list passed in only decides
			// whether to clear or to select.
			EnableSnoozeOptions(null);
			System.Collections.Generic.List<int> intervals = Situation.GetSnoozeIntervals();
			// Selects each snooze option whose length in seconds appears in the situation's stored
			// intervals. The options are cleared first, so an interval that was deselected does
			// not stay selected.
			foreach (SelectionItem<TimeOptionModel> so in SnoozeOptions.Where(so => intervals.Any(si => si == so.Element.TotalSeconds)))
			{
				so.IsSelected = true;
			}
		}
		/// <summary>
		/// Converts the selected time and unit back to seconds. For example, 3 Minutes gives 180.
		/// An unknown unit gives -1, which the rest of this class reads as no auto-acknowledge.
		/// </summary>
		private int GetAutoAckValue()
		{
			switch (SelectedTimeUnit)
			{
			case TimeUnits.Seconds:
				return SelectedTime;
			case TimeUnits.Minutes:
				return SelectedTime * 60;
			case TimeUnits.Hours:
				return SelectedTime * 3600;
			case TimeUnits.Days:
				return SelectedTime * 86400;
			default:
				return -1;
			}
		}

		private void SetAutoAckValue(int autoAck)
		{
			// -1 means no auto-acknowledge time is stored; the editor then starts at 300 seconds,
			// which is shown as 5 Minutes rather than left empty.
			TotalSeconds = (autoAck == -1) ? 300 : autoAck;

			// Picks the largest unit that divides the total evenly, so the value round-trips
			// through GetAutoAckValue unchanged. For example, 7200 seconds is shown as 2 Hours and
			// 90 seconds as 90 Seconds. Zero matches the first test and is shown as 0 Days.
			if (TotalSeconds % 86400 == 0)
			{
				SelectedTime = TotalSeconds / 86400;
				SelectedTimeUnit = TimeUnits.Days;
			}
			else if (TotalSeconds % 3600 == 0)
			{
				SelectedTime = TotalSeconds / 3600;
				SelectedTimeUnit = TimeUnits.Hours;
			}
			else if (TotalSeconds % 60 == 0)
			{
				SelectedTime = TotalSeconds / 60;
				SelectedTimeUnit = TimeUnits.Minutes;
			}
			else
			{
				SelectedTime = TotalSeconds;
				SelectedTimeUnit = TimeUnits.Seconds;
			}
		}

		private void LoadTimeOptions()
		{
			SnoozeOptions.Clear();

			SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(1, 0)));
			SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(5, 0)));
			SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(15, 0)));
			SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(30, 0)));
			SnoozeOptions.Add(new SelectionItem<TimeOptionModel>(new TimeOptionModel(60, 0)));
		}

		/// <summary>
		/// Sets at most one message per field, and the last failing check wins. The empty-type
		/// check therefore overrides the separator and duplicate messages. The type is checked only
		/// when creating or duplicating, because an edited situation keeps its type.
		/// </summary>
		private void ValidateFields()
		{
			NameErrorText = string.Empty;
			ErrorText = string.Empty;

			if (IsEditMode == false || IsDuplicate == true)
			{
				// The type must be exactly two sections joined by one "/", with no spaces. Each
				// section must be non-empty, at most 64 characters, and match ValidNamePattern.
				int slashCount = SituationType.Count(p => p == '/');

				if (slashCount > 1)
				{
					ErrorText = "The situation type may only contain one separator (/).";
				}
				else if (slashCount == 0)
				{
					ErrorText = "The situation type must contain a separator (/).";
				}
				else if (SituationType.Contains(' '))
				{
					ErrorText = "The situation type may not contain spaces.";
				}
				else
				{
					string[] sections = SituationType.Split('/');
					foreach (string section in sections)
					{
						if (string.IsNullOrEmpty(section))
						{
							ErrorText = "Invalid situation type format.";
						}
						else if (section.Length > 64)
						{
							ErrorText = "Each situation type section is limited to 64 characters.";
						}
						else if (!Constants.ValidNamePattern.IsMatch(section))
						{
							ErrorText = "Disallowed characters included.";
						}
					}
				}

				// Stored types carry the "external/" prefix, so the entered type is compared with
				// the prefix added, ignoring case.
				if (SettingsService.CustomSituationList.Any(sit => sit.SituationType.ToLowerInvariant() == ("external/" + SituationType.ToLowerInvariant())))
				{
					ErrorText = "This situation type is already in use.";
				}

				if (string.IsNullOrEmpty(SituationType))
				{
					ErrorText = "The situation type can not be empty.";
				}
			}

			if (string.IsNullOrWhiteSpace(SituationName) == false)
			{
				if (!Constants.ValidNamePattern.IsMatch(SituationName))
				{
					NameErrorText = "Disallowed characters included.";
				}
			}

			if (string.IsNullOrWhiteSpace(SituationName))
			{
				NameErrorText = "The situation name can not be empty.";
			}
		}

		/// <summary>
		/// Fields are validated before anything is written. Any error leaves both Situation and the
		/// window open and unchanged.
		/// </summary>
		private void ExecuteSaveCommand(ICloseable window)
		{
			if (window == null)
			{
				return;
			}

			ValidateFields();

			if (string.IsNullOrEmpty(NameErrorText) == false || string.IsNullOrEmpty(ErrorText) == false)
			{
				return;
			}

			if (IsEditMode == false || IsDuplicate == true)
			{
				// Removes any "external/" the user typed before adding it once, so the prefix
				// never appears twice.
				if (SituationType.Contains("external/"))
				{
					SituationType = SituationType.Replace("external/", string.Empty);
				}

				SituationType = "external/" + SituationType;
				Situation.SituationType = SituationType;
			}

			Situation.Name = SituationName;

			if (IsNoneSelected)
			{
				Situation.SnoozeIntervals = string.Empty;
				Situation.AckNeeded = false;
				Situation.Notify = false;
				Situation.AutoAcknowledge = -1;
				Situation.ExpandBanner = false;
				Situation.DisplayBanner = false;
				Situation.Audible = false;
			}
			else if (IsBannerSelected)
			{
				Situation.SnoozeIntervals = string.Empty;
				Situation.AckNeeded = false;
				Situation.Notify = true;
				Situation.AutoAcknowledge = GetAutoAckValue();
				Situation.ExpandBanner = ShouldNotHideCellAlerts;
				Situation.DisplayBanner = true;
				Situation.Audible = ShouldPlaySound;
			}
			else if (IsBannerAckSelected)
			{
				// The selected snooze lengths are stored as a comma-separated list of seconds. For
				// example, 5 and 15 minutes give "300,900".
				System.Collections.Generic.List<int> intervals = SnoozeOptions.Where(so => so.IsSelected == true).Select(si => (int)si.Element.TotalSeconds).ToList();

				Situation.SnoozeIntervals = ShouldAllowSnooze ? string.Join(",", intervals) : string.Empty;
				Situation.AckNeeded = true;
				Situation.Notify = true;
				Situation.AutoAcknowledge = ShouldAutoAck ? GetAutoAckValue() : -1;
				Situation.ExpandBanner = ShouldNotHideCellAlerts;
				Situation.DisplayBanner = true;
				Situation.Audible = ShouldPlaySound;
			}
			else if (IsAckSelected)
			{
				Situation.SnoozeIntervals = string.Empty;
				Situation.AckNeeded = true;
				Situation.Notify = true;
				Situation.AutoAcknowledge = ShouldAutoAck ? GetAutoAckValue() : -1;
				Situation.ExpandBanner = ShouldNotHideCellAlerts;
				Situation.DisplayBanner = false;
				Situation.Audible = ShouldPlaySound;
			}

			// The integration id takes priority over the selected device.
			if (UseIntegrationId == true)
			{
				Situation.SourceDeviceId = "USE_INTEGRATION_ID";
				Situation.SourceDeviceName = "[Integration ID]";
			}
			else if (SelectedDevice != null && SelectedDevice.Value == "NONE")
			{
				Situation.SourceDeviceId = null;
				Situation.SourceDeviceName = null;
			}
			else if (SelectedDevice != null && SelectedDevice.Value != Situation.SourceDeviceId)
			{
				Situation.SourceDeviceId = SelectedDevice.Value;
				Situation.SourceDeviceName = SelectedDevice.Key;
			}

			window.DialogResult = true;
			window.Close();
		}
	}
}
