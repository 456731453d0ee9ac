/*
 * Backs the subscriptions screen, where each subscription is a SituationModel in the settings
 * service's list with its own commands, properties and time filter. Selecting a subscription
 * re-exposes those parts through derived properties and enables the commands that need a
 * selection. Each add, edit, duplicate or delete opens a modal dialog, applies the result to the
 * selected subscription or the list only when the dialog is not cancelled, and then saves all
 * subscriptions at once. When the VideoXpert device list changes, every subscription's source
 * device name is looked up again by id across all device kinds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.Utils.Logging;
using EventMonitorConfigTool.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Collections;
using Pelco.Phoenix.Common.Dialogs;
using Pelco.Phoenix.Common.Services.ModalDialog;
using Pelco.Phoenix.Common.Windows;
using VxSdkNet;
using VxSdkNet.Enums;
using DataSource = VxSdkNet.DataSource;
using EventMonitorConfigTool.Models;
using Pelco.Phoenix.Common.Resources;
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.ViewModels
{
    class SubscriptionsViewModel : CommonViewModelBase
    {
        #region Accessors

        public RelayCommand AddSubscriptionCommand { get; }
        public RelayCommand EditSubscriptionCommand { get; }
        public RelayCommand DeleteSubscriptionCommand { get; }
        public RelayCommand DuplicateSubscriptionCommand { get; }
        public RelayCommand EditCommandCommand { get; }
        public RelayCommand AddPropertyCommand { get; }

        public RelayCommand EditPropertyCommand { get; }

        public RelayCommand DeletePropertyCommand { get; }
        public RelayCommand EditTimeFilterCommand { get; }

        public static ICommonGlobalWindowManager WindowManager => ServiceLocator.Current.GetInstance<ICommonGlobalWindowManager>();

        public static IModalDialogService DialogService => ServiceLocator.Current.GetInstance<IModalDialogService>();

        public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();

        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        /// <summary>
        /// Returns a new empty collection when nothing is selected, so bindings get an empty list
        /// instead of null.
        /// </summary>
        public ObservableCollection<CommandModel> SelectedCommands => SelectedSubscription?.Commands ?? new ObservableCollection<CommandModel>();

        public TimeFilterModel SelectedTimeFilter => SelectedSubscription?.TimeFilter;

        public ObservableCollection<PropertyModel> SelectedProperties => SelectedSubscription?.Properties ?? new ObservableCollection<PropertyModel>();

        /// <summary>
        /// Always null.
        /// </summary>
        public AlarmModel SelectedAlarm => null;

        PropertyModel _selectedProperty;

        public PropertyModel SelectedProperty
        {
            get => _selectedProperty;
            set => Set(ref _selectedProperty, value);
        }

        SituationModel _selectedSubscription;

        public SituationModel SelectedSubscription
        {
            get => _selectedSubscription;
            set
            {
                // The three derived properties read from the selected subscription, so each must
                // be re-announced whenever the selection changes, or bound views would keep
                // showing the previous subscription's data.
                Set(ref _selectedSubscription, value);
                NotifyPropertyChanged(nameof(SelectedCommands));
                NotifyPropertyChanged(nameof(SelectedTimeFilter));
                NotifyPropertyChanged(nameof(SelectedProperties));
            }
        }

        #endregion


        public SubscriptionsViewModel()
        {

            // Subscribing here means source names are refreshed only when the device list is
            // updated after construction.
            VxService.DeviceListUpdated += VxServiceOnDeviceListUpdated;

            // Each command is enabled by whether something is selected, so the Execute methods
            // below assume a non-null subscription or property.
            AddPropertyCommand = new RelayCommand(ExecuteAddPropertyCommand, () => SelectedSubscription != null);
            AddSubscriptionCommand = new RelayCommand(ExecuteAddSubscriptionCommand);
            DeletePropertyCommand = new RelayCommand(ExecuteDeletePropertyCommand, () => SelectedProperty != null);
            DeleteSubscriptionCommand = new RelayCommand(ExecuteDeleteSubscriptionCommand, () => SelectedSubscription != null);
            DuplicateSubscriptionCommand = new RelayCommand(ExecuteDuplicateSubscriptionCommand, () => SelectedSubscription != null);
            EditCommandCommand = new RelayCommand(ExecuteEditCommandCommand, () => SelectedSubscription != null);
            EditPropertyCommand = new RelayCommand(ExecuteEditPropertyCommand, () => SelectedProperty != null);
            EditSubscriptionCommand = new RelayCommand(ExecuteEditSubscriptionCommand, () => SelectedSubscription != null);
            EditTimeFilterCommand = new RelayCommand(ExecuteEditTimeFilterCommand, () => SelectedSubscription != null);
        }

        private void VxServiceOnDeviceListUpdated(object sender, EventArgs args)
        {
            // Name/id pairs gathered from all device kinds in a fixed order, so that a
            // subscription's source id can be matched against any of them.
            var allDevices = new ObservableCollection<PropertyModel>();

            foreach (AlarmInput alarmInput in VxService.AllAlarmInputs)
            {
                allDevices.Add(new PropertyModel(alarmInput.Name, alarmInput.Id));
            }

            foreach (DataSource source in VxService.AllDataSources)
            {
                allDevices.Add(new PropertyModel(source.Name, source.Id));
            }

            foreach (DataStorage storage in VxService.AllDataStorages)
            {
                allDevices.Add(new PropertyModel(storage.Name, storage.Id));
            }

            foreach (Monitor monitor in VxService.AllMonitors)
            {
                allDevices.Add(new PropertyModel(monitor.Name, monitor.Id));
            }

            foreach (RelayOutput relayOutput in VxService.AllRelayOutputs)
            {
                allDevices.Add(new PropertyModel(relayOutput.Name, relayOutput.Id));
            }

            foreach (Device device in VxService.AllDevices)
            {
                allDevices.Add(new PropertyModel(device.Name, device.Id));
            }

            foreach (var subscription in SettingsService.SubscriptionList)
            {
                // The first match wins, so when two kinds share an id, the earlier loop's name is
                // used; with no match the name falls back to "Any Source".
                var device = allDevices.FirstOrDefault(dev => dev.Value == subscription.SourceDeviceId);
                subscription.SourceDeviceName = device != null ? device.Key : "Any Source";
            }
        }
        

        private void ExecuteAddPropertyCommand()
        {
            var vm = new AddOrEditPropertyWindowViewModel(null);
            // Only an explicit false result stops here; a null dialog result still applies the
            // changes.
            if (DialogService.ShowModalDialog<AddOrEditPropertyWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // The new property goes into the selected subscription, and the settings are saved
            // straight away so the change is persisted without a separate save step.
            SelectedSubscription.Properties.Add(new PropertyModel(vm.PropertyKey, vm.PropertyValue));
            NotifyPropertyChanged(nameof(SelectedProperties));
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteAddSubscriptionCommand()
        {
            var vm = new AddOrEditSubscriptionWindowViewModel(null);
            if (DialogService.ShowModalDialog<AddOrEditSubscriptionWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // A new model is built from the dialog's subscription before it is added to the list.
            var newItem = new SituationModel(vm.Subscription);
            SettingsService.SubscriptionList.Add(newItem);
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteDeletePropertyCommand()
        {
            try
            {
                // Unlike the modal dialogs, anything other than true, including null, cancels the
                // delete.
                if (DialogHelper.ShowDeleteDialog(SelectedProperty.Key) != true)
                    return;

                SelectedSubscription.Properties.Remove(SelectedProperty);
                NotifyPropertyChanged(nameof(SelectedProperties));
                SettingsService.SaveSubscriptions();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to delete the property");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle,
                    "Failed to delete the property:", ex.Message);
                WindowManager.ShowErrorDialog(vm);
            }
        }

        private void ExecuteDeleteSubscriptionCommand()
        {
            try
            {
             
                    if (DialogHelper.ShowDeleteDialog(SelectedSubscription.Type) != true)
                        return;

                    SettingsService.SubscriptionList.Remove(SelectedSubscription);
                    SettingsService.SaveSubscriptions();
                
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to delete the subscription");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle,
                    "Failed to delete the subscription:", ex.Message);
                WindowManager.ShowErrorDialog(vm);
            }
        }


        private void ExecuteDuplicateSubscriptionCommand()
        {
            // The dialog is given the selected subscription together with a true flag, and
            // whatever it returns is added as a separate new entry.
            var vm = new AddOrEditSubscriptionWindowViewModel(SelectedSubscription, true);
            if (DialogService.ShowModalDialog<AddOrEditSubscriptionWindow>(vm, Application.Current.MainWindow) == false)
                return;

            var newItem = new SituationModel(vm.Subscription);
            SettingsService.SubscriptionList.Add(newItem);
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteEditCommandCommand()
        {
            var vm = new EditCommandsWindowViewModel(SelectedSubscription.Commands, SelectedSubscription.Type, "Situation");
            if (DialogService.ShowModalDialog<EditCommandsWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // The whole commands collection is replaced, so SelectedCommands must be re-announced
            // for the bound list to pick up the new instance.
            SelectedSubscription.Commands = vm.Commands;
            NotifyPropertyChanged(nameof(SelectedCommands));
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteEditPropertyCommand()
        {
            var vm = new AddOrEditPropertyWindowViewModel(SelectedProperty);
            if (DialogService.ShowModalDialog<AddOrEditPropertyWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // Key and value are written into the existing property object, so the entry keeps its
            // position in the collection.
            SelectedProperty.Key = vm.PropertyKey;
            SelectedProperty.Value = vm.PropertyValue;
            NotifyPropertyChanged(nameof(SelectedProperties));
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteEditSubscriptionCommand()
        {
            var vm = new AddOrEditSubscriptionWindowViewModel(SelectedSubscription);
            if (DialogService.ShowModalDialog<AddOrEditSubscriptionWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // The selected object is updated in place rather than replaced, so the selection and
            // list entry remain the same instance.
            SelectedSubscription.UpdateSituationDetails(vm.Subscription);
            SettingsService.SaveSubscriptions();
        }

        private void ExecuteEditTimeFilterCommand()
        {
            var vm = new EditTimeFilterWindowViewModel(SelectedSubscription.TimeFilter);
            if (DialogService.ShowModalDialog<EditTimeFilterWindow>(vm, Application.Current.MainWindow) == false)
                return;

            // The existing time filter object is updated in place from the dialog's copy before
            // the change is announced and saved.
            SelectedSubscription.TimeFilter.Update(vm.TimeFilter, true);
            NotifyPropertyChanged(nameof(SelectedTimeFilter));
            SettingsService.SaveSubscriptions();
        }
    }
}
