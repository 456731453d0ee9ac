/*
 * View model for a modal dialog that edits a list of CommandModel objects, each an action such as
 * showing a camera on a monitor, moving a PTZ camera to a preset, running a pattern, setting a
 * relay or adding a bookmark. The constructor copies the incoming commands into Commands and loads
 * monitors and cameras from the VideoXpert service. All editing goes through shared editor
 * properties (SelectedMonitor, SelectedCameraNumber, SelectedPreset and so on) rather than through
 * the models directly. When the grid selection moves, UpdateCommand writes those fields back into
 * the command being left, and ExecuteSelectedCommandChangedCommand resets them and fills them from
 * the newly selected command. ValidateFields checks the editor fields against the selected
 * command's type and reports problems through ErrorText and SecondaryErrorText, which can hold the
 * grid selection in place until they are corrected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
    /// <summary>
    /// Only one command is edited at a time; every Selected* property belongs to whichever command
    /// is SelectedCommand, and no per-command copy of the editor state exists.
    /// </summary>
    internal class EditCommandsWindowViewModel : CommonViewModelBase
    {
        #region Constructor

        /// <summary>
        /// type fills the plain header text and name the emphasised part; commands becomes
        /// OriginalCommands, and LoadSettings builds the working copies from it.
        /// </summary>
        public EditCommandsWindowViewModel(ObservableCollection<CommandModel> commands, string name, string type)
        {
            HeaderText = "Edit Commands for " + type;
            HeaderEmphasisText = name;
            OriginalCommands = commands;

            SelectedCommandChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteSelectedCommandChangedCommand);
            CommandSelectedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteCommandSelectedCommand);

            // Use PreviewMouseDown to respond to a selected command changing since the data binding works correctly.
            PreviewMouseDownCommand = new RelayCommand<MouseButtonEventArgs>(ExecutePreviewMouseDownCommand);

            AddCommandCommand = new RelayCommand(ExecuteAddCommandCommand);
            // Delete and Duplicate act on SelectedCommand, so WPF disables them while nothing is
            // selected.
            DeleteCommandCommand = new RelayCommand(ExecuteDeleteCommandCommand, () => SelectedCommand != null);
            DuplicateCommandCommand = new RelayCommand(ExecuteDuplicateCommandCommand, () => SelectedCommand != null);
            // Save stays disabled while any command still has the name None, so every command must
            // have a type chosen before the dialog can close with a positive result.
            SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand, (ICloseable window) =>
            {
                return Commands.All(cmd => cmd.Name != CommandNames.None);
            });
            // Raised by the camera combo boxes on the preset and pattern editors, so the lists of
            // choices follow the chosen camera.
            SelectedPresetCameraChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteSelectedPresetCameraChangedCommand);
            SelectedPatternCameraChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ExecuteSelectedPatternCameraChangedCommand);

            // Must run after OriginalCommands is assigned, because LoadSettings iterates it to
            // build Commands.
            LoadSettings();
        }

        #endregion Constructor

        #region Commands

        public RelayCommand<ICloseable> SaveCommand { get; }

        public RelayCommand<SelectionChangedEventArgs> SelectedCommandChangedCommand { get; }

        public RelayCommand<SelectionChangedEventArgs> CommandSelectedCommand { get; }

        public RelayCommand<MouseButtonEventArgs> PreviewMouseDownCommand { get; }

        public RelayCommand AddCommandCommand { get; }

        public RelayCommand DeleteCommandCommand { get; }

        public RelayCommand DuplicateCommandCommand { get; }

        public RelayCommand<SelectionChangedEventArgs> SelectedPresetCameraChangedCommand { get; }

        public RelayCommand<SelectionChangedEventArgs> SelectedPatternCameraChangedCommand { get; }

        #endregion Commands

        #region Services

        /// <summary>
        /// Resolved from the service locator on every access, so each use gets whatever instance
        /// the container currently returns.
        /// </summary>
        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        #endregion Services

        #region Properties

        #region OriginalCommands

        private ObservableCollection<CommandModel> _originalCommands;

        /// <summary>
        /// The collection passed in by the caller; this class only reads it, copying its items once
        /// in LoadSettings.
        /// </summary>
        public ObservableCollection<CommandModel> OriginalCommands
        {
            get => _originalCommands;
            set => Set(ref _originalCommands, value);
        }

        #endregion OriginalCommands

        #region Commands

        private ObservableCollection<CommandModel> _commands;

        /// <summary>
        /// Working copies shown in the grid; Add, Delete and Duplicate change this collection, and
        /// UpdateCommand writes the editor fields into its items.
        /// </summary>
        public ObservableCollection<CommandModel> Commands
        {
            get => _commands;
            set => Set(ref _commands, value);
        }

        #endregion Commands

        #region SelectedTimeUnit

        private TimeUnits _selectedTimeUnit;

        /// <summary>
        /// Unit for SelectedTime; the two together give the seek offset that
        /// GetPreviousSecondsValue turns into seconds.
        /// </summary>
        public TimeUnits SelectedTimeUnit
        {
            get => _selectedTimeUnit;
            set => Set(ref _selectedTimeUnit, value);
        }

        #endregion SelectedTimeUnit

        #region SelectedTime

        private int _selectedTime;

        public int SelectedTime
        {
            get => _selectedTime;
            set => Set(ref _selectedTime, value);
        }

        #endregion SelectedTime

        #region ErrorText

        private string _errorText;

        /// <summary>
        /// First validation message from ValidateFields; any non-empty value blocks selecting
        /// another command and blocks Add.
        /// </summary>
        public string ErrorText
        {
            get => _errorText;
            set => Set(ref _errorText, value);
        }

        #endregion ErrorText

        #region SecondaryErrorText

        private string _secondaryErrorText;

        /// <summary>
        /// Second validation message, used when a command type has two required fields, such as
        /// camera and monitor for DisplayCamera.
        /// </summary>
        public string SecondaryErrorText
        {
            get => _secondaryErrorText;
            set => Set(ref _secondaryErrorText, value);
        }

        #endregion SecondaryErrorText

        #region CommandDescription

        private string _commandDescription;

        public string CommandDescription
        {
            get => _commandDescription;
            set => Set(ref _commandDescription, value);
        }

        #endregion CommandDescription

        #region IsLiveSelected

        private bool _isLiveSelected;

        /// <summary>
        /// When true, GetPreviousSecondsValue returns 0 whatever SelectedTime holds.
        /// </summary>
        public bool IsLiveSelected
        {
            get => _isLiveSelected;
            set => Set(ref _isLiveSelected, value);
        }

        #endregion IsLiveSelected

        #region IsSeekSelected

        private bool _isSeekSelected;

        public bool IsSeekSelected
        {
            get => _isSeekSelected;
            set => Set(ref _isSeekSelected, value);
        }

        #endregion IsSeekSelected

        #region SelectedCommand

        private CommandModel _selectedCommand;

        public CommandModel SelectedCommand
        {
            get => _selectedCommand;

            // Mirrors the command's description into CommandDescription; clearing the selection
            // sets it to null through the null-conditional.
            set
            {
                Set(ref _selectedCommand, value);
                CommandDescription = value?.CommandDescription;
            }
        }

        #endregion SelectedCommand

        #region HeaderText

        private string _headerText;

        public string HeaderText
        {
            get => _headerText;
            set => Set(ref _headerText, value);
        }

        #endregion HeaderText

        #region HeaderEmphasisText

        private string _headerEmphasisText;

        public string HeaderEmphasisText
        {
            get => _headerEmphasisText;
            set => Set(ref _headerEmphasisText, value);
        }

        #endregion HeaderEmphasisText

        #region MonitorList

        private ObservableCollection<Monitor> _monitorList;

        public ObservableCollection<Monitor> MonitorList
        {
            get => _monitorList;
            set => Set(ref _monitorList, value);
        }

        #endregion MonitorList

        #region DataSourceList

        private ObservableCollection<DataSource> _dataSourceList;

        public ObservableCollection<DataSource> DataSourceList
        {
            get => _dataSourceList;
            set => Set(ref _dataSourceList, value);
        }

        #endregion DataSourceList

        #region PresetList

        /// <summary>
        /// Created up front because the selection handlers call Clear on it before anything else
        /// assigns it.
        /// </summary>
        private ObservableCollection<Preset> _presetList = new ObservableCollection<Preset>();

        public ObservableCollection<Preset> PresetList
        {
            get => _presetList;
            set => Set(ref _presetList, value);
        }

        #endregion PresetList

        #region SelectedPresetItem

        private Preset _selectedPresetItem;

        public Preset SelectedPresetItem
        {
            get => _selectedPresetItem;

            // Like every setter for a field that ValidateFields checks, this one clears both error
            // texts so a stale message disappears as soon as the user changes the field.
            set
            {
                Set(ref _selectedPresetItem, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedPresetItem

        #region PatternList

        private ObservableCollection<Pattern> _patternList = new ObservableCollection<Pattern>();

        public ObservableCollection<Pattern> PatternList
        {
            get => _patternList;
            set => Set(ref _patternList, value);
        }

        #endregion PatternList

        #region SelectedPatternItem

        private Pattern _selectedPatternItem;

        public Pattern SelectedPatternItem
        {
            get => _selectedPatternItem;

            set
            {
                Set(ref _selectedPatternItem, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedPatternItem

        #region SelectedDataSource

        private DataSource _selectedDataSource;

        public DataSource SelectedDataSource
        {
            get => _selectedDataSource;

            set
            {
                Set(ref _selectedDataSource, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedDataSource

        #region SelectedMonitor

        private Monitor _selectedMonitor;

        public Monitor SelectedMonitor
        {
            get => _selectedMonitor;

            set
            {
                Set(ref _selectedMonitor, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedMonitor

        #region SelectedMonitorNumber

        private int _monitor;

        /// <summary>
        /// Numeric monitor value, used when the command's monitor number matches no entry in
        /// MonitorList, so such a number is kept rather than lost.
        /// </summary>
        public int SelectedMonitorNumber
        {
            get => _monitor;

            set
            {
                Set(ref _monitor, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedMonitorNumber

        #region SelectedCell

        private int _cell;

        public int SelectedCell
        {
            get => _cell;
            set => Set(ref _cell, value);
        }

        #endregion SelectedCell

        #region SelectedCameraNumber

        private int _camera;

        /// <summary>
        /// Numeric camera value, used in the same way when the command's camera matches no camera
        /// in DataSourceList.
        /// </summary>
        public int SelectedCameraNumber
        {
            get => _camera;
            set
            {
                Set(ref _camera, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedCameraNumber

        #region SelectedPreset

        private string _preset;

        /// <summary>
        /// Preset name as text, used when the command's preset is not in PresetList, for example
        /// when the camera is unknown or the service is not logged in.
        /// </summary>
        public string SelectedPreset
        {
            get => _preset;

            set
            {
                Set(ref _preset, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedPreset

        #region SelectedPattern

        private string _pattern;

        public string SelectedPattern
        {
            get => _pattern;

            set
            {
                Set(ref _pattern, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedPattern

        #region SelectedLayout

        private CellLayouts _layout;

        public CellLayouts SelectedLayout
        {
            get => _layout;
            set => Set(ref _layout, value);
        }

        #endregion SelectedLayout

        #region SelectedRelay

        private int _relay;

        public int SelectedRelay
        {
            get => _relay;
            set => Set(ref _relay, value);
        }

        #endregion SelectedRelay

        #region SelectedState

        private bool _state;

        public bool SelectedState
        {
            get => _state;
            set => Set(ref _state, value);
        }

        #endregion SelectedState

        #region SelectedDeviceIp

        private string _deviceIp;

        public string SelectedDeviceIp
        {
            get => _deviceIp;

            set
            {
                Set(ref _deviceIp, value);
                ErrorText = SecondaryErrorText = string.Empty;
            }
        }

        #endregion SelectedDeviceIp

        #region SelectedDescription

        private string _description;

        public string SelectedDescription
        {
            get => _description;
            set => Set(ref _description, value);
        }

        #endregion SelectedDescription

        #region CanEditCategory

        /// <summary>
        /// True only while the selected command still has the name None, so its type can be picked
        /// once and is then locked for that command.
        /// </summary>
        public bool CanEditCategory => SelectedCommand != null && SelectedCommand.Name == CommandNames.None;

        #endregion CanEditCategory

        #endregion Properties

        #region Methods

        /// <summary>
        /// Validates the currently selected command before a click can move the grid selection, and
        /// holds the selection if any field is invalid.
        /// </summary>
        private void ExecutePreviewMouseDownCommand(MouseButtonEventArgs e)
        {
            var dataGrid = e.Source as DataGrid;

            // The grid's SelectedItem is still the command being left, because this runs in the
            // preview phase before the grid processes the click.
            if (!(dataGrid?.SelectedItem is CommandModel cmd))
            {
                return;
            }

            // ValidateFields checks the shared editor fields, which at this point still hold the
            // values of the command being left.
            ValidateFields(cmd);

            if (!string.IsNullOrEmpty(ErrorText) || !string.IsNullOrEmpty(SecondaryErrorText))
            {
                // Must be handled to prevent the selected command from updating until this one is corrected.
                e.Handled = true;
                return;
            }

            // The original click is marked handled, and a MouseDown re-raised at Input priority
            // sends the grid the click once validation has passed.
            e.Handled = true;
            // Queued at Input priority so the new MouseDown is raised after the current input
            // event has finished routing; the new event is raised on the original source, so the
            // grid sees an ordinary click.
            dataGrid.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Recreate the event so the grid handles it, now that validation has taken place.
                RoutedEventArgs mouseDownArgs = new MouseButtonEventArgs(e.MouseDevice, 0, e.ChangedButton)
                {
                    RoutedEvent = UIElement.MouseDownEvent
                };
                (e.OriginalSource as UIElement)?.RaiseEvent(mouseDownArgs);
            }), System.Windows.Threading.DispatcherPriority.Input); 
        }

        /// <summary>
        /// Builds the working state: copies of each original command, every monitor, and only those
        /// data sources whose type is Camera.
        /// </summary>
        private void LoadSettings()
        {
            Commands = new ObservableCollection<CommandModel>();
            foreach (CommandModel command in OriginalCommands)
            {
                // Each command is copied with the CommandModel copy constructor, so the editing
                // done here is made on Commands rather than on the caller's collection.
                Commands.Add(new CommandModel(command));
            }

            MonitorList = new ObservableCollection<Monitor>();
            foreach (Monitor mon in VxService.AllMonitors)
            {
                MonitorList.Add(mon);
            }

            DataSourceList = new ObservableCollection<DataSource>();
            // Non-camera data sources are left out, so the camera combo boxes and the camera
            // lookups in ExecuteSelectedCommandChangedCommand only see cameras.
            foreach (DataSource ds in VxService.AllDataSources.Where(ds => ds.Type == DataSource.Types.Camera))
            {
                DataSourceList.Add(ds);
            }
        }

        /// <summary>
        /// Reloads PresetList for the newly chosen camera and selects its first preset; if the
        /// selection was cleared or the camera has no presets, the list stays empty and
        /// SelectedPresetItem is left as it was.
        /// </summary>
        private void ExecuteSelectedPresetCameraChangedCommand(SelectionChangedEventArgs args)
        {
            PresetList.Clear();
            if (args.AddedItems.Count > 0)
            {
                // The as-cast yields null for a non-DataSource item, which UpdatePresets treats as
                // nothing to load.
                DataSource dataSource = args.AddedItems[0] as DataSource;
                UpdatePresets(dataSource);
            }

            if (PresetList.Count > 0)
            {
                SelectedPresetItem = PresetList[0];
            }
        }

        /// <summary>
        /// Same flow as the preset handler, but filling PatternList and selecting its first
        /// pattern.
        /// </summary>
        private void ExecuteSelectedPatternCameraChangedCommand(SelectionChangedEventArgs args)
        {
            PatternList.Clear();
            if (args.AddedItems.Count > 0)
            {
                DataSource dataSource = args.AddedItems[0] as DataSource;
                UpdatePatterns(dataSource);
            }
            if (PatternList.Count > 0)
            {
                SelectedPatternItem = PatternList[0];
            }
        }

        /// <summary>
        /// Adds the camera's presets to PresetList only when the service is logged in and the
        /// camera is PTZ with a non-null preset collection; it appends without clearing, so each
        /// caller clears the list first.
        /// </summary>
        private void UpdatePresets(DataSource datasource)
        {
            if (VxService.IsLoggedIn && datasource != null && datasource.IsPTZ)
            {
                // Retrieve preset list
                if (datasource.PTZController?.Presets != null)
                {
                    foreach (Preset preset in datasource.PTZController.Presets)
                    {
                        PresetList.Add(preset);
                    }
                }
            }
        }

        /// <summary>
        /// Pattern counterpart of UpdatePresets, with the same conditions and the same need for the
        /// caller to clear PatternList first.
        /// </summary>
        private void UpdatePatterns(DataSource datasource)
        {
            if (VxService.IsLoggedIn && datasource != null && datasource.IsPTZ)
            {
                // Retrieve pattern list
                if (datasource.PTZController?.Patterns != null)
                {
                    foreach (Pattern pattern in datasource.PTZController.Patterns)
                    {
                        PatternList.Add(pattern);
                    }
                }
            }
        }

        /// <summary>
        /// Refuses to add while the current command fails validation, so a new command cannot be
        /// used to leave an invalid one behind; with nothing selected it adds straight away.
        /// </summary>
        private void ExecuteAddCommandCommand()
        {
            if (SelectedCommand != null)
            {
                ValidateFields(SelectedCommand);
                if (!string.IsNullOrEmpty(ErrorText) || !string.IsNullOrEmpty(SecondaryErrorText))
                {
                    return;
                }
            }

            CommandModel newCommand = new CommandModel();
            Commands.Add(newCommand);
            // Selecting the new command moves the editor to it.
            SelectedCommand = newCommand;
        }

        /// <summary>
        /// Asks for confirmation, then removes the selected command from the working list only;
        /// OriginalCommands is left as it was.
        /// </summary>
        private void ExecuteDeleteCommandCommand()
        {
            if (SelectedCommand == null)
            {
                return;
            }

            if (!DialogHelper.ShowDeleteDialog("Command", "the selected command"))
            {
                return;
            }

            // The index is read while SelectedCommand still refers to the command, because after
            // it is set to null there is nothing left to look up.
            int selectedIndex = Commands.IndexOf(SelectedCommand);

            // Clear the selected item to reload the list for the next selected item
            SelectedCommand = null;

            // Remove the current command from the collection
            Commands.RemoveAt(selectedIndex);
        }

        /// <summary>
        /// Copies the model with the copy constructor; edits still held in the editor fields reach
        /// a model only through UpdateCommand, so the copy holds the values last written into it.
        /// </summary>
        private void ExecuteDuplicateCommandCommand()
        {
            CommandModel newCommand = new CommandModel(SelectedCommand);

            Commands.Add(newCommand);
            SelectedCommand = newCommand;
        }

        /// <summary>
        /// Writes the editor fields into command. For monitor, camera, preset and pattern the combo
        /// selection is used when it is set and differs from the stored value; otherwise the
        /// matching plain field is used.
        /// </summary>
        private void UpdateCommand(CommandModel command)
        {
            // Example: command.Monitor 3 and SelectedMonitor number 5 writes 5; with
            // SelectedMonitor null, SelectedMonitorNumber is written, which keeps a monitor number
            // that matched no listed monitor.
            if (SelectedMonitor != null && command.Monitor != SelectedMonitor.Number)
            {
                command.Monitor = SelectedMonitor.Number;
            }
            else
            {
                command.Monitor = SelectedMonitorNumber;
            }

            if (SelectedDataSource != null && command.Camera != SelectedDataSource.Number)
            {
                command.Camera = SelectedDataSource.Number;
            }
            else
            {
                command.Camera = SelectedCameraNumber;
            }

            if (SelectedPresetItem != null && command.Preset != SelectedPresetItem.Name)
            {
                command.Preset = SelectedPresetItem.Name;
            }
            else
            {
                command.Preset = SelectedPreset;
            }

            if (SelectedPatternItem != null && command.Pattern != SelectedPatternItem.Name)
            {
                command.Pattern = SelectedPatternItem.Name;
            }
            else
            {
                command.Pattern = SelectedPattern;
            }

            // Converts the live or seek choice and the time fields back to a single count of
            // seconds.
            command.PreviousSeconds = GetPreviousSecondsValue();
            command.Cell = SelectedCell;
            command.Layout = SelectedLayout;
            command.Relay = SelectedRelay;
            command.State = SelectedState;
            command.DeviceIp = SelectedDeviceIp;
            command.Description = SelectedDescription;
        }

        /// <summary>
        /// Handles a change of grid selection: saves the editor into the command being left, resets
        /// every editor field, then loads the command being selected.
        /// </summary>
        private void ExecuteSelectedCommandChangedCommand(SelectionChangedEventArgs args)
        {
            // This write-back has to come before the reset below, which would otherwise overwrite
            // the edits before they were saved.
            if (args.RemovedItems.Count > 0)
            {
                if (args.RemovedItems[0] is CommandModel oldCommand)
                {
                    UpdateCommand(oldCommand);
                }
            }

            // Defaults for every type, so nothing from the previous command carries over; the
            // error texts are also cleared by these setters.
            SelectedMonitorNumber = 1;
            SelectedCell = 1;
            SelectedCameraNumber = 1;
            SelectedPresetItem = null;
            SelectedPreset = null;
            SelectedPatternItem = null;
            SelectedPattern = null;
            SelectedLayout = CellLayouts.CellLayout1x1;
            SelectedRelay = 1;
            SelectedState = true;
            SelectedDeviceIp = null;
            SelectedDescription = null;

            // Cleared so presets and patterns from the previous camera are not offered for the new
            // command.
            PresetList.Clear();
            PatternList.Clear();

            if (args.AddedItems.Count > 0)
            {
                if (args.AddedItems[0] is CommandModel newCommand)
                {
                    // Set the monitor to the command's monitor #
                    Monitor monitor = MonitorList.FirstOrDefault(mon => mon.Number == newCommand.Monitor);
                    // A matching monitor selects both the combo item and the number; with no match
                    // the combo is cleared and the stored number is kept as text.
                    if (monitor != null)
                    {
                        SelectedMonitor = monitor;
                        SelectedMonitorNumber = monitor.Number;
                    }
                    else
                    {
                        SelectedMonitor = null;
                        SelectedMonitorNumber = newCommand.Monitor;
                    }

                    // Same matching for the camera, against the camera-only DataSourceList.
                    DataSource dataSource = DataSourceList.FirstOrDefault(ds => ds.Number == newCommand.Camera);
                    if (dataSource != null)
                    {
                        SelectedDataSource = dataSource;
                        SelectedCameraNumber = dataSource.Number;
                    }
                    else
                    {
                        SelectedDataSource = null;
                        SelectedCameraNumber = newCommand.Camera;
                    }

                    // Presets are loaded for SelectedDataSource, which is null when the new
                    // command's camera had no match.
                    UpdatePresets(SelectedDataSource);
                    // With no PTZ presets loaded, or no preset of that name, SelectedPresetItem
                    // stays null and the stored name goes into SelectedPreset.
                    var presetItem = PresetList.FirstOrDefault(ptzPreset => ptzPreset.Name == newCommand.Preset);
                    if (presetItem != null)
                    {
                        SelectedPresetItem = presetItem;
                        SelectedPreset = presetItem.Name;
                    }
                    else
                    {
                        SelectedPreset = newCommand.Preset;
                    }

                    UpdatePatterns(SelectedDataSource);
                    var patternItem = PatternList.FirstOrDefault(ptzPattern => ptzPattern.Name == newCommand.Pattern);
                    if (patternItem != null)
                    {
                        SelectedPatternItem = patternItem;
                        SelectedPattern = patternItem.Name;
                    }
                    else
                    {
                        SelectedPattern = newCommand.Pattern;
                    }

                    // Splits the stored seconds into a value and the largest unit that divides it
                    // evenly, and sets the live or seek flags.
                    SetPreviousSecondsValue(newCommand.PreviousSeconds);
                    IsLiveSelected = newCommand.PreviousSeconds == 0;
                    // A stored cell or relay of 0 or less is shown as 1.
                    SelectedCell = newCommand.Cell > 0 ? newCommand.Cell : 1;
                    SelectedLayout = newCommand.Layout;
                    SelectedRelay = newCommand.Relay > 0 ? newCommand.Relay : 1;
                    SelectedState = newCommand.State;
                    SelectedDeviceIp = newCommand.DeviceIp;
                    SelectedDescription = newCommand.Description;
                }
            }

            // CanEditCategory is computed from SelectedCommand, so the view is told to re-read it
            // once the selection has changed.
            NotifyPropertyChanged("CanEditCategory");
            NotifyPropertyChanged("SelectedState");
        }

        /// <summary>
        /// Runs when the selected command's type is changed and fills in defaults for that type;
        /// SelectedCommand must be non-null here because it is read without a check.
        /// </summary>
        private void ExecuteCommandSelectedCommand(SelectionChangedEventArgs args)
        {
            // Set the first camera as the default in the combo box
            DataSource dataSourceItem = DataSourceList.FirstOrDefault();
            // The first camera and first monitor in the lists are used as defaults; both are null
            // when the service returned none, and the monitor and camera fields are then left as
            // they were.
            Monitor monitor = MonitorList.FirstOrDefault();

            CommandDescription = SelectedCommand.CommandDescription;

            // Set defaults after enum change
            switch (SelectedCommand.Name)
            {
                case CommandNames.SetLayout:
                    SelectedLayout = CellLayouts.CellLayout1x1;
                    if (monitor != null)
                    {
                        SelectedMonitor = monitor;
                        SelectedMonitorNumber = monitor.Number;
                    }

                    break;
                case CommandNames.DisplayCamera:
                    SelectedCell = 1;
                    // A new DisplayCamera command starts as live video on cell 1.
                    SelectedTime = 0;
                    IsLiveSelected = true;

                    if (dataSourceItem != null)
                    {
                        SelectedDataSource = dataSourceItem;
                        SelectedCameraNumber = dataSourceItem.Number;
                    }

                    if (monitor != null)
                    {
                        SelectedMonitor = monitor;
                        SelectedMonitorNumber = monitor.Number;
                    }

                    break;
                case CommandNames.DisconnectCamera:
                    SelectedCell = 1;
                    if (monitor != null)
                    {
                        SelectedMonitor = monitor;
                        SelectedMonitorNumber = monitor.Number;
                    }
                    break;
                // The preset name is cleared so a name from another camera does not stay as the
                // default; the first camera is chosen, and its presets load through the camera
                // combo's change handler.
                case CommandNames.GoToPreset:
                    SelectedPreset = null;

                    if (dataSourceItem != null)
                    {
                        SelectedDataSource = dataSourceItem;
                        SelectedCameraNumber = dataSourceItem.Number;
                    }

                    break;
                case CommandNames.RunPattern:
                    SelectedPattern = null;

                    if (dataSourceItem != null)
                    {
                        SelectedDataSource = dataSourceItem;
                        SelectedCameraNumber = dataSourceItem.Number;
                    }

                    break;
                // Relay commands start switched on, on relay 1, with no device address, so an
                // address must be entered before ValidateFields passes.
                case CommandNames.SetRelayState:
                    SelectedState = true;
                    SelectedRelay = 1;
                    SelectedDeviceIp = null;
                    break;
                case CommandNames.SaveMonitorState:
                case CommandNames.RestoreMonitorState:

                    if (monitor != null)
                    {
                        SelectedMonitor = monitor;
                        SelectedMonitorNumber = monitor.Number;
                    }
                    break;
                // A bookmark starts with an empty description rather than null.
                case CommandNames.BookMark:
                    SelectedDescription = string.Empty;

                    if (dataSourceItem != null)
                    {
                        SelectedDataSource = dataSourceItem;
                        SelectedCameraNumber = dataSourceItem.Number;
                    }

                    break;
            }

            // The type has just changed, so CanEditCategory, which depends on the name being None,
            // must be re-read by the view.
            NotifyPropertyChanged("CanEditCategory");
        }

        /// <summary>
        /// Writes the editor fields into the selected command, then closes the window with a true
        /// dialog result; a null window leaves everything untouched.
        /// </summary>
        private void ExecuteSaveCommand(ICloseable window)
        {
            if (window == null)
            {
                return;
            }

            if (SelectedCommand != null)
            {
                UpdateCommand(SelectedCommand);
            }

            window.DialogResult = true;
            window.Close();
        }

        /// <summary>
        /// Example: seek selected with SelectedTime 5 and Minutes gives 300. A negative time is
        /// made positive first, and an unknown unit gives 0.
        /// </summary>
        private int GetPreviousSecondsValue()
        {
            if (IsLiveSelected)
            {
                return 0;
            }

            int seconds = Math.Abs(SelectedTime);
            switch (SelectedTimeUnit)
            {
                case TimeUnits.Seconds:
                    return seconds;
                case TimeUnits.Minutes:
                    return seconds * 60;
                case TimeUnits.Hours:
                    return seconds * 3600;
                case TimeUnits.Days:
                    return seconds * 86400;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Picks the largest unit that divides the value exactly: 7200 gives 2 Hours, 90 gives 90
        /// Seconds, 172800 gives 2 Days.
        /// </summary>
        private void SetPreviousSecondsValue(int seconds)
        {
            seconds = Math.Abs(seconds);

            IsLiveSelected = false;
            IsSeekSelected = false;
            if (seconds == 0)
            {
                IsLiveSelected = true;
            }
            else
            {
                IsSeekSelected = true;
            }

            // Zero passes the first test and becomes 0 Days, which is harmless because
            // IsLiveSelected is already true and the time is then ignored.
            if (seconds % 86400 == 0)
            {
                SelectedTime = seconds / 86400;
                SelectedTimeUnit = TimeUnits.Days;
            }
            else if (seconds % 3600 == 0)
            {
                SelectedTime = seconds / 3600;
                SelectedTimeUnit = TimeUnits.Hours;
            }
            else if (seconds % 60 == 0)
            {
                SelectedTime = seconds / 60;
                SelectedTimeUnit = TimeUnits.Minutes;
            }
            else
            {
                SelectedTime = seconds;
                SelectedTimeUnit = TimeUnits.Seconds;
            }
        }

        /// <summary>
        /// Checks the editor fields needed by command's type and reports the first problem in
        /// ErrorText and, for some types, a second in SecondaryErrorText; both are cleared first,
        /// and types with no case here always pass.
        /// </summary>
        public void ValidateFields(CommandModel command)
        {
            ErrorText = string.Empty;
            SecondaryErrorText = string.Empty;

            switch (command.Name)
            {
                case CommandNames.SetLayout:
                    // A missing monitor is only an error when monitors exist; with an empty
                    // MonitorList the check passes, so commands can still be edited without a
                    // connection.
                    if (SelectedMonitor == null && MonitorList.Count > 0)
                    {
                        ErrorText = "The Monitor can not be empty.";
                        return;
                    }

                    break;
                // DisplayCamera reports the camera in ErrorText and the monitor in
                // SecondaryErrorText, so both problems can show at once.
                case CommandNames.DisplayCamera:
                    if (SelectedDataSource == null && DataSourceList.Count > 0)
                    {
                        ErrorText = "The Camera can not be empty.";
                    }

                    if (SelectedMonitor == null && MonitorList.Count > 0)
                    {
                        SecondaryErrorText = "The Monitor can not be empty.";
                        return;
                    }

                    break;
                case CommandNames.DisconnectCamera:
                    if (SelectedMonitor == null && MonitorList.Count > 0)
                    {
                        ErrorText = "The Monitor can not be empty.";
                        return;
                    }

                    break;
                case CommandNames.GoToPreset:
                    // With no preset list loaded, a typed name is required; with a list loaded, an
                    // item from it must be chosen. Either way the message goes to ErrorText and
                    // the camera problem to SecondaryErrorText.
                    if (PresetList.Count == 0 && string.IsNullOrEmpty(SelectedPreset))
                    {
                        ErrorText = "The Preset can not be empty.";
                    }

                    if (SelectedPresetItem == null && PresetList.Count > 0)
                    {
                        ErrorText = "The Preset can not be empty.";
                    }

                    if (SelectedDataSource == null && DataSourceList.Count > 0)
                    {
                        SecondaryErrorText = "The Camera can not be empty.";
                        return;
                    }

                    break;
                // Here the camera problem goes to SecondaryErrorText and the pattern problem to
                // ErrorText, using the same list-or-typed-name rule as presets.
                case CommandNames.RunPattern:
                    if (SelectedDataSource == null && DataSourceList.Count > 0)
                    {
                        SecondaryErrorText = "The Camera can not be empty.";
                    }

                    if (PatternList.Count == 0 && string.IsNullOrEmpty(SelectedPattern))
                    {
                        ErrorText = "The Pattern can not be empty.";
                    }

                    if (SelectedPatternItem == null && PatternList.Count > 0)
                    {
                        ErrorText = "The Pattern can not be empty.";
                        return;
                    }

                    break;
                case CommandNames.SetRelayState:

                    // The address must be non-empty, match Constants.ValidIpPattern and parse with
                    // IPAddress.TryParse; all three must hold.
                    if (string.IsNullOrEmpty(SelectedDeviceIp))
                    {
                        ErrorText = "The IP address can not be empty.";
                    }
                    else
                    {
                        var ipMatch = Constants.ValidIpPattern.Match(SelectedDeviceIp);
                        if (!ipMatch.Success || !IPAddress.TryParse(SelectedDeviceIp, out IPAddress ipAddress))
                        {
                            ErrorText = "Invalid IP address.";
                        }
                        else
                        {
                            // On success the field is replaced by the address in the form
                            // IPAddress.ToString produces, so the normalised text is what
                            // UpdateCommand later stores.
                            SelectedDeviceIp = ipAddress.ToString();
                        }
                    }

                    // Returns rather than breaks, but nothing follows the switch, so the effect is
                    // the same.
                    return;
                case CommandNames.SaveMonitorState:
                case CommandNames.RestoreMonitorState:

                    if (SelectedMonitor == null && MonitorList.Count > 0)
                    {
                        ErrorText = "The Monitor can not be empty.";
                        return;
                    }

                    break;
                case CommandNames.BookMark:
                    // A bookmark only needs a camera, and only when cameras exist; the description
                    // is not checked.
                    if (SelectedDataSource == null && DataSourceList.Count > 0)
                    {
                        ErrorText = "The Camera can not be empty.";
                    }
                    break;
            }
        }

        #endregion Methods
    }
}
