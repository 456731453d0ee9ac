/*
 * Edits the alarm configuration behind a WPF view: alarm devices, their alarms, and each alarm's
 * two situations with commands, a time filter and properties. The selected device, the selected
 * alarm and the tab index together pick the current situation. Tab 0 maps to OnSituation and any
 * other index maps to OffSituation, and the Selected* properties derive from that choice. Each
 * command opens a modal dialog and, unless the dialog returns false, changes the models held by
 * the settings service and saves them. Device list updates from the VideoXpert service refresh the
 * source device names shown on the stored alarms.
 */
using Pelco.Phoenix.Common.ViewModel;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.Utils.Logging;
using EventMonitorConfigTool.Windows;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Dialogs;
using Pelco.Phoenix.Common.Resources;
using Pelco.Phoenix.Common.Services.ModalDialog;
using Pelco.Phoenix.Common.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VxSdkNet;

namespace EventMonitorConfigTool.ViewModels
{
    /// <summary>
    /// Selection state lives in the backing fields below, and most public list properties are
    /// computed from it, so changes to it must raise notifications for those derived names.
    /// </summary>
    internal class AlarmConfigurationViewModel : CommonViewModelBase
    {
        /// <summary>
        /// Tab captions for a normal alarm; ExecuteAlarmSelectionChangedCommand swaps them to
        /// "Offline"/"Online" when an offline alarm is selected.
        /// </summary>
        private string _offTabLabel = "Off State";
        private string _onTabLabel = "On State";
        /// <summary>
        /// Holds the situation type name, "None" when a selected alarm's situation has no type, or
        /// an empty string after the selection changes.
        /// </summary>
        private string _situationTypeText;
        /// <summary>
        /// 0 selects the On tab; every other value selects the Off tab in the derived properties.
        /// </summary>
        private int _selectedTabIndex = 0;
        private AlarmModel _selectedAlarm;
        private AlarmDeviceModel _selectedAlarmDevice;
        private PropertyModel _selectedProperty;

        /// <summary>
        /// Each CanExecute lambda reads the current selection, so the commands enable or disable as
        /// the device, alarm, property or tab selection changes.
        /// </summary>
        public AlarmConfigurationViewModel()
        {
            // The handler is attached to the IVxService instance that the locator returns at
            // construction time.
            VxService.DeviceListUpdated += VxServiceOnDeviceListUpdated;

            AddAlarmCommand = new RelayCommand(ExecuteAddAlarmCommand, () => SelectedAlarmDevice != null);
            AddAlarmDeviceCommand = new RelayCommand(ExecuteAddAlarmDeviceCommand);
            AddAlarmSituationCommand = new RelayCommand(ExecuteAddAlarmSituationCommand);
            AddPropertyCommand = new RelayCommand(ExecuteAddPropertyCommand, () => SelectedAlarm != null);
            AlarmDeviceSelectionChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteAlarmDeviceSelectionChangedCommand);
            AlarmSelectionChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteAlarmSelectionChangedCommand);
            DeleteAlarmCommand = new RelayCommand(ExecuteDeleteAlarmCommand, () => SelectedAlarm != null);
            DeleteAlarmDeviceCommand = new RelayCommand(ExecuteDeleteAlarmDeviceCommand, () => SelectedAlarmDevice != null);
            DeletePropertyCommand = new RelayCommand(ExecuteDeletePropertyCommand, () => SelectedProperty != null);
            // Duplicating is offered only for alarms that are not offline alarms.
            DuplicateAlarmCommand = new RelayCommand(ExecuteDuplicateAlarmCommand, () => SelectedAlarm != null && !SelectedAlarm.IsOfflineAlarm);
            EditAlarmCommand = new RelayCommand(ExecuteEditAlarmCommand, () => SelectedAlarm != null);
            EditAlarmDeviceCommand = new RelayCommand(ExecuteEditAlarmDeviceCommand, () => SelectedAlarmDevice != null);
            EditAlarmSituationCommand = new RelayCommand(ExecuteEditAlarmSituationCommand, () => SelectedSituation != null);
            EditCommandCommand = new RelayCommand(ExecuteEditCommandCommand, () => SelectedSituation != null);
            EditPropertyCommand = new RelayCommand(ExecuteEditPropertyCommand, () => SelectedProperty != null);
            // The time filter editor needs both a current situation and an existing time filter to
            // update in place.
            EditTimeFilterCommand = new RelayCommand(ExecuteEditTimeFilterCommand, () => SelectedSituation?.TimeFilter != null);
            TabControlSelectionChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteTabControlSelectionChangedCommand);
        }

        public RelayCommand AddAlarmCommand { get; }
        public RelayCommand AddAlarmDeviceCommand { get; }
        public RelayCommand AddAlarmSituationCommand { get; }
        public RelayCommand AddPropertyCommand { get; }
        public RelayCommand<SelectionChangedEventArgs> AlarmDeviceSelectionChangedCommand { get; }
        public RelayCommand<SelectionChangedEventArgs> AlarmSelectionChangedCommand { get; }
        public RelayCommand DeleteAlarmCommand { get; }
        public RelayCommand DeleteAlarmDeviceCommand { get; }
        public RelayCommand DeletePropertyCommand { get; }
        public RelayCommand DuplicateAlarmCommand { get; }
        public RelayCommand EditAlarmCommand { get; }
        public RelayCommand EditAlarmDeviceCommand { get; }
        public RelayCommand EditAlarmSituationCommand { get; }
        public RelayCommand EditCommandCommand { get; }
        public RelayCommand EditPropertyCommand { get; }
        public RelayCommand EditTimeFilterCommand { get; }
        public RelayCommand<SelectionChangedEventArgs> TabControlSelectionChangedCommand { get; }

        /// <summary>
        /// These static properties resolve the service from the locator again on every access
        /// rather than caching it.
        /// </summary>
        public static IModalDialogService DialogService => ServiceLocator.Current.GetInstance<IModalDialogService>();
        public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();
        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();
        public static ICommonGlobalWindowManager WindowManager => ServiceLocator.Current.GetInstance<ICommonGlobalWindowManager>();

        public SituationModel SelectedSubscription => null;

        /// <summary>
        /// On the Off tab a missing alarm or situation yields a fresh empty collection that belongs
        /// to no alarm. On the On tab the same case yields null.
        /// </summary>
        public ObservableCollection<CommandModel> SelectedCommands
        {
            get
            {
                if (SelectedTabIndex != 0)
                {
                    return SelectedAlarm?.OffSituation?.Commands ?? new ObservableCollection<CommandModel>();
                }

                return SelectedAlarm?.OnSituation?.Commands;
            }
        }

        /// <summary>
        /// Follows the same tab rule as SelectedCommands and is null when no alarm or situation is
        /// selected.
        /// </summary>
        public TimeFilterModel SelectedTimeFilter => SelectedTabIndex != 0 ? SelectedAlarm?.OffSituation?.TimeFilter : SelectedAlarm?.OnSituation?.TimeFilter;

        /// <summary>
        /// Items added to the empty fallback collection on the Off tab are not stored anywhere. The
        /// On tab returns null when nothing is selected.
        /// </summary>
        public ObservableCollection<PropertyModel> SelectedProperties
        {
            get
            {
                if (SelectedTabIndex != 0)
                {
                    return SelectedAlarm?.OffSituation?.Properties ?? new ObservableCollection<PropertyModel>();
                }

                return SelectedAlarm?.OnSituation?.Properties;
            }
        }

        /// <summary>
        /// Every edit, add and delete of situation data goes through this property. Switching tabs
        /// therefore redirects those commands to the other situation of the same alarm.
        /// </summary>
        public SituationModel SelectedSituation
        {
            get
            {
                return SelectedTabIndex != 0 ? SelectedAlarm?.OffSituation : SelectedAlarm?.OnSituation;
            }
        }

        public string OffTabLabel
        {
            get
            {
                return _offTabLabel;
            }

            set
            {
                Set(ref _offTabLabel, value);
            }
        }

        public string OnTabLabel
        {
            get
            {
                return _onTabLabel;
            }

            set
            {
                Set(ref _onTabLabel, value);
            }
        }

        public string SituationTypeText
        {
            get
            {
                return _situationTypeText;
            }

            // HasSituationType is derived from this text, so it is raised by hand after the value
            // is set.
            set
            {
                Set(ref _situationTypeText, value);
                NotifyPropertyChanged("HasSituationType");
            }
        }

        /// <summary>
        /// False for null, for empty text and for the exact, case-sensitive text "None", which is
        /// the placeholder the commands write when no type is set.
        /// </summary>
        public bool HasSituationType
        {
            get
            {
                return !string.IsNullOrEmpty(SituationTypeText) && !SituationTypeText.Equals("None");
            }
        }

        public PropertyModel SelectedProperty
        {
            get
            {
                return _selectedProperty;
            }

            set
            {
                Set(ref _selectedProperty, value);
            }
        }

        public AlarmModel SelectedAlarm
        {
            get
            {
                return _selectedAlarm;
            }

            // The three derived lists read SelectedAlarm, so bindings to them are told to re-read
            // after the alarm changes.
            set
            {
                Set(ref _selectedAlarm, value);
                NotifyPropertyChanged("SelectedCommands");
                NotifyPropertyChanged("SelectedTimeFilter");
                NotifyPropertyChanged("SelectedProperties");
            }
        }

        public AlarmDeviceModel SelectedAlarmDevice
        {
            get
            {
                return _selectedAlarmDevice;
            }

            set
            {
                // The same derived notifications are raised when the device selection changes.
                Set(ref _selectedAlarmDevice, value);
                NotifyPropertyChanged("SelectedCommands");
                NotifyPropertyChanged("SelectedTimeFilter");
                NotifyPropertyChanged("SelectedProperties");
            }
        }

        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }

            set
            {
                // The tab index chooses between the On and Off situations, so all three derived
                // properties change with it.
                Set(ref _selectedTabIndex, value);
                NotifyPropertyChanged("SelectedCommands");
                NotifyPropertyChanged("SelectedTimeFilter");
                NotifyPropertyChanged("SelectedProperties");
            }
        }

        /// <summary>
        /// Walks every alarm of every stored device and refreshes its display name. If no cached
        /// device matches the alarm's SourceDeviceId, the previous name is left unchanged. Nothing
        /// is saved here.
        /// </summary>
        private void VxServiceOnDeviceListUpdated(object sender, EventArgs args)
        {
            var cachedDevices = VxService.AllDevices;

            foreach (var device in SettingsService.AlarmConfig.AlarmDevices)
            {
                foreach (var alarm in device.Alarms)
                {
                    // This fixed id marks alarms whose source comes from the integration rather
                    // than a device, so they get a fixed label instead of a lookup.
                    if (alarm.SourceDeviceId == "USE_INTEGRATION_ID")
                    {
                        alarm.SourceDeviceName = "[Integration ID]";
                    }
                    else
                    {
                        var sourceDevice = cachedDevices.FirstOrDefault(dev => dev.Id == alarm.SourceDeviceId);
                        if (sourceDevice != null)
                        {
                            alarm.SourceDeviceName = sourceDevice.Name;
                        }
                    }
                }
            }
        }

        private void ExecuteAddAlarmCommand()
        {
            // The dialog gets the device, no existing alarm and false for the flag that
            // ExecuteDuplicateAlarmCommand passes as true.
            var vm = new AddOrEditAlarmWindowViewModel(SelectedAlarmDevice, null, false);
            // Any dialog result other than false is treated as confirmation, a pattern repeated by
            // every dialog command here.
            if (DialogService.ShowModalDialog<AddOrEditAlarmWindow>(vm, Application.Current.MainWindow) != false)
            {
                if (vm.Alarm.IsOfflineAlarm)
                {
                    // Ensure offline alarms are on top.
                    SelectedAlarmDevice.Alarms.Insert(0, new AlarmModel(vm.Alarm));
                }
                else
                {
                    // Non-offline alarms are appended after any offline alarms already inserted at
                    // the top. A copy of vm.Alarm is stored rather than the dialog's own instance.
                    SelectedAlarmDevice.Alarms.Add(new AlarmModel(vm.Alarm));
                }

                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// Custom situations created in the dialog are stored and saved before the device is added.
        /// The situation list is then refreshed from the service after the configuration is saved.
        /// </summary>
        private void ExecuteAddAlarmDeviceCommand()
        {
            var vm = new AddOrEditAlarmDeviceWindowViewModel(null);

            if (DialogService.ShowModalDialog<AddOrEditAlarmDeviceWindow>(vm, Application.Current.MainWindow) != false)
            {
                // The dialog may leave the list null or empty, and in either case no custom
                // situation save happens.
                if ((vm.CustomSituationList != null) && (vm.CustomSituationList.Count > 0))
                {
                    foreach (CustomSituationModel sit in vm.CustomSituationList)
                    {
                        SettingsService.CustomSituationList.Add(sit);
                    }

                    SettingsService.SaveCustomSituations();
                }

                SettingsService.AlarmConfig.AlarmDevices.Add(new AlarmDeviceModel(vm.AlarmDevice, true));
                SettingsService.SaveAlarmConfiguration();

                VxService.GetSituations();
            }
        }

        /// <summary>
        /// The new situation is always stored globally. It is attached only to the situation on the
        /// current tab of the selected alarm, if any.
        /// </summary>
        private void ExecuteAddAlarmSituationCommand()
        {
            var vm = new AddOrEditCustomSituationWindowViewModel(null);
            if (DialogService.ShowModalDialog<AddOrEditCustomSituationWindow>(vm, Application.Current.MainWindow) != false)
            {
                var situation = new CustomSituationModel(vm.Situation);

                SettingsService.CustomSituationList.Add(situation);

                SettingsService.SaveCustomSituations();

                // With no alarm selected, the new situation is only saved.
                if (SelectedSituation == null)
                    return;

                // Assign the new situation type to the current selection.
                SelectedSituation.Type = vm.Situation.SituationType;

                SettingsService.SaveAlarmConfiguration();

                // Update the alarm situation type text on the UI.
                SituationTypeText = string.IsNullOrEmpty(vm.Situation.SituationType) ? "None" : vm.Situation.SituationType;
            }
        }

        /// <summary>
        /// Only enabled with an alarm selected, so SelectedSituation is non-null here when the
        /// alarm has both situations. The property goes to the situation of the current tab.
        /// </summary>
        private void ExecuteAddPropertyCommand()
        {
            var vm = new AddOrEditPropertyWindowViewModel(null);
            if (DialogService.ShowModalDialog<AddOrEditPropertyWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedSituation.Properties.Add(new PropertyModel(vm.PropertyKey, vm.PropertyValue));

                // Raised so bindings re-read SelectedProperties after the change.
                NotifyPropertyChanged("SelectedProperties");

                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// A different device invalidates the alarm selection. Clearing SelectedAlarm through its
        /// setter also refreshes the three derived lists.
        /// </summary>
        private void ExecuteAlarmDeviceSelectionChangedCommand(SelectionChangedEventArgs args)
        {
            SituationTypeText = string.Empty;
            SelectedAlarm = null;
        }

        /// <summary>
        /// The text is first cleared so nothing stale shows while no alarm is selected.
        /// </summary>
        private void ExecuteAlarmSelectionChangedCommand(SelectionChangedEventArgs args)
        {
            SituationTypeText = string.Empty;

            if (SelectedAlarm == null)
            {
                return;
            }

            // Example: selecting an offline alarm while on tab 0 shows tabs "Offline" and
            // "Online", and the text comes from its OnSituation.
            OnTabLabel = SelectedAlarm.IsOfflineAlarm ? "Offline" : "On State";
            OffTabLabel = SelectedAlarm.IsOfflineAlarm ? "Online" : "Off State";
            SituationTypeText = SelectedSituation?.Type;
            // The first assignment may store null or empty text, which the second turns into
            // "None".
            SituationTypeText = string.IsNullOrEmpty(SituationTypeText) ? "None" : SituationTypeText;
        }

        /// <summary>
        /// Removes the alarm only after the user confirms the delete dialog. Any exception along
        /// the way is logged and shown in an error dialog instead of propagating.
        /// </summary>
        private void ExecuteDeleteAlarmCommand()
        {
            try
            {
                var response = DialogHelper.ShowDeleteDialog(SelectedAlarm.Name);

                if (!response)
                {
                    return;
                }

                SelectedAlarmDevice.Alarms.Remove(SelectedAlarm);

                SettingsService.SaveAlarmConfiguration();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to delete the alarm");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle, "Failed to delete the alarm:", e.Message);
                WindowManager.ShowErrorDialog(vm);
            }
        }

        /// <summary>
        /// Cancel deletes nothing. Local and Both remove situation types used only by this device,
        /// Both also deleting them on the VideoXpert system. Every option except Cancel removes the
        /// device and saves the configuration.
        /// </summary>
        private void ExecuteDeleteAlarmDeviceCommand()
        {
            try
            {
                var vm = new DeleteOptionSelectionWindowViewModel(VxService.IsLoggedIn, true,
                    $"the alarm device \"{SelectedAlarmDevice.DeviceName}\"", "Alarm Device");

                // No owner window is passed here, and the choice is read from vm.Result rather
                // than from the dialog's return value.
                DialogService.ShowModalDialog<DeleteOptionSelectionWindow>(vm);

                // The dialog's Result of Cancel means the user cancelled, so nothing is deleted.
                if (vm.Result == DeviceDeleteOptions.Cancel)
                {
                    return;
                }

                // If the user wants to clean up the database from VideoXpert then get all the situations there.
                VxService.GetSituations();

                // Handle situations on the system
                if (vm.Result == DeviceDeleteOptions.Both || vm.Result == DeviceDeleteOptions.Local)
                {
                    var possessedSituations = new List<string>();

                    // Devices are told apart by IP, so another entry with the same DeviceIp counts
                    // as the selected device and its situations are not protected.
                    var otherDevices =
                        SettingsService.AlarmConfig.AlarmDevices.Where(dev => dev.DeviceIp != SelectedAlarmDevice.DeviceIp);

                    // Collects every Off and On situation type still used by alarms of the other
                    // devices.
                    foreach (var device in otherDevices)
                    {
                        foreach (var existingAlarm in device.Alarms)
                        {
                            possessedSituations.Add(existingAlarm.OffSituation.Type);
                            possessedSituations.Add(existingAlarm.OnSituation.Type);
                        }
                    }

                    var situationsToDelete = new List<string>();

                    // Example: this device's alarms use types X and Y and another device uses Y,
                    // so only X is queued. A type used by two alarms of this device is queued
                    // twice.
                    foreach (var alarm in SelectedAlarmDevice.Alarms)
                    {
                        if (!possessedSituations.Contains(alarm.OffSituation.Type))
                        {
                            situationsToDelete.Add(alarm.OffSituation.Type);
                        }

                        if (!possessedSituations.Contains(alarm.OnSituation.Type))
                        {
                            situationsToDelete.Add(alarm.OnSituation.Type);
                        }
                    }

                    foreach (var situationType in situationsToDelete)
                    {
                        if (vm.Result == DeviceDeleteOptions.Both)
                        {
                            // The server copy is looked up by situation type in the list fetched
                            // just above and is deleted only if one is found.
                            var situation = VxService.AllSituations.FirstOrDefault(sit => sit.SituationType == situationType);

                            if (situation != null)
                            {
                                VxService.DeleteSituation(situation);
                            }
                        }

                        if (vm.Result == DeviceDeleteOptions.Local || vm.Result == DeviceDeleteOptions.Both)
                        {
                            // The local custom situation with the same type is removed when
                            // present. A repeated type finds nothing the second time.
                            var situation = SettingsService.CustomSituationList.FirstOrDefault(sit => sit.SituationType == situationType);

                            if (situation != null)
                            {
                                SettingsService.CustomSituationList.Remove(situation);
                            }
                        }
                    }

                    // Saves the custom situation list after all removals, even when no type was
                    // removed.
                    SettingsService.SaveCustomSituations();
                }

                // The device is removed for every option except Cancel, including None, which
                // deletes no situations.
                SettingsService.AlarmConfig.AlarmDevices.Remove(SelectedAlarmDevice);

                SettingsService.SaveAlarmConfiguration();

                // Refresh the situation list
                VxService.GetSituations();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to delete the alarm device");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle, "Failed to delete the alarm device:", e.Message);
                WindowManager.ShowErrorDialog(vm);
            }
        }

        /// <summary>
        /// Deletes the selected property from the current tab's situation after confirmation.
        /// Failures are logged and shown in an error dialog.
        /// </summary>
        private void ExecuteDeletePropertyCommand()
        {
            try
            {
                var response = DialogHelper.ShowDeleteDialog(SelectedProperty.Key);

                if (!response)
                {
                    return;
                }

                SelectedSituation.Properties.Remove(SelectedProperty);

                // Raised so bindings re-read SelectedProperties after the removal.
                NotifyPropertyChanged("SelectedProperties");

                SettingsService.SaveAlarmConfiguration();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to delete the property");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle, "Failed to delete the property:", e.Message);
                WindowManager.ShowErrorDialog(vm);
            }
        }

        /// <summary>
        /// The dialog is seeded from the selected alarm with the duplicate flag set. The confirmed
        /// copy is appended to the end of the same device's list.
        /// </summary>
        private void ExecuteDuplicateAlarmCommand()
        {
            var vm = new AddOrEditAlarmWindowViewModel(SelectedAlarmDevice, SelectedAlarm, true);
            if (DialogService.ShowModalDialog<AddOrEditAlarmWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedAlarmDevice.Alarms.Add(new AlarmModel(vm.Alarm));
                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// The existing AlarmModel is updated in place, so it keeps its position in the device's
        /// list and stays selected.
        /// </summary>
        private void ExecuteEditAlarmCommand()
        {
            var vm = new AddOrEditAlarmWindowViewModel(SelectedAlarmDevice, SelectedAlarm);
            if (DialogService.ShowModalDialog<AddOrEditAlarmWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedAlarm.UpdateAlarmDetails(vm.Alarm);
                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// The device model is updated in place rather than replaced in AlarmConfig.AlarmDevices.
        /// </summary>
        private void ExecuteEditAlarmDeviceCommand()
        {
            var vm = new AddOrEditAlarmDeviceWindowViewModel(SelectedAlarmDevice);
            if (DialogService.ShowModalDialog<AddOrEditAlarmDeviceWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedAlarmDevice.Update(vm.AlarmDevice);
                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// The dialog starts from the current situation's type and alarm name. Confirming writes
        /// the chosen type to the situation of the current tab.
        /// </summary>
        private void ExecuteEditAlarmSituationCommand()
        {
            var vm = new EditAlarmSituationTypeWindowViewModel(SelectedSituation.Type, SelectedAlarm.Name);
            vm.SetInitialSelection(SelectedSituation);
            if (DialogService.ShowModalDialog<EditAlarmSituationTypeWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedSituation.Type = vm.SelectedSituation.SituationType;

                SettingsService.SaveAlarmConfiguration();

                // Update the situation type text on the UI.
                SituationTypeText = string.IsNullOrEmpty(vm.SelectedSituation.SituationType)
                    ? "None"
                    : vm.SelectedSituation.SituationType;
            }
        }

        /// <summary>
        /// The dialog edits the current situation's commands and hands back a collection that
        /// replaces them.
        /// </summary>
        private void ExecuteEditCommandCommand()
        {
            var vm = new EditCommandsWindowViewModel(SelectedSituation.Commands, SelectedSituation.Type, "Situation");
            if (DialogService.ShowModalDialog<EditCommandsWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedSituation.Commands = vm.Commands;

                // Commands is replaced with a new collection rather than changed in place, so
                // bindings holding the old instance must be told to re-read.
                NotifyPropertyChanged("SelectedCommands");

                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// Key and value are written onto the existing PropertyModel, which stays in the same
        /// position in its situation's list.
        /// </summary>
        private void ExecuteEditPropertyCommand()
        {
            var vm = new AddOrEditPropertyWindowViewModel(SelectedProperty);
            if (DialogService.ShowModalDialog<AddOrEditPropertyWindow>(vm, Application.Current.MainWindow) != false)
            {
                SelectedProperty.Key = vm.PropertyKey;
                SelectedProperty.Value = vm.PropertyValue;

                NotifyPropertyChanged("SelectedProperties");

                SettingsService.SaveAlarmConfiguration();
            }
        }

        /// <summary>
        /// Opens the time filter editor on the current situation's filter. This command is enabled
        /// only when that filter exists.
        /// </summary>
        private void ExecuteEditTimeFilterCommand()
        {
            var vm = new EditTimeFilterWindowViewModel(SelectedSituation.TimeFilter);
            if (DialogService.ShowModalDialog<EditTimeFilterWindow>(vm, Application.Current.MainWindow) != false)
            {
                // The time filter is updated in place instead of replaced, so the existing
                // reference stays valid; the flag rebuilds the filter that is saved.
                SelectedSituation.TimeFilter.Update(vm.TimeFilter, true);
                NotifyPropertyChanged("SelectedTimeFilter");

                SettingsService.SaveAlarmConfiguration();
            }
        }

        private void ExecuteTabControlSelectionChangedCommand(SelectionChangedEventArgs args)
        {
            // SelectionChanged is a bubbling routed event, so selection changes in lists inside
            // the tabs also arrive here. Only events raised by a TabControl are handled.
            if (!(args.Source is TabControl))
            {
                return;
            }

            // The derived lists are refreshed here as well as in the SelectedTabIndex setter.
            NotifyPropertyChanged("SelectedCommands");
            NotifyPropertyChanged("SelectedTimeFilter");
            NotifyPropertyChanged("SelectedProperties");
            // The selected property belongs to the previous tab's list, so it is cleared. The
            // property commands then cannot act on the other situation's property.
            SelectedProperty = null;

            if (SelectedAlarm == null)
            {
                return;
            }

            // Refreshes the type text for the newly shown situation, using "None" when it has no
            // type.
            SituationTypeText = SelectedSituation?.Type;
            SituationTypeText = string.IsNullOrEmpty(SituationTypeText) ? "None" : SituationTypeText;
        }
    }
}
