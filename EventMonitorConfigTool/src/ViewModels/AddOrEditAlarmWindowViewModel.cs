/*
 * Backs a dialog that creates, edits or duplicates one alarm of an alarm device. The constructor
 * stores the device, builds the two commands and calls LoadSettings. LoadSettings fills the source
 * list with a leading "None" entry and every VideoXpert device, then either loads the alarm being
 * edited or prepares a new one numbered 1. The form edits AlarmName, AlarmNumber, the offline flag
 * and the source choice. Save runs ValidateFields, and only when both error texts stay empty does
 * it write those values onto Alarm and close the window with a true dialog result.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;
using VxSdkNet;

namespace EventMonitorConfigTool.ViewModels
{
    internal class AddOrEditAlarmWindowViewModel : CommonViewModelBase
    {
        /// <summary>
        /// Device whose Alarms list drives the duplicate-number check and HasOfflineAlarm; it is
        /// set once in the constructor.
        /// </summary>
        private readonly AlarmDeviceModel _selectedAlarmDevice;

        private AlarmModel _alarm;
        private string _headerEmphasisText;
        private string _headerText;
        private bool _isDuplicate;
        private bool _isEditMode;
        private PropertyModel _selectedDevice;
        private bool _useIntegrationId;
        private bool _hasOfflineAlarm;
        private bool _isOfflineAlarm;
        private string _alarmName;
        private int _alarmNumber;
        /// <summary>
        /// Number the alarm had when loaded, or -1 for a new alarm. ValidateFields skips alarms
        /// with this number, so an edited alarm does not clash with itself.
        /// </summary>
        private int _originalAlarmNumber;
        /// <summary>
        /// Number held while the offline box is checked, so that unchecking it can put the number
        /// back.
        /// </summary>
        private int _numberBeforeOffline;
        private string _nameErrorText;
        private string _numberErrorText;

        /// <summary>
        /// Source choices, each with the device name as Key and the device id as Value.
        /// </summary>
        public ObservableCollection<PropertyModel> DeviceList { get; } = new ObservableCollection<PropertyModel>();

        public AddOrEditAlarmWindowViewModel(AlarmDeviceModel selectedAlarmDevice, AlarmModel editAlarm = null, bool isDuplicate = false)
        {
            IsDuplicate = isDuplicate;
            _selectedAlarmDevice = selectedAlarmDevice;
            // The CanExecute predicate is null, so Save is always enabled and validation runs
            // inside ExecuteSaveCommand instead.
            SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, null);
            OfflineAlarmCheckChangedCommand = new RelayCommand<RoutedEventArgs>(ExecuteOfflineAlarmCheckChangedCommand, null);
            // Called last because LoadSettings reads _selectedAlarmDevice and IsDuplicate, which
            // must already be set.
            LoadSettings(editAlarm);
        }

        public RelayCommand<ICloseable> SaveCommand { get; }

        public RelayCommand<RoutedEventArgs> OfflineAlarmCheckChangedCommand { get; }

        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        public AlarmModel Alarm
        {
            get { return _alarm; }
            set { Set(ref _alarm, value); }
        }

        public string AlarmName
        {
            get { return _alarmName; }
            set
            {
                Set(ref _alarmName, value);
                // Any edit clears the name error, so a stale message disappears as soon as the
                // user types.
                NameErrorText = string.Empty;
            }
        }

        public int AlarmNumber
        {
            get { return _alarmNumber; }
            set
            {
                Set(ref _alarmNumber, value);
                // Any edit clears the number error; the offline toggle also goes through this
                // setter.
                NumberErrorText = string.Empty;
            }
        }

        public string NameErrorText
        {
            get { return _nameErrorText; }
            set { Set(ref _nameErrorText, value); }
        }

        public string NumberErrorText
        {
            get { return _numberErrorText; }
            set { Set(ref _numberErrorText, value); }
        }

        public string HeaderText
        {
            get { return _headerText; }
            set { Set(ref _headerText, value); }
        }

        public string HeaderEmphasisText
        {
            get { return _headerEmphasisText; }
            set { Set(ref _headerEmphasisText, value); }
        }

        public bool UseIntegrationId
        {
            get { return _useIntegrationId; }
            set { Set(ref _useIntegrationId, value); }
        }

        public bool IsEditMode
        {
            get { return _isEditMode; }
            set { Set(ref _isEditMode, value); }
        }

        public bool IsDuplicate
        {
            get { return _isDuplicate; }
            set { Set(ref _isDuplicate, value); }
        }

        public bool HasOfflineAlarm
        {
            get { return _hasOfflineAlarm; }
            set { Set(ref _hasOfflineAlarm, value); }
        }

        public bool IsOfflineAlarm
        {
            get { return _isOfflineAlarm; }
            set { Set(ref _isOfflineAlarm, value); }
        }

        public string DeviceType { get; set; }

        public PropertyModel SelectedDevice
        {
            get { return _selectedDevice; }
            set { Set(ref _selectedDevice, value); }
        }

        /// <summary>
        /// Handles the offline check box. Example: with number 5, checking stores 5 and shows 0,
        /// and unchecking shows 5 again. An uncheck with no earlier check restores 0, the field's
        /// default.
        /// </summary>
        private void ExecuteOfflineAlarmCheckChangedCommand(RoutedEventArgs args)
        {
            if (args == null)
                return;

            // Any routed event not named "Checked" is treated as an uncheck.
            if (args.RoutedEvent.Name == "Checked")
            {
                _numberBeforeOffline = AlarmNumber;
                AlarmNumber = 0;
                return;
            }

            AlarmNumber = _numberBeforeOffline;
        }

        private void ExecuteSaveCommand(ICloseable window)
        {
            if (window == null) return;

            ValidateFields();

            // ValidateFields has just reset and refilled both texts, so any non-empty text means
            // the input is invalid.
            if (!string.IsNullOrEmpty(NameErrorText) || !string.IsNullOrEmpty(NumberErrorText))
                return;

            Alarm.Name = AlarmName;
            Alarm.Number = AlarmNumber;

            Alarm.IsOfflineAlarm = IsOfflineAlarm;
            if(IsOfflineAlarm)
            {
                // An offline alarm is always saved with number 0, whatever AlarmNumber holds.
                Alarm.Number = 0;
            }

            // Integration id wins over the list choice. "NONE" clears the source. Any other choice
            // is written only when its id differs from the stored one, so an unchanged choice
            // keeps the stored name. A null SelectedDevice leaves the source as loaded.
            if (UseIntegrationId)
            {
                Alarm.SourceDeviceId = "USE_INTEGRATION_ID";
                Alarm.SourceDeviceName = "[Integration ID]";
            }
            else if (SelectedDevice != null && SelectedDevice.Value == "NONE")
            {
                Alarm.SourceDeviceId = null;
                Alarm.SourceDeviceName = null;
            }
            else if (SelectedDevice != null && SelectedDevice.Value != Alarm.SourceDeviceId)
            {
                Alarm.SourceDeviceId = SelectedDevice.Value;
                Alarm.SourceDeviceName = SelectedDevice.Key;
            }

            window.DialogResult = true;
            window.Close();
        }

        private void LoadSettings(AlarmModel editAlarm)
        {
            DeviceType = _selectedAlarmDevice.DeviceType;
            // True when any alarm of the device is already marked offline.
            HasOfflineAlarm = _selectedAlarmDevice.Alarms.Any(alarm => alarm.IsOfflineAlarm);

            var noneDevice = new PropertyModel("None", "NONE");
            SelectedDevice = noneDevice;
            DeviceList.Add(noneDevice);

            foreach (var device in VxService.AllDevices)
            {
                DeviceList.Add(new PropertyModel(device.Name, device.Id));
            }

            // New alarms default to the integration id; the edit path recomputes this from the
            // stored source.
            UseIntegrationId = true;

            if (editAlarm != null)
            {
                IsEditMode = true;
                HeaderText = IsDuplicate ? "Duplicate the Alarm" : "Edit the Alarm";
                HeaderEmphasisText = editAlarm.Name;
                AlarmName = editAlarm.Name;
                AlarmNumber = editAlarm.Number;
                _originalAlarmNumber = editAlarm.Number;
                IsOfflineAlarm = editAlarm.IsOfflineAlarm;
                Alarm = new AlarmModel(editAlarm);
                // The comparison is made on the upper-cased id, so any letter casing of the stored
                // marker counts.
                UseIntegrationId = (Alarm.SourceDeviceId?.ToUpper() == "USE_INTEGRATION_ID");
                // A source saved as None is stored as a null id.
                var storedDevice = DeviceList.FirstOrDefault(dev => dev.Value == (Alarm.SourceDeviceId ?? "NONE"));

                if (storedDevice != null)
                {
                    SelectedDevice = storedDevice;
                }
                else if (!UseIntegrationId)
                {
                    // The stored id is not among the current devices, so it is added with the id
                    // as both name and value and stays selectable. An integration-id source skips
                    // this and keeps "None" selected.
                    var newDev = new PropertyModel(Alarm?.SourceDeviceId, Alarm?.SourceDeviceId);
                    DeviceList.Add(newDev);
                    SelectedDevice = newDev;
                }
                return;
            }
            HeaderText = "Create a new Alarm";
            HeaderEmphasisText = null;
            Alarm = new AlarmModel(false);
            AlarmName = string.Empty;
            AlarmNumber = 1;
            _originalAlarmNumber = -1;
        }

        /// <summary>
        /// Both texts are reset first and every check runs, so name and number errors can show
        /// together.
        /// </summary>
        private void ValidateFields()
        {
            NameErrorText = string.Empty;
            NumberErrorText = string.Empty;

            if (string.IsNullOrEmpty(AlarmName))
                NameErrorText = "The alarm name can not be empty.";

            // A duplicate must change the number. This check runs before the offline return, so it
            // also applies to offline alarms.
            if (IsDuplicate && _originalAlarmNumber == AlarmNumber)
                NumberErrorText = "The alarm must be given a new number.";

            if (IsOfflineAlarm) 
                return;

            // Only non-offline alarms count, excluding the loaded number. Example: on a device
            // with alarms 3 and 4, editing alarm 3 to 4 fails, while keeping 3 passes.
            var alarmNumberExists = _selectedAlarmDevice.Alarms
                .Where(alarm => alarm.Number != _originalAlarmNumber && !alarm.IsOfflineAlarm)
                .Any(alarm => alarm.Number == AlarmNumber);

            if(alarmNumberExists)
                NumberErrorText = "This alarm number is already in use.";
        }
    }
}
