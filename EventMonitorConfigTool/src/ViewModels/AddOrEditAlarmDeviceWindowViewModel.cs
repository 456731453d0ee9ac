/*
 * Runs a modal window that either edits one alarm device's name and IP or, in add mode, walks
 * through a four-page wizard that builds a new device with one alarm per input plus matching On
 * and Off custom situations. Next and Back move DialogIndex. ValidateFields checks only the fields
 * of the current page, and Save validates once more before writing into AlarmDevice. In add mode a
 * PropertyChanged handler on this object and on both wizard settings models rebuilds the type and
 * name previews through ApplyFilters. Save fills AlarmDevice.Alarms and CustomSituationList and
 * closes the window with a true result; this class does not store them anywhere else.
 */
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.Windows;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.Services.ModalDialog;
using Pelco.Phoenix.Common.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using VxSdkNet;

namespace EventMonitorConfigTool.ViewModels
{
	/// <summary>
	/// Wizard used to add or edit an alarm device. DialogIndex selects the page: 0 device, 1 alarm
	/// naming, 2 On situation, 3 Off situation. Edit mode uses only the device page.
	/// </summary>
	internal class AddOrEditAlarmDeviceWindowViewModel : CommonViewModelBase
	{
		/// <summary>
		/// Optional override; when empty, each created alarm keeps the BitMask that AlarmModel
		/// gives it.
		/// </summary>
		private string _alarmBitMask;
		private AlarmDeviceModel _alarmDevice;
		private string _alarmRegisterAddress;
		/// <summary>
		/// Number of the first generated input alarm; each later alarm counts up by one from it.
		/// </summary>
		private int _alarmStartNumber;
		private string _deviceIp;
		private string _deviceName;
		private int _dialogIndex;
		private string _errorText;
		private string _headerEmphasisText;
		private string _headerText;
		private bool _isAddDeviceOfflineAlarmEnabled;
		private bool _isEditMode;
		private string _nameErrorText;
		private CustomSituationModel _offSituation;
		private CustomSituationModel _onSituation;
		private bool _showBackButton;
		private bool _showNextButton;
		/// <summary>
		/// When true, the preview handler hides Next, and Save finishes on the device page without
		/// creating alarms.
		/// </summary>
		private bool _skipAlarmWizard;
		/// <summary>
		/// These strings start empty because the preview handler first runs when AlarmStartNumber
		/// is set, before the templates are assigned, and ApplyFilters calls Replace on them.
		/// </summary>
		private string _alarmName = string.Empty;
		private string _alarmNamePreview = string.Empty;
		/// <summary>
		/// One command list per state, shared by every situation that Save generates for that
		/// state.
		/// </summary>
		private ObservableCollection<CommandModel> _offCommands = new ObservableCollection<CommandModel>();
		private ObservableCollection<CommandModel> _onCommands = new ObservableCollection<CommandModel>();
		/// <summary>
		/// In add mode these stay empty, so only existing devices with an empty IP or empty name
		/// are left out of the duplicate checks.
		/// </summary>
		private string _originalDeviceIp = string.Empty;
		private string _originalDeviceName = string.Empty;
		private string _situationNameOff = string.Empty;
		private string _situationNameOn = string.Empty;
		private string _situationTypeOff = string.Empty;
		private string _situationTypeOn = string.Empty;
		/// <summary>
		/// Hold the per-state property toggles and previews; CreateSituation also writes the raw
		/// templates into them during Save.
		/// </summary>
		private AlarmWizardSettingsModel _wizardSettingsOffModel = new AlarmWizardSettingsModel();
		private AlarmWizardSettingsModel _wizardSettingsOnModel = new AlarmWizardSettingsModel();

		/// <summary>
		/// A null argument selects add mode; any device selects edit mode on a copy of it.
		/// </summary>
		public AddOrEditAlarmDeviceWindowViewModel(AlarmDeviceModel editAlarmDevice = null)
		{
			EditCommandCommand = new RelayCommand(ExecuteEditCommandCommand);
			NotificationSelectedCommand = new RelayCommand(ExecuteNotificationSelectedCommand);
			// Save and Next stay disabled while either error text is set. The property setters
			// clear these texts when the user changes the matching field.
			SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, window => string.IsNullOrEmpty(NameErrorText) && string.IsNullOrEmpty(ErrorText));
			NextCommand = new RelayCommand(ExecuteNextCommand, () => string.IsNullOrEmpty(NameErrorText) && string.IsNullOrEmpty(ErrorText));
			BackCommand = new RelayCommand(ExecuteBackCommand);

			LoadSettings(editAlarmDevice);
		}

		/// <summary>
		/// Filled only in add mode: a "None" entry first, then every device the VX service reports.
		/// </summary>
		public ObservableCollection<PropertyModel> DeviceList { get; } = new ObservableCollection<PropertyModel>();
		/// <summary>
		/// Starts empty for each window; Save appends the generated situations here in pairs, Off
		/// before On.
		/// </summary>
		public ObservableCollection<CustomSituationModel> CustomSituationList { get; } = new ObservableCollection<CustomSituationModel>();

		public RelayCommand EditCommandCommand { get; }
		public RelayCommand NotificationSelectedCommand { get; }
		public RelayCommand<ICloseable> SaveCommand { get; }
		public RelayCommand NextCommand { get; }
		public RelayCommand BackCommand { get; }

		/// <summary>
		/// The service properties are resolved from the locator on every access; nothing is cached.
		/// </summary>
		public static IModalDialogService DialogService => ServiceLocator.Current.GetInstance<IModalDialogService>();

		public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();

		public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

		public AlarmDeviceModel AlarmDevice
		{
			get { return _alarmDevice; }
			set { Set(ref _alarmDevice, value); }
		}

		/// <summary>
		/// Template for alarm names. It may use {num} and {device}; Save leaves any {alarm} in it
		/// unreplaced.
		/// </summary>
		public string AlarmName
		{
			get { return _alarmName; }
			set
			{
				Set(ref _alarmName, value);
				NameErrorText = string.Empty;
			}
		}

		/// <summary>
		/// Written only by the preview handler. ValidateFields checks this expanded preview, not
		/// the raw AlarmName, against the name pattern.
		/// </summary>
		public string AlarmNamePreview
		{
			get { return _alarmNamePreview; }
			set { Set(ref _alarmNamePreview, value); }
		}

		public int AlarmStartNumber
		{
			get { return _alarmStartNumber; }
			set { Set(ref _alarmStartNumber, value); }
		}

		public string AlarmRegisterAddress
		{
			get { return _alarmRegisterAddress; }
			set { Set(ref _alarmRegisterAddress, value); }
		}

		public string AlarmBitMask
		{
			get { return _alarmBitMask; }
			set { Set(ref _alarmBitMask, value); }
		}

		public string HeaderText
		{
			get { return _headerText; }
			set { Set(ref _headerText, value); }
		}

		/// <summary>
		/// Edited apart from AlarmDevice and copied into it only by Save, so closing the window
		/// without saving leaves the model as it was.
		/// </summary>
		public string DeviceName
		{
			get { return _deviceName; }
			set
			{
				Set(ref _deviceName, value);
				NameErrorText = string.Empty;
			}
		}

		/// <summary>
		/// ValidateFields may replace this with the normalized form that IPAddress produces.
		/// </summary>
		public string DeviceIp
		{
			get { return _deviceIp; }
			set
			{
				Set(ref _deviceIp, value);
				ErrorText = string.Empty;
			}
		}

		/// <summary>
		/// The On and Off situation type and name templates; the type templates are flattened and
		/// prefixed with "external/" when expanded, the name templates are not.
		/// </summary>
		public string SituationNameOn
		{
			get { return _situationNameOn; }
			set
			{
				Set(ref _situationNameOn, value);
				NameErrorText = string.Empty;
			}
		}

		public string SituationTypeOn
		{
			get { return _situationTypeOn; }
			set
			{
				Set(ref _situationTypeOn, value);
				ErrorText = string.Empty;
			}
		}

		public string SituationNameOff
		{
			get { return _situationNameOff; }
			set
			{
				Set(ref _situationNameOff, value);
				NameErrorText = string.Empty;
			}
		}

		public string SituationTypeOff
		{
			get { return _situationTypeOff; }
			set
			{
				Set(ref _situationTypeOff, value);
				ErrorText = string.Empty;
			}
		}

		public string HeaderEmphasisText
		{
			get { return _headerEmphasisText; }
			set { Set(ref _headerEmphasisText, value); }
		}

		/// <summary>
		/// Nothing here clamps the value. It stays within 0 to 3 only because Next is hidden on
		/// page 3 and Back on page 0.
		/// </summary>
		public int DialogIndex
		{
			get { return _dialogIndex; }
			set { Set(ref _dialogIndex, value); }
		}

		/// <summary>
		/// NameErrorText carries name problems; ErrorText carries IP and situation type problems.
		/// Both gate Save and Next.
		/// </summary>
		public string NameErrorText
		{
			get { return _nameErrorText; }
			set { Set(ref _nameErrorText, value); }
		}

		public string ErrorText
		{
			get { return _errorText; }
			set { Set(ref _errorText, value); }
		}

		public bool SkipAlarmWizard
		{
			get { return _skipAlarmWizard; }
			set { Set(ref _skipAlarmWizard, value); }
		}

		public bool ShowNextButton
		{
			get { return _showNextButton; }
			set { Set(ref _showNextButton, value); }
		}

		public bool ShowBackButton
		{
			get { return _showBackButton; }
			set { Set(ref _showBackButton, value); }
		}

		public bool IsEditMode
		{
			get { return _isEditMode; }
			set { Set(ref _isEditMode, value); }
		}

		/// <summary>
		/// When set, Save adds one extra status alarm with offline and online situations besides
		/// the input alarms.
		/// </summary>
		public bool IsAddDeviceOfflineAlarmEnabled
		{
			get { return _isAddDeviceOfflineAlarmEnabled; }
			set { Set(ref _isAddDeviceOfflineAlarmEnabled, value); }
		}

		/// <summary>
		/// In add mode the preview handler subscribes to the instance held at load time; assigning
		/// a new instance here does not move that subscription.
		/// </summary>
		public AlarmWizardSettingsModel WizardSettingsOnModel
		{
			get { return _wizardSettingsOnModel; }
			set { Set(ref _wizardSettingsOnModel, value); }
		}

		public AlarmWizardSettingsModel WizardSettingsOffModel
		{
			get { return _wizardSettingsOffModel; }
			set { Set(ref _wizardSettingsOffModel, value); }
		}

		/// <summary>
		/// Templates whose notification settings are copied into every generated On or Off custom
		/// situation.
		/// </summary>
		public CustomSituationModel OnSituation
		{
			get { return _onSituation; }
			set { Set(ref _onSituation, value); }
		}

		public CustomSituationModel OffSituation
		{
			get { return _offSituation; }
			set { Set(ref _offSituation, value); }
		}

		/// <summary>
		/// Replaced as a whole by the command editor; CreateSituation hands the current instance to
		/// every situation it builds.
		/// </summary>
		public ObservableCollection<CommandModel> OnCommands
		{
			get { return _onCommands; }
			set { Set(ref _onCommands, value); }
		}

		public ObservableCollection<CommandModel> OffCommands
		{
			get { return _offCommands; }
			set { Set(ref _offCommands, value); }
		}

		/// <summary>
		/// Opens the command editor on the list for the current page, and only a confirmed dialog
		/// replaces that list.
		/// </summary>
		private void ExecuteEditCommandCommand()
		{
			// Page 2 edits the On commands; any other page edits the Off commands.
			EditCommandsWindowViewModel viewModel = new EditCommandsWindowViewModel(DialogIndex == 2 ? OnCommands : OffCommands, "", "Situation");
			EditCommandsWindow editCommandsWindow = new EditCommandsWindow
			{
				DataContext = viewModel,
				Owner = Application.Current.MainWindow
			};

			// Returns unless the dialog was confirmed; a null result counts as not confirmed.
			if (DialogService.ShowModalDialog(editCommandsWindow) != true)
			{
				return;
			}

			if (DialogIndex == 2)
			{
				OnCommands = viewModel.Commands;
				NotifyPropertyChanged("OnCommands");
				return;
			}

			OffCommands = viewModel.Commands;
			NotifyPropertyChanged("OffCommands");
		}

		/// <summary>
		/// Page 2 reloads the On template's notification settings; any other page reloads the Off
		/// template's.
		/// </summary>
		private void ExecuteNotificationSelectedCommand()
		{
			(DialogIndex == 2 ? OnSituation : OffSituation).LoadNotificationSettings();
		}

		/// <summary>
		/// Registered only in add mode. It refreshes every preview whenever one of the naming
		/// inputs changes.
		/// </summary>
		private void AddOrEditAlarmDeviceWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// This property only toggles Next and does not change any preview.
			if (e.PropertyName == "SkipAlarmWizard")
			{
				ShowNextButton = !SkipAlarmWizard;
				return;
			}

			// Every other property change, including those raised by the two settings models, is
			// ignored here.
			if (e.PropertyName != "DeviceName" && e.PropertyName != "AlarmName" && e.PropertyName != "AlarmNamePreview" && e.PropertyName != "AlarmStartNumber"
				&& e.PropertyName != "SituationTypeOn" && e.PropertyName != "SituationTypeOff" && e.PropertyName != "SituationNameOn" && e.PropertyName != "SituationNameOff")
			{
				return;
			}

			// Type previews are flattened and prefixed exactly as CreateSituation builds real
			// types, so validation checks the same strings Save will produce; name previews keep
			// spaces and case.
			WizardSettingsOnModel.SituationTypePreview = "external/" + ApplyFilters(SituationTypeOn, true);
			WizardSettingsOffModel.SituationTypePreview = "external/" + ApplyFilters(SituationTypeOff, true);
			WizardSettingsOnModel.SituationNamePreview = ApplyFilters(SituationNameOn);
			WizardSettingsOffModel.SituationNamePreview = ApplyFilters(SituationNameOff);

			// When the alarm name itself is changing, {alarm} is not substituted into the alarm
			// preview, so the preview cannot refer to itself.
			bool allowAlarmName = e.PropertyName != "AlarmName" && e.PropertyName != "AlarmNamePreview";
			AlarmNamePreview = ApplyFilters(AlarmName, false, allowAlarmName);
		}

		/// <summary>
		/// Replaces {num}, {device} and {alarm}. flatten turns spaces into underscores and
		/// lowercases the text for situation types. A negative alarmNumber means AlarmStartNumber.
		/// Example: "{device}_{alarm}_on" with device "Front Door", alarm "Alarm {num}" and number
		/// 3 becomes "front_door_alarm_3_on".
		/// </summary>
		private string ApplyFilters(string text, bool flatten = false, bool allowAlarmName = true, int alarmNumber = -1)
		{
			// With the default alarmNumber of -1 and AlarmStartNumber 1, number is "1".
			string number = alarmNumber < 0 ? AlarmStartNumber.ToString() : alarmNumber.ToString();
			// DeviceName must be non-null here, which is why LoadSettings sets it to an empty
			// string before attaching the handlers.
			string device = flatten ? DeviceName.Replace(' ', '_').ToLowerInvariant() : DeviceName;

			if (!allowAlarmName)
			{
				return text.Replace("{num}", number).Replace("{device}", device);
			}

			// The alarm name's own {num} and {device} are expanded first. {alarm} is replaced last
			// in the text, so nothing inserted from the alarm name is substituted again.
			string alarm = AlarmName.Replace("{num}", number).Replace("{device}", device);
			alarm = flatten ? alarm.Replace(' ', '_').ToLowerInvariant() : alarm;

			return text.Replace("{num}", number).Replace("{device}", device).Replace("{alarm}", alarm);
		}

		/// <summary>
		/// Sets up either edit mode, which only copies the device and remembers its original
		/// identity, or add mode, which fills the lists, attaches the preview handlers and assigns
		/// the default templates.
		/// </summary>
		private void LoadSettings(AlarmDeviceModel editAlarmDevice)
		{
			IsEditMode = editAlarmDevice != null;

			if (IsEditMode)
			{
				HeaderText = "Edit the Alarm Device";
				// The header falls back to the IP when the device has no name.
				HeaderEmphasisText = string.IsNullOrEmpty(editAlarmDevice.DeviceName) ? editAlarmDevice.DeviceIp : editAlarmDevice.DeviceName;
				// Edits a copy that has no alarms. The originals are kept so that validation does
				// not flag the device's own IP or name as duplicates.
				AlarmDevice = new AlarmDeviceModel(editAlarmDevice);
				// No preview handlers are attached in edit mode, so these assignments only fill
				// the fields and clear the error texts.
				DeviceName = AlarmDevice.DeviceName;
				DeviceIp = AlarmDevice.DeviceIp;
				_originalDeviceIp = editAlarmDevice.DeviceIp;
				_originalDeviceName = editAlarmDevice.DeviceName;
				return;
			}

			// The same "None" instance is the default device for both states and the first entry
			// in DeviceList.
			PropertyModel noDevice = new PropertyModel("None", "NONE");
			WizardSettingsOnModel.SelectedDevice = noDevice;
			WizardSettingsOffModel.SelectedDevice = noDevice;
			DeviceList.Add(noDevice);

			foreach (Device device in VxService.AllDevices)
			{
				DeviceList.Add(new PropertyModel(device.Name, device.Id));
			}

			HeaderText = "Create a new Alarm Device";
			HeaderEmphasisText = null;
			AlarmDevice = new AlarmDeviceModel();
			// Empty templates for the On and Off notification settings, edited on pages 2 and 3.
			OnSituation = new CustomSituationModel(null, null, null);
			OffSituation = new CustomSituationModel(null, null, null);
			ShowNextButton = true;
			// Set before the handlers are attached, so these assignments do not trigger a preview
			// pass.
			DeviceName = string.Empty;
			DeviceIp = string.Empty;

			// The handlers are attached before the defaults below are set, so setting those
			// defaults fills in the previews.
			PropertyChanged += AddOrEditAlarmDeviceWindowViewModel_PropertyChanged;
			WizardSettingsOnModel.PropertyChanged += AddOrEditAlarmDeviceWindowViewModel_PropertyChanged;
			WizardSettingsOffModel.PropertyChanged += AddOrEditAlarmDeviceWindowViewModel_PropertyChanged;

			// The first handler pass runs here with AlarmName still empty; the next line fills the
			// alarm preview.
			AlarmStartNumber = 1;
			AlarmName = "Alarm {num}";

			// The prefix always ends with exactly one "/" before the template; no second separator
			// is added when it already has one.
			bool prefixHasSeparator = SettingsService.LocalSettings.DefaultSituationPrefix.EndsWith("/");
			// For a prefix of "ems" or "ems/", the On template becomes "ems/{device}_{alarm}_on".
			SituationTypeOn = SettingsService.LocalSettings.DefaultSituationPrefix + (prefixHasSeparator ? "" : "/") + "{device}_{alarm}_on";
			SituationTypeOff = SettingsService.LocalSettings.DefaultSituationPrefix + (prefixHasSeparator ? "" : "/") + "{device}_{alarm}_off";
			SituationNameOn = "{device} - {alarm} On";
			SituationNameOff = "{device} - {alarm} Off";
		}

		/// <summary>
		/// Advances one page after the current page passes validation; page 3 is never validated
		/// here, because Save handles it.
		/// </summary>
		private void ExecuteNextCommand()
		{
			// The device page and the On page block on either error; the alarm naming page checks
			// only the name error.
			if (DialogIndex == 0 || DialogIndex == 2)
			{
				ValidateFields();

				if (!string.IsNullOrEmpty(NameErrorText) || !string.IsNullOrEmpty(ErrorText))
				{
					return;
				}
			}

			if (DialogIndex == 1)
			{
				ValidateFields();

				if (!string.IsNullOrEmpty(NameErrorText))
				{
					return;
				}
			}

			// Moves 0 to 1 to 2 to 3; Next is hidden on page 3, so the index cannot go past it.
			DialogIndex++;
			// Page 3 is the last page, so Next is hidden there and only Save can finish the
			// wizard.
			ShowNextButton = DialogIndex != 3;
			ShowBackButton = true;

			switch (DialogIndex)
			{
				case 1:
					HeaderText = "Configure New Alarms";
					break;
				case 2:
					HeaderText = "Configure Settings for New Alarms";
					HeaderEmphasisText = "On State";
					break;
				case 3:
					HeaderText = "Configure Settings for New Alarms";
					HeaderEmphasisText = "Off State";
					break;
			}
		}

		/// <summary>
		/// Goes back one page with no validation. Both error texts are cleared so that Next and
		/// Save are enabled again on the earlier page.
		/// </summary>
		private void ExecuteBackCommand()
		{
			// Back is hidden on page 0, so the index does not go below 0.
			DialogIndex--;
			ShowBackButton = DialogIndex != 0;
			ShowNextButton = true;
			NameErrorText = string.Empty;
			ErrorText = string.Empty;

			switch (DialogIndex)
			{
				case 0:
					HeaderText = "Create a new Alarm Device";
					HeaderEmphasisText = string.Empty;
					break;
				case 1:
					HeaderText = "Configure New Alarms";
					HeaderEmphasisText = string.Empty;
					break;
				case 2:
					HeaderText = "Configure Settings for New Alarms";
					HeaderEmphasisText = "On State";
					break;
			}
		}

		/// <summary>
		/// Validates the current page, then writes the name and IP into AlarmDevice. In add mode
		/// without skipping, it also builds the status alarm, one alarm per input, and their custom
		/// situations before closing.
		/// </summary>
		private void ExecuteSaveCommand(ICloseable window)
		{
			// Without a window there is nothing to close, so nothing is validated or saved.
			if (window == null)
			{
				return;
			}

			// Only the current page is checked: the device page in edit mode or when skipping, and
			// the Off page at the end of the wizard. Earlier pages were checked when Next left
			// them.
			ValidateFields();

			if (!string.IsNullOrEmpty(NameErrorText) || !string.IsNullOrEmpty(ErrorText))
			{
				return;
			}

			AlarmDevice.DeviceName = DeviceName;
			AlarmDevice.DeviceIp = DeviceIp;

			// Edit mode and skipping the wizard save only the device name and IP, with no alarms
			// or situations created.
			if (SkipAlarmWizard || IsEditMode)
			{
				window.DialogResult = true;
				window.Close();
				return;
			}

			// A new collection, so the alarms built below are the only alarms the new device has.
			AlarmDevice.Alarms = new ObservableCollection<AlarmModel>();

			if (IsAddDeviceOfflineAlarmEnabled)
			{
				// The status alarm uses number 0 and the same bit mask and register address
				// overrides as the input alarms.
				AlarmModel statusAlarm = new AlarmModel(true)
				{
					Name = DeviceName + " Online/Offline Status",
					Number = 0,
					SourceDeviceId = "USE_INTEGRATION_ID",
					SourceDeviceName = "[Integration ID]"
				};

				if (!string.IsNullOrEmpty(AlarmBitMask))
				{
					statusAlarm.BitMask = AlarmBitMask;
				}

				if (!string.IsNullOrEmpty(AlarmRegisterAddress))
				{
					statusAlarm.RegisterAddress = AlarmRegisterAddress;
				}

				// These types always sit under "external/ems/", whatever the default prefix is.
				// State 0 is offline and state 1 is online; device "Front Door" gives
				// "external/ems/front_door_device_offline", the same flattening that
				// AlarmDeviceModel uses.
				statusAlarm.OffSituation = new SituationModel(0) { Type = "external/ems/" + DeviceName.Replace(' ', '_').ToLowerInvariant() + "_device_offline" };
				statusAlarm.OnSituation = new SituationModel(1) { Type = "external/ems/" + DeviceName.Replace(' ', '_').ToLowerInvariant() + "_device_online" };

				// These situations are built directly from the name and type and do not copy the
				// On or Off notification templates.
				CustomSituationModel offlineSituation = new CustomSituationModel(DeviceName + " - Device Offline", statusAlarm.OffSituation.Type, null)
				{
					SourceDeviceId = "USE_INTEGRATION_ID",
					SourceDeviceName = "[Integration ID]"
				};
				CustomSituationModel onlineSituation = new CustomSituationModel(DeviceName + " - Device Online", statusAlarm.OnSituation.Type, null)
				{
					SourceDeviceId = "USE_INTEGRATION_ID",
					SourceDeviceName = "[Integration ID]"
				};

				CustomSituationList.Add(offlineSituation);
				CustomSituationList.Add(onlineSituation);
				AlarmDevice.Alarms.Add(statusAlarm);
			}

			// For example, NumberInputs "4" with start number 1 creates alarms 1 to 4 and eight
			// custom situations, plus two more when the status alarm is enabled.
			int alarmNumber = AlarmStartNumber;
			int numberInputs;

			// If NumberInputs does not parse as an integer, no input alarms are created and the
			// dialog still closes with success.
			if (int.TryParse(AlarmDevice.NumberInputs, out numberInputs))
			{
				for (int i = 0; i < numberInputs; i++)
				{
					AlarmModel alarm = new AlarmModel(false)
					{
						Name = ApplyFilters(AlarmName, false, false, alarmNumber),
						Number = alarmNumber,
						SourceDeviceId = "USE_INTEGRATION_ID",
						SourceDeviceName = "[Integration ID]"
					};

					if (!string.IsNullOrEmpty(AlarmBitMask))
					{
						alarm.BitMask = AlarmBitMask;
					}

					if (!string.IsNullOrEmpty(AlarmRegisterAddress))
					{
						alarm.RegisterAddress = AlarmRegisterAddress;
					}

					// The Off situation has to be built first. CreateSituation also writes the
					// type and name templates into the wizard settings, which
					// CreateCustomSituation then reads.
					alarm.OffSituation = CreateSituation(0, alarmNumber, alarm.Name);
					alarm.OnSituation = CreateSituation(1, alarmNumber, alarm.Name);

					// Each situation is built from the settings model for its state, and the list
					// gets Off before On for every alarm.
					CustomSituationList.Add(CreateCustomSituation(alarm.OffSituation, WizardSettingsOffModel, alarmNumber, alarm.Name));
					CustomSituationList.Add(CreateCustomSituation(alarm.OnSituation, WizardSettingsOnModel, alarmNumber, alarm.Name));
					AlarmDevice.Alarms.Add(alarm);

					alarmNumber++;
				}
			}

			window.DialogResult = true;
			window.Close();
		}

		/// <summary>
		/// Builds one alarm state's situation, with state 0 for Off and 1 for On. It also records
		/// that state's templates in its settings model, and the type it builds matches what
		/// ValidateFields checked for duplicates.
		/// </summary>
		private SituationModel CreateSituation(int alarmState, int alarmNumber, string alarmName)
		{
			SituationModel situation = new SituationModel(alarmState);
			AlarmWizardSettingsModel wizardSettings = alarmState == 0 ? WizardSettingsOffModel : WizardSettingsOnModel;

			wizardSettings.SituationType = alarmState == 0 ? SituationTypeOff : SituationTypeOn;
			wizardSettings.SituationName = alarmState == 0 ? SituationNameOff : SituationNameOn;

			// The alarm name passed in is already expanded, so flattening it here gives the same
			// result as ApplyFilters: template "ems/{device}_{alarm}_on" with device "Front Door"
			// and alarm "Alarm 3" gives "external/ems/front_door_alarm_3_on".
			situation.Type = "external/" + wizardSettings.SituationType
				.Replace("{num}", alarmNumber.ToString())
				.Replace("{device}", DeviceName.Replace(' ', '_').ToLowerInvariant())
				.Replace("{alarm}", alarmName.Replace(' ', '_').ToLowerInvariant());
			// Every generated alarm shares the same command collection instance for a given state.
			situation.Commands = alarmState == 0 ? OffCommands : OnCommands;

			// Properties is created on first need. Enabled toggles append in this order:
			// input_number, input_state, device_ip, device_type. For example, alarm 3 Off gives
			// input_number "3" and input_state "Off".
			if (wizardSettings.IsAddDeviceInputNumberPropertyEnabled)
			{
				if (situation.Properties == null)
				{
					situation.Properties = new ObservableCollection<PropertyModel>();
				}

				situation.Properties.Add(new PropertyModel("input_number", alarmNumber.ToString()));
			}

			if (wizardSettings.IsAddDeviceInputStatePropertyEnabled)
			{
				if (situation.Properties == null)
				{
					situation.Properties = new ObservableCollection<PropertyModel>();
				}

				situation.Properties.Add(new PropertyModel("input_state", alarmState == 0 ? "Off" : "On"));
			}

			if (wizardSettings.IsAddDeviceIpPropertyEnabled)
			{
				if (situation.Properties == null)
				{
					situation.Properties = new ObservableCollection<PropertyModel>();
				}

				situation.Properties.Add(new PropertyModel("device_ip", DeviceIp));
			}

			if (wizardSettings.IsAddDeviceTypePropertyEnabled)
			{
				if (situation.Properties == null)
				{
					situation.Properties = new ObservableCollection<PropertyModel>();
				}

				// Uses the display casing, so Advantech "adam-6051" is stored as "ADAM-6051";
				// other types pass through unchanged.
				situation.Properties.Add(new PropertyModel("device_type", AlarmDevice.GetDeviceTypeString(AlarmDevice.DeviceType)));
			}

			return situation;
		}

		/// <summary>
		/// Converts the selected auto-acknowledge time to seconds, for example 2 hours gives 7200.
		/// An unknown unit gives -1. Large values can overflow int.
		/// </summary>
		private int GetAutoAckValue(CustomSituationModel situation)
		{
			switch (situation.SelectedTimeUnit)
			{
				case TimeUnits.Seconds:
					return situation.SelectedTime;
				case TimeUnits.Minutes:
					return situation.SelectedTime * 60;
				case TimeUnits.Hours:
					return situation.SelectedTime * 3600;
				case TimeUnits.Days:
					return situation.SelectedTime * 86400;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Creates the custom situation for one alarm state. The name template is read from the
		/// settings model that CreateSituation filled and is expanded without flattening, so
		/// "{device} - {alarm} Off" becomes "Front Door - Alarm 3 Off".
		/// </summary>
		private CustomSituationModel CreateCustomSituation(SituationModel situationModel, AlarmWizardSettingsModel wizardSettings, int alarmNumber, string alarmName)
		{
			string name = wizardSettings.SituationName.Replace("{num}", alarmNumber.ToString()).Replace("{device}", DeviceName).Replace("{alarm}", alarmName);

			// Starts from the notification settings of the On or Off page template, then sets the
			// name, type and source for this alarm.
			CustomSituationModel situation = new CustomSituationModel(situationModel.AlarmState == 0 ? OffSituation : OnSituation)
			{
				Name = name,
				SituationType = situationModel.Type,
				SourceDeviceId = "USE_INTEGRATION_ID",
				SourceDeviceName = "[Integration ID]"
			};

			// Exactly one notification mode applies. Each branch sets every output field so that
			// no values are left over from the template.
			if (situation.IsNoneSelected)
			{
				// The -1 here is the same AutoAcknowledge value the other branches use when
				// auto-acknowledge is off.
				situation.SnoozeIntervals = string.Empty;
				situation.ShouldAllowSnooze = false;
				situation.AckNeeded = false;
				situation.Notify = false;
				situation.ShouldAutoAck = false;
				situation.AutoAcknowledge = -1;
				situation.ExpandBanner = false;
				situation.DisplayBanner = false;
				situation.Audible = false;
			}
			else if (situation.IsBannerSelected)
			{
				// Banner only: no acknowledgement is required and auto-acknowledge is always on,
				// using the selected time.
				situation.SnoozeIntervals = string.Empty;
				situation.ShouldAllowSnooze = false;
				situation.AckNeeded = false;
				situation.Notify = true;
				situation.ShouldAutoAck = true;
				situation.AutoAcknowledge = GetAutoAckValue(situation);
				situation.ExpandBanner = situation.ShouldNotHideCellAlerts;
				situation.DisplayBanner = true;
				situation.Audible = situation.ShouldPlaySound;
			}
			else if (situation.IsBannerAckSelected)
			{
				// Snooze intervals are stored as comma-separated seconds, for example 5 and 10
				// minutes give "300,600".
				List<int> snoozeIntervals = situation.SnoozeOptions
					.Where(so => so.IsSelected)
					.Select(si => (int)si.Element.TotalSeconds)
					.ToList();

				situation.ShouldAllowSnooze = situation.ShouldAllowSnooze;
				situation.SnoozeIntervals = situation.ShouldAllowSnooze ? string.Join(",", snoozeIntervals) : string.Empty;
				situation.AckNeeded = true;
				situation.Notify = true;
				situation.ShouldAutoAck = situation.ShouldAutoAck;
				situation.AutoAcknowledge = situation.ShouldAutoAck ? GetAutoAckValue(situation) : -1;
				situation.ExpandBanner = situation.ShouldNotHideCellAlerts;
				situation.DisplayBanner = true;
				situation.Audible = situation.ShouldPlaySound;
			}
			else if (situation.IsAckSelected)
			{
				// Acknowledge without a banner: snooze is always off, and auto-acknowledge follows
				// the template.
				situation.ShouldAllowSnooze = false;
				situation.SnoozeIntervals = string.Empty;
				situation.AckNeeded = true;
				situation.Notify = true;
				situation.ShouldAutoAck = situation.ShouldAutoAck;
				situation.AutoAcknowledge = situation.ShouldAutoAck ? GetAutoAckValue(situation) : -1;
				situation.ExpandBanner = situation.ShouldNotHideCellAlerts;
				situation.DisplayBanner = false;
				situation.Audible = situation.ShouldPlaySound;
			}

			return situation;
		}

		/// <summary>
		/// Fills NameErrorText and ErrorText for the current page only. Clearing them first means
		/// each call reports only what is wrong now.
		/// </summary>
		private void ValidateFields()
		{
			NameErrorText = string.Empty;
			ErrorText = string.Empty;

			if (DialogIndex == 0)
			{
				IPAddress address;

				// Both the strict pattern and IPAddress.TryParse must pass. The normalized address
				// is then written back, which clears ErrorText through the setter before the
				// checks below run.
				if (!Constants.ValidIpPattern.IsMatch(DeviceIp) || !IPAddress.TryParse(DeviceIp, out address))
				{
					ErrorText = "Invalid IP address.";
				}
				else
				{
					DeviceIp = address.ToString();
				}

				if (!string.IsNullOrWhiteSpace(DeviceName) && !Constants.ValidNamePattern.IsMatch(DeviceName))
				{
					NameErrorText = "Disallowed characters included.";
				}

				// Compares against the IP as normalized just above, since a valid address has
				// already been written back.
				if (SettingsService.AlarmConfig.AlarmDevices
					.Where(dev => dev.DeviceIp != _originalDeviceIp)
					.Any(dev => dev.DeviceIp == DeviceIp))
				{
					ErrorText = "This device IP is already in use.";
				}

				// Names are compared ignoring case, and the device's original name is excluded so
				// that editing it does not flag itself.
				if (SettingsService.AlarmConfig.AlarmDevices
					.Where(dev => dev.DeviceName?.ToLowerInvariant() != _originalDeviceName?.ToLowerInvariant())
					.Any(dev => dev.DeviceName?.ToLowerInvariant() == DeviceName?.ToLowerInvariant()))
				{
					NameErrorText = "This device name is already in use.";
				}

				// The empty checks run last, so their messages replace any earlier error.
				if (string.IsNullOrEmpty(DeviceName))
				{
					// The name checks could set NameErrorText independently of these empty checks.
					NameErrorText = "The device name can not be empty.";
				}

				if (string.IsNullOrEmpty(DeviceIp))
				{
					ErrorText = "The device IP can not be empty.";
				}
			}
			else if (DialogIndex == 1)
			{
				// The pattern is checked against the expanded preview, so text inserted by {num}
				// or {device} is checked as well.
				if (!string.IsNullOrWhiteSpace(AlarmName) && !Constants.ValidNamePattern.IsMatch(AlarmNamePreview))
				{
					NameErrorText = "Disallowed characters included.";
				}

				if (string.IsNullOrEmpty(AlarmName))
				{
					NameErrorText = "The alarm name can not be empty.";
				}
			}
			else
			{
				// Page 2 checks the On templates; any other page, which here is page 3, checks the
				// Off templates.
				string situationType = DialogIndex == 2 ? SituationTypeOn : SituationTypeOff;
				string situationTypePreview = DialogIndex == 2 ? WizardSettingsOnModel.SituationTypePreview : WizardSettingsOffModel.SituationTypePreview;
				string situationName = DialogIndex == 2 ? SituationNameOn : SituationNameOff;
				string situationNamePreview = DialogIndex == 2 ? WizardSettingsOnModel.SituationNamePreview : WizardSettingsOffModel.SituationNamePreview;

				if (string.IsNullOrEmpty(situationType))
				{
					ErrorText = "The situation type can not be empty.";
				}

				// The format checks run only when the type template is not empty.
				if (string.IsNullOrEmpty(ErrorText))
				{
					// The preview always starts with "external/", so a valid type has exactly two
					// slashes, for example "external/ems/front_door_alarm_1_on".
					int separatorCount = situationTypePreview.Count(c => c == '/');

					if (separatorCount > 2)
					{
						ErrorText = "The situation type may only contain one separator (/).";
					}
					else if (separatorCount <= 1)
					{
						ErrorText = "The situation type must contain a separator (/).";
					}
					else if (situationTypePreview.Contains(' '))
					{
						ErrorText = "The situation type may not contain spaces.";
					}
					else
					{
						// The three sections are "external", the prefix and the generated part.
						// Every section is checked in turn, so a later bad section can replace an
						// earlier message.
						foreach (string section in situationTypePreview.Split('/'))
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
				}

				int numberInputs;

				// These uniqueness checks run only when the format is valid and NumberInputs
				// parses as an integer.
				if (string.IsNullOrEmpty(ErrorText) && int.TryParse(AlarmDevice.NumberInputs, out numberInputs))
				{
					int alarmNumber = AlarmStartNumber;

					// If alarm 1 and alarm 2 produce the same type, the template has no varying
					// element such as {num}, and every generated alarm would share one type.
					if (numberInputs > 1)
					{
						string firstType = "external/" + ApplyFilters(situationType, true, true, alarmNumber);
						string secondType = "external/" + ApplyFilters(situationType, true, true, alarmNumber + 1);

						if (firstType == secondType)
						{
							ErrorText = "The generated situation types must have a unique element.";
						}
					}

					// Checks every number from the start number onward, one per input; for
					// example, start 1 with 4 inputs checks alarm types 1 to 4 against existing
					// custom situations and stops at the first clash.
					for (int i = 0; i < numberInputs; i++)
					{
						if (SettingsService.CustomSituationList.Any(sit => sit.SituationType == "external/" + ApplyFilters(situationType, true, true, alarmNumber)))
						{
							ErrorText = "One or more of the situation types to be generated is already in use.";
							break;
						}

						alarmNumber++;
					}
				}

				// As on the alarm page, the expanded name preview is checked rather than the raw
				// template.
				if (!string.IsNullOrWhiteSpace(situationName) && !Constants.ValidNamePattern.IsMatch(situationNamePreview))
				{
					NameErrorText = "Disallowed characters included.";
				}

				if (string.IsNullOrEmpty(situationName))
				{
					NameErrorText = "The situation name can not be empty.";
				}
			}
		}
	}
}
