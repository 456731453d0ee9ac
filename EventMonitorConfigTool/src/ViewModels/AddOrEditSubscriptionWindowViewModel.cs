/*
 * Backs a dialog that creates, edits or duplicates a situation subscription. MasterList holds
 * every VideoXpert situation keyed by SituationType and is shown through SituationsView. That view
 * is filtered by a category index and by name text. The constructor builds the commands and the
 * view, runs LoadSettings to choose the situation and snapshot original values, then runs
 * ExecuteSelectionChangedCommand to fill DeviceList for that situation's service type. In plain
 * edit mode, CanExecuteSaveCommand enables Save only when something differs from the snapshot.
 * ExecuteSaveCommand writes the type, source and acknowledgement state onto Subscription and
 * closes the window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Collections;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;
using VxSdkNet;

namespace EventMonitorConfigTool.ViewModels
{
    internal class AddOrEditSubscriptionWindowViewModel : CommonViewModelBase
    {
        private bool _hasSourceDevices;
        private string _headerEmphasisText;
        private string _headerText;
        private string _filterText = string.Empty;
        private bool _isDuplicate;
        private bool _isEditMode;
        /// <summary>
        /// This field and the other _original fields are set in LoadSettings and compared by
        /// CanExecuteSaveCommand to detect changes.
        /// </summary>
        private AckStates _originalAckState;
        private CustomSituationModel _originalSituation;
        private string _originalSourceDeviceId;
        private bool _originalUseAnySourceDevice;
        private PropertyModel _selectedDevice;
        private CustomSituationModel _selectedSituation;
        private int _selectedSituationCategoriesTypeIndex;
        private SituationModel _subscription;
        private bool _useAnySourceDevice;
        private bool _useSpecificSourceDevice;
        private bool _useDefaultAckState;
        private bool _originalDefaultAckState;

        public ObservableCollection<PropertyModel> DeviceList { get; } = new ObservableCollection<PropertyModel>();

        /// <summary>
        /// Keyed by SituationType, the same string that is stored into Subscription.Type on save.
        /// </summary>
        public ObservableKeyedList<string, CustomSituationModel> MasterList { get; } = new ObservableKeyedList<string, CustomSituationModel>(
            situation => situation.SituationType);

        public AddOrEditSubscriptionWindowViewModel(SituationModel editSubscription = null, bool isDuplicate = false)
        {
            IsDuplicate = isDuplicate;
            IsEditMode = (editSubscription != null);
            SelectionChangedCommand = new RelayCommand(ExecuteSelectionChangedCommand);
            SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, CanExecuteSaveCommand);
            // Live filtering is off, so the view re-filters only when FilterText or the category
            // index call Refresh.
            SituationsView = new ListCollectionView(MasterList)
            {
                IsLiveFiltering = false,
                Filter = OnFilter
            };
            // LoadSettings must run first so that SelectedSituation is known. The selection
            // handler then clears DeviceList and recomputes SelectedDevice and UseAnySourceDevice
            // from Subscription.SourceDeviceId.
            LoadSettings(editSubscription);
            ExecuteSelectionChangedCommand();
        }

        public RelayCommand<ICloseable> SaveCommand { get; }

        public RelayCommand SelectionChangedCommand { get; }

        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        public CustomSituationModel OriginalSituation
        {
            get { return _originalSituation; }
            set { Set(ref _originalSituation, value); }
        }

        public AckStates OriginalAckState
        {
            get { return _originalAckState; }
            set { Set(ref _originalAckState, value); }
        }

        public CustomSituationModel SelectedSituation
        {
            get { return _selectedSituation; }
            set { Set(ref _selectedSituation, value); }
        }

        public SituationModel Subscription
        {
            get { return _subscription; }
            set { Set(ref _subscription, value); }
        }

        public string OriginalSourceDeviceId
        {
            get { return _originalSourceDeviceId; }
            set { Set(ref _originalSourceDeviceId, value); }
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

        public ICollectionView SituationsView { get; }

        public string FilterText
        {
            get { return _filterText; }
            set
            {
                Set(ref _filterText, value);
                SituationsView.Refresh();
            }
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

        public bool UseAnySourceDevice
        {
            get { return _useAnySourceDevice; }
            set { Set(ref _useAnySourceDevice, value); }
        }

        public bool UseSpecificSourceDevice
        {
            get { return _useSpecificSourceDevice; }
            set { Set(ref _useSpecificSourceDevice, value); }
        }

        public bool UseDefaultAckState
        {
            get { return _useDefaultAckState; }
            set { Set(ref _useDefaultAckState, value); }
        }

        public bool HasSourceDevices
        {
            get { return _hasSourceDevices; }
            set { Set(ref _hasSourceDevices, value); }
        }

        public PropertyModel SelectedDevice
        {
            get { return _selectedDevice; }
            set { Set(ref _selectedDevice, value); }
        }

        public int SelectedSituationCategoriesTypeIndex
        {
            get { return _selectedSituationCategoriesTypeIndex; }
            set
            {
                // Set returns true only when the value really changed, so reselecting the same
                // category does not re-filter.
                if (Set(ref _selectedSituationCategoriesTypeIndex, value))
                {
                    SituationsView.Refresh();
                }
            }
        }

        /// <summary>
        /// Requires a situation, and a device with a non-empty id unless any source is chosen.
        /// Create and duplicate modes then pass. In plain edit mode, Save is enabled only when the
        /// type, device, any-source flag, default-ack flag or ack state differs from the loaded
        /// values.
        /// </summary>
        private bool CanExecuteSaveCommand(ICloseable window)
        {
            if (SelectedSituation == null)
                return false;

            if (!UseAnySourceDevice)
            {
                if (string.IsNullOrEmpty(SelectedDevice?.Value))
                    return false;
            }

            if (IsEditMode && !IsDuplicate)
            {
                // Example: an edit of type X on device D with nothing touched makes every
                // comparison equal, so Save stays disabled.
                return (SelectedSituation.SituationType != (OriginalSituation?.SituationType ?? string.Empty) ||
                        OriginalSourceDeviceId != SelectedDevice?.Value ||
                        OriginalSourceDeviceId != Subscription.SourceDeviceId ||
                        UseAnySourceDevice != _originalUseAnySourceDevice ||
                        UseDefaultAckState != _originalDefaultAckState ||
                        Subscription.AckState != OriginalAckState);
            }

            return true;
        }

        /// <summary>
        /// Rebuilds DeviceList for the selected situation's service type. Service entries use the
        /// host device id as Value, so several entries can share one id. AccessPoint adds nothing,
        /// and any other type lists all devices.
        /// </summary>
        private void ExecuteSelectionChangedCommand()
        {
            DeviceList.Clear();

            if (SelectedSituation == null)
            {
                // With no situation there is nothing to list, so the dialog falls back to any
                // source.
                HasSourceDevices = false;
                UseAnySourceDevice = true;
                return;
            }

            switch (SelectedSituation.ServiceType)
            {
                case ServiceType.AlarmInput:
                    {
                        foreach (var ai in VxService.AllAlarmInputs)
                        {
                            DeviceList.Add(new PropertyModel(ai.Name, ai.HostDevice.Id));
                        }
                    }
                    break;

                case ServiceType.DataSource:
                    {
                        foreach (var ds in VxService.AllDataSources)
                        {
                            DeviceList.Add(new PropertyModel(ds.Name, ds.HostDevice.Id));
                        }
                    }
                    break;

                case ServiceType.DataStorage:
                    {
                        foreach (var ds in VxService.AllDataStorages)
                        {
                            DeviceList.Add(new PropertyModel(ds.Name, ds.HostDevice.Id));
                        }
                    }
                    break;

                case ServiceType.Monitor:
                    {
                        foreach (var mon in VxService.AllMonitors)
                        {
                            DeviceList.Add(new PropertyModel(mon.Name, mon.HostDevice.Id));
                        }
                    }
                    break;

                case ServiceType.RelayOutput:
                    {
                        foreach (var ro in VxService.AllRelayOutputs)
                        {
                            DeviceList.Add(new PropertyModel(ro.Name, ro.HostDevice.Id));
                        }
                    }
                    break;
                case ServiceType.AccessPoint:
                    break;
                default:
                    {
                        foreach (var dev in VxService.AllDevices)
                        {
                            DeviceList.Add(new PropertyModel(dev.Name, dev.Id));
                        }
                    }
                    break;
            }

            // FirstOrDefault picks the first entry whose host id matches the stored source.
            var matchingDevice = DeviceList.FirstOrDefault(dev => dev.Value == Subscription.SourceDeviceId);
            SelectedDevice = matchingDevice;
            HasSourceDevices = DeviceList.Count > 0;
            // Any source is forced when the stored id has no match in the new list, or when the
            // list is empty, as it is for AccessPoint.
            UseAnySourceDevice = (matchingDevice == null || !HasSourceDevices);
        }

        private void ExecuteSaveCommand(ICloseable window)
        {
            if (window == null) return;

            // SelectedSituation is dereferenced here without a null check, unlike in
            // CanExecuteSaveCommand.
            if (string.IsNullOrEmpty(SelectedSituation.SituationType))
                return;

            Subscription.Type = SelectedSituation.SituationType;

            // Any source clears the id and sets the display name. A specific device is written
            // only when its id differs, so an unchanged choice keeps the stored name.
            if (UseAnySourceDevice)
            {
                Subscription.SourceDeviceId = null;
                Subscription.SourceDeviceName = "Any Source";
            }
            else if (SelectedDevice.Value != Subscription.SourceDeviceId)
            {
                Subscription.SourceDeviceId = SelectedDevice.Value;
                Subscription.SourceDeviceName = SelectedDevice.Key;
            }

            if (UseDefaultAckState)
            {
                // Otherwise the bound AckState is saved as chosen; the default flag replaces it
                // with Default.
                Subscription.AckState = AckStates.Default;
            }

            window.DialogResult = true;
            window.Close();
        }

        private void LoadSettings(SituationModel editSubscription)
        {
            MasterList.AddRange(VxService.AllSituations);
            SituationsView.Filter = OnFilter;

            if (IsEditMode)
            {
                HeaderText = IsDuplicate ? "Duplicate the Subscription" : "Edit the Subscription";
                HeaderEmphasisText = editSubscription?.Type;
                Subscription = new SituationModel(editSubscription);
                OriginalAckState = Subscription.AckState;
                _originalDefaultAckState = false;

                // A stored Default is shown as the default flag checked over an explicit
                // AckNeeded. The original is set to AckNeeded too, so change detection compares
                // like with like; Save writes Default back while the flag stays checked.
                if (Subscription.AckState == AckStates.Default)
                {
                    UseDefaultAckState = _originalDefaultAckState = true;
                    Subscription.AckState = OriginalAckState = AckStates.AckNeeded;
                }

                // An empty source id means the subscription accepts any source.
                if (string.IsNullOrEmpty(Subscription.SourceDeviceId))
                {
                    UseAnySourceDevice = _originalUseAnySourceDevice = true;
                }
                else
                {
                    OriginalSourceDeviceId = Subscription.SourceDeviceId;
                    UseSpecificSourceDevice = true;
                }
            }
            else
            {
                HeaderText = "Create a new Subscription";
                HeaderEmphasisText = null;
                Subscription = new SituationModel(-1);
                Subscription.AckState = AckStates.AckNeeded;
                // A new subscription starts with any source, the default ack state and the first
                // situation. MasterList.First throws when VxService returns no situations.
                UseAnySourceDevice = _originalUseAnySourceDevice = UseDefaultAckState = true;
                SelectedSituation = MasterList.First();
            }

            if (!string.IsNullOrEmpty(editSubscription?.Type))
            {
                // If no situation matches the stored type, SelectedSituation stays unset in edit
                // mode, so Save stays disabled until the user picks one.
                OriginalSituation = VxService.AllSituations.FirstOrDefault(sit => sit.SituationType == editSubscription.Type);

                if(OriginalSituation != null)
                {
                    SelectedSituation = OriginalSituation;
                }
            }
            else if (!string.IsNullOrEmpty(Subscription.SourceDeviceId))
            {
                // Reached only when the type is empty but a source id exists; the id is used as
                // both name and value.
                var storedDevice = new PropertyModel(Subscription?.SourceDeviceId, Subscription?.SourceDeviceId);
                DeviceList.Add(storedDevice);
                SelectedDevice = storedDevice;
            }
        }

        /// <summary>
        /// Items that are not CustomSituationModel always pass. Index 0 shows every category; any
        /// other index keeps situations whose Type equals the entry at that index in
        /// SituationTypesFiltering. Non-empty filter text must also occur in the name, ignoring
        /// case under the current culture. Example: index 0 with text "mot" keeps a situation named
        /// "Motion".
        /// </summary>
        private bool OnFilter(object item)
        {
            var situation = item as CustomSituationModel;

            if (situation == null)
            {
                return true;
            }

            var result = true;

            if (SelectedSituationCategoriesTypeIndex != 0)
            {
                result = (situation.Type == Constants.SituationTypesFiltering[SelectedSituationCategoriesTypeIndex]);
            }

            if (!string.IsNullOrEmpty(FilterText))
            {
                result = result && situation.Name.IndexOf(_filterText, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
            }

            return result;
        }
    }
}
