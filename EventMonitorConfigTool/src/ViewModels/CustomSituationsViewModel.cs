using EventMonitorConfigTool.Converters;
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
using Pelco.Phoenix.Common.ViewModel;
using Pelco.Phoenix.Common.Windows;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;


namespace EventMonitorConfigTool.ViewModels
{
    /// <summary>
    ///     The custom situations view model.
    /// </summary>
    internal class CustomSituationsViewModel : CommonViewModelBase
    {
        #region Fields

        private bool _hasNotificationDetails;
        private bool _isEventSettingsPanelExpanded;

        private CustomSituationModel _selectedSituation;

        private IList<CustomSituationModel> _selectedSituations;

        #endregion Fields

        #region Properties

        /// <summary>
        ///     Gets the notification details.
        /// </summary>
        public ObservableCollection<string> NotificationDetails { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomSituationsViewModel"/> class.
        /// </summary>
        public CustomSituationsViewModel()
        {
            VxService.DeviceListUpdated += VxServiceOnDeviceListUpdated;

            IsEventSettingsPanelExpanded = true;

            AddSituationCommand = new DelegateCommand(ExecuteAddSituationCommand);
            CellsChangedCommand = new RelayCommand<DataGrid>(ExecuteCellsChangedCommand);
            DeleteSituationCommand = new RelayCommand(ExecuteDeleteSituationCommand, CanExecuteDeleteSituationCommand);
            DuplicateSituationCommand = new RelayCommand(ExecuteDuplicateSituationCommand, CanExecuteDuplicateSituationCommand);
            EditSituationCommand = new RelayCommand(ExecuteEditSituationCommand, CanExecuteEditSituationCommand);
        }

        /// <summary>
        ///     Gets the add situation command.
        /// </summary>
        public DelegateCommand AddSituationCommand { get; }

        /// <summary>
        ///     Gets the edit situation command.
        /// </summary>
        public RelayCommand EditSituationCommand { get; }

        /// <summary>
        ///     Gets the delete situation command.
        /// </summary>
        public RelayCommand DeleteSituationCommand { get; }

        /// <summary>
        ///     Gets the duplicate situation command.
        /// </summary>
        public RelayCommand DuplicateSituationCommand { get; }

        /// <summary>
        ///     Gets the cells changed command.
        /// </summary>
        public RelayCommand<DataGrid> CellsChangedCommand { get; }

        /// <summary>
        ///     Gets the window manager.
        /// </summary>
        public static ICommonGlobalWindowManager WindowManager => ServiceLocator.Current.GetInstance<ICommonGlobalWindowManager>();

        /// <summary>
        ///     Gets the dialog service.
        /// </summary>
        public static IModalDialogService DialogService => ServiceLocator.Current.GetInstance<IModalDialogService>();

        /// <summary>
        ///     Gets the settings service.
        /// </summary>
        public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();

        /// <summary>
        ///     Gets the VideoXpert service.
        /// </summary>
        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        /// <summary>
        ///     Gets a value indicating whether this instance has notification details.
        /// </summary>
        public bool HasNotificationDetails
        {
            get => _hasNotificationDetails;
            set => Set(ref _hasNotificationDetails, value);
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is event settings panel expanded.
        /// </summary>
        public bool IsEventSettingsPanelExpanded
        {
            get => _isEventSettingsPanelExpanded;
            set => Set(ref _isEventSettingsPanelExpanded, value);
        }

        /// <summary>
        ///     Gets a value indicating whether this instance has multiple situations.
        /// </summary>
        public bool HasMultipleSituations => SelectedSituations?.Count > 1;

        /// <summary>
        /// Gets a value indicating whether this instance has different event types.
        /// </summary>
        public bool HasDifferentEventTypes => !(HasMultipleSituations && SelectedSituations.GroupBy(sit => sit.Notification).Count() == 1);

        /// <summary>
        /// Gets a value indicating whether this instance has different status.
        /// </summary>
        public bool HasDifferentStatus => !(HasMultipleSituations && SelectedSituations.GroupBy(sit => sit.Log).Count() == 1);

        /// <summary>
        /// Gets a value indicating whether this instance has different severity.
        /// </summary>
        public bool HasDifferentSeverity => !(HasMultipleSituations && SelectedSituations.GroupBy(sit => sit.Severity).Count() == 1);

        /// <summary>
        ///     Gets or sets the selected situation.
        /// </summary>
        public CustomSituationModel SelectedSituation
        {
            get => _selectedSituation;
            set => Set(ref _selectedSituation, value);
        }

        /// <summary>
        ///     Gets or sets the selected situations.
        /// </summary>
        public IList<CustomSituationModel> SelectedSituations
        {
            get => _selectedSituations;
            set
            {
                // Set returns false when the same list instance is assigned again, so the
                // dependent Has* flags are raised only on a real change.
                if (Set(ref _selectedSituations, value))
                {
                    RaiseEventSettingsSelectedChanged();
                }
            }
        }

        /// <summary>
        /// Raises the event settings selected changed.
        /// </summary>
        private void RaiseEventSettingsSelectedChanged()
        {
            NotifyPropertyChanged(nameof(HasMultipleSituations));
            NotifyPropertyChanged(nameof(HasDifferentEventTypes));
            NotifyPropertyChanged(nameof(HasDifferentStatus));
            NotifyPropertyChanged(nameof(HasDifferentSeverity));
        }

        #endregion Properties

        #region Methods


        /// <summary>
        /// Runs on every device list update and fills in SourceDeviceName for all custom
        /// situations, not just the selected ones.
        /// </summary>
        private void VxServiceOnDeviceListUpdated(object sender, EventArgs args)
        {
            var devices = VxService.AllDevices;

            foreach (var customSit in SettingsService.CustomSituationList)
            {
                // The "USE_INTEGRATION_ID" marker is not a device id, so it gets a fixed display
                // name instead of a device lookup.
                if (customSit.SourceDeviceId == "USE_INTEGRATION_ID")
                {
                    customSit.SourceDeviceName = "[Integration ID]";
                }
                else
                {
                    var deviceRow = devices.FirstOrDefault(dev => dev.Id == customSit.SourceDeviceId);
                    // When no device matches the id, the name already on the situation is kept
                    // rather than cleared, so an incomplete device list does not blank known
                    // names.
                    if (deviceRow != null)
                    {
                        customSit.SourceDeviceName = deviceRow.Name;

                    }
                }

            }
        }

        /// <summary>
        /// Determines whether this instance [can execute edit situation command].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance [can execute edit situation command]; otherwise, <c>false</c>.
        /// </returns>
        private bool CanExecuteEditSituationCommand()
        {
            // Edit acts on SelectedSituation alone, so it is disabled when more than one row is
            // selected, even if SelectedSituation is set.
            return SelectedSituation != null &&
                   SelectedSituations != null &&
                   SelectedSituations.Count <= 1;
        }

        /// <summary>
        /// Determines whether this instance [can execute delete situation command].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance [can execute delete situation command]; otherwise, <c>false</c>.
        /// </returns>
        private bool CanExecuteDeleteSituationCommand()
        {
            // Delete is the only action allowed for a multi-selection; it needs either a current
            // item or at least one selected row.
            return SelectedSituation != null ||
                   SelectedSituations != null &&
                   SelectedSituations.Count > 0;
        }

        /// <summary>
        /// Determines whether this instance [can execute duplicate situation command].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance [can execute duplicate situation command]; otherwise, <c>false</c>.
        /// </returns>
        private bool CanExecuteDuplicateSituationCommand()
        {
            // Duplicate copies SelectedSituation alone, so, like edit, it needs at most one
            // selected row.
            return SelectedSituation != null &&
                   SelectedSituations != null &&
                   SelectedSituations.Count <= 1;
        }

        /// <summary>
        ///     Executes the add situation command.
        /// </summary>
        private void ExecuteAddSituationCommand()
        {
            var vm = new AddOrEditCustomSituationWindowViewModel(null, false);
            // Only an explicit false result cancels; a null dialog result still goes on to add the
            // situation.
            if (DialogService.ShowModalDialog<AddOrEditCustomSituationWindow>(vm, App.Current.MainWindow) == false)
            {
                return;
            }

            // Wraps vm.Situation in a new model before adding it to the settings list.
            var newSituation = new CustomSituationModel(vm.Situation);

            SettingsService.CustomSituationList.Add(newSituation);
            SettingsService.SaveCustomSituations();
        }

        /// <summary>
        /// Executes the cells changed command.
        /// </summary>
        /// <param name="dataGrid">The <see cref="DataGrid"/> whose selected rows are taken.</param>
        private void ExecuteCellsChangedCommand(DataGrid dataGrid)
        {
            // Builds a new list on each call, so the setter always sees a changed value and
            // re-raises the Has* flags.
            SelectedSituations = dataGrid.SelectedItems.Cast<CustomSituationModel>().ToList();
            // The details reflect SelectedSituation, not the whole selection, so they show one
            // situation even when several rows are selected.
            UpdateNotificationDetails();
        }

        /// <summary>
        ///     Executes the delete situation command.
        /// </summary>
        private void ExecuteDeleteSituationCommand()
        {
            try
            {
                if (SelectedSituations == null)
                    return;

                // With one row selected the prompt names SelectedSituation, which is assumed to be
                // that row.
                var name = SelectedSituations.Count > 1 ? "the selected situations" : $"the situation \"{SelectedSituation.Name}\"";
                // Display dialog letting user decide whether to delete from RDA or not
                var deleteOptions = new DeleteOptionSelectionWindowViewModel(VxService.IsLoggedIn, false, 
                                                                             name, "Custom Situation(s)");
                // The user's choice is read from deleteOptions.Result after the dialog closes, not
                // from the dialog's return value.
                DialogService.ShowModalDialog<DeleteOptionSelectionWindow>(deleteOptions);
                if(deleteOptions.Result == DeviceDeleteOptions.Cancel)
                    return;

                try
                {
                    // Delete situation from RDA - if they selected both
                    foreach (var situation in SelectedSituations)
                    {
                        // Server-side situations are matched by SituationType, and only the first
                        // match is deleted.
                        if (deleteOptions.Result == DeviceDeleteOptions.Both)
                        {
                            var sitToDelete = VxService.AllSituations.FirstOrDefault(sit => sit.SituationType == situation.SituationType);
                            if (sitToDelete != null)
                            {
                                VxService.DeleteSituation(sitToDelete);
                            }
                        }

                        // Delete from tool config file
                        SettingsService.CustomSituationList.Remove(situation);
                    }
                }
                finally
                {
                    // Saved once after the loop, and also when a server delete throws partway, so
                    // the file keeps the removals made so far.
                    SettingsService.SaveCustomSituations();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to delete custom situation(s)");
                var vm = new ErrorDialogViewModel(PhoenixStrings.FailedDialogTitle,
                                                  "Failed to delete custom situation(s):",
                                                  ex.Message, 300d);
                WindowManager.ShowErrorDialog(vm);
            }
        }

        /// <summary>
        ///     Executes the duplicate situation command.
        /// </summary>
        private void ExecuteDuplicateSituationCommand()
        {
            // Passing true opens the editor on a copy of SelectedSituation, and the result is
            // added as a new entry instead of replacing the source.
            var vm = new AddOrEditCustomSituationWindowViewModel(SelectedSituation, true);
            if (DialogService.ShowModalDialog<AddOrEditCustomSituationWindow>(vm, App.Current.MainWindow) == false)
            {
                return;
            }

            var newSituation = new CustomSituationModel(vm.Situation);

            SettingsService.CustomSituationList.Add(newSituation);
            SettingsService.SaveCustomSituations();
        }

        /// <summary>
        ///     Executes the edit situation command.
        /// </summary>
        private void ExecuteEditSituationCommand()
        {
            var vm = new AddOrEditCustomSituationWindowViewModel(SelectedSituation, false);
            if (DialogService.ShowModalDialog<AddOrEditCustomSituationWindow>(vm, App.Current.MainWindow) == false)
            {
                return;
            }

            // Updates the existing model in place, so the entry keeps its identity in the list and
            // in the selection.
            SelectedSituation.UpdateSituationDetails(vm.Situation);

            // Save custom situation list
            SettingsService.SaveCustomSituations();
            UpdateNotificationDetails();
            //Raise the PropertyChanged event for our underlying collection so it will refresh.
            CollectionViewSource.GetDefaultView(SettingsService.CustomSituationList).Refresh();
            NotifyPropertyChanged(nameof(SelectedSituation));
        }

        /// <summary>
        ///     Updates the notification details.
        /// </summary>
        private void UpdateNotificationDetails()
        {
            // Cleared first so the list never mixes details from the previous selection; it stays
            // empty when no situation is selected or notify is off.
            NotificationDetails.Clear();
            HasNotificationDetails = false;

            if (SelectedSituation == null)
            {
                return;
            }

            if (SelectedSituation.Notify == false)
            {
                return;
            }

            HasNotificationDetails = true;

            if (SelectedSituation.ExpandBanner)
            {
                NotificationDetails.Add(PhoenixStrings.ExpandBannerLabel);
            }

            if (SelectedSituation.Audible)
            {
                NotificationDetails.Add("Play sound with banner");
            }

            // Snooze options are listed only for banners that require acknowledgement and have at
            // least one interval.
            if (SelectedSituation.GetSnoozeIntervals()?.Count > 0 &&
                SelectedSituation.Notification == NotificationType.BannerRequiringAcknowledgement)
            {
                // Each interval is treated as seconds for TimeOptionModel. For example, intervals
                // 60 and 300 would show as "1, 5" if TotalMinutes divides by 60.
                var selected = SelectedSituation.GetSnoozeIntervals().Select(interval => new TimeOptionModel(0, (uint)interval)).ToList();
                var items = selected.Select(t => t.TotalMinutes);
                var condensed = string.Join(", ", items);
                NotificationDetails.Add(PhoenixStrings.SnoozeOptionsLabel + " " + condensed);
            }

            // A negative AutoAcknowledge means it is disabled; zero and above is shown, and the
            // uint cast is only reached for non-negative values.
            if (SelectedSituation.AutoAcknowledge >= 0)
            {
                var option = new TimeOptionModel(0, (uint)SelectedSituation.AutoAcknowledge);
                NotificationDetails.Add(PhoenixStrings.AutoAckBannerAfterLabel + " " + option.FriendlyName);
            }
        }
        #endregion Methods
    }
}
