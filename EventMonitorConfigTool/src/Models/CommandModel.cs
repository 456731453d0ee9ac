/*
 * Holds one editable command in a form the UI can bind to, and converts it to and from the
 * VxEvents Command type. Every command field crosses that boundary as a string: the conversion
 * constructor parses the numbers and maps the name and layout strings to enums, and GetVxCommand
 * formats them back. GetVxCommand fills only the fields that apply to the current command name and
 * leaves the rest null. Every data setter also raises a change for CommandDetail, the computed
 * summary text. Each instance gets a new GUID InternalId that neither Update nor the Command
 * conversion copies.
 */
using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.Extensions;
using Pelco.Phoenix.Common.ViewModel;
using System;
using VxEvents;

namespace EventMonitorConfigTool.Models
{
    public class CommandModel : SeObservableObject
    {
        /// <summary>
        /// Backing fields; the numeric ones use -1 when a new command has no value set.
        /// </summary>
        private int _camera;
        private int _cell;
        private string _deviceIp;
        private string _description;
        private CommandNames _name;
        private int _monitor;
        private string _pattern;
        private string _preset;
        private int _previousSeconds;
        private CellLayouts _layout;
        private int _relay;
        private bool _state;

        public CommandModel()
        {
            // A fresh GUID gives each command its own InternalId, even when two commands hold the
            // same data.
            InternalId = Guid.NewGuid().ToString();
            Name = CommandNames.None;
            // Numbers start at -1 as the "not set" value, the layout starts at 1x1 and State
            // starts false.
            Monitor = -1;
            Cell = -1;
            Camera = -1;
            Preset = string.Empty;
            Pattern = string.Empty;
            Layout = CellLayouts.CellLayout1x1;
            PreviousSeconds = -1;
            Relay = -1;
            State = false;
            DeviceIp = string.Empty;
            Description = string.Empty;
        }

        public CommandModel(VxEvents.Command command)
        {
            InternalId = Guid.NewGuid().ToString();
            // The name and layout go through the lookup methods below, so an unknown string
            // becomes CommandNames.None or CellLayout1x1 instead of throwing.
            Name = GetCommandName(command.Name);
            Preset = command.Preset;
            Pattern = command.Pattern;
            Layout = GetCellLayout(command.Layout);
            DeviceIp = command.DeviceIP;
            Description = command.Description;

            // Each numeric field is parsed separately. A null or non-numeric string leaves that
            // property at the field default of 0, not the -1 the parameterless constructor uses,
            // and raises no change for it. For example, Monitor "3" with Cell null gives Monitor 3
            // and Cell 0.
            if (int.TryParse(command.Monitor, out int monitorNumber))
            {
                Monitor = monitorNumber;
            }

            if (int.TryParse(command.Cell, out int cellNumber))
            {
                Cell = cellNumber;
            }

            if (int.TryParse(command.Camera, out int cameraNumber))
            {
                Camera = cameraNumber;
            }

            if (int.TryParse(command.PreviousSeconds, out int previousSeconds))
            {
                PreviousSeconds = previousSeconds;
            }

            if (int.TryParse(command.Relay, out int relayNumber))
            {
                Relay = relayNumber;
            }

            // State is stored as text in the Command; only a parsed 1 gives true, so "0" or "2"
            // give false and unparsable text leaves it false.
            if (int.TryParse(command.State, out int intState))
            {
                State = intState == 1;
            }
        }

        public CommandModel(CommandModel other)
        {
            // The copy takes a new InternalId before copying the data, so the copy and the source
            // can be told apart. Update ignores a null source, so a null other gives a command
            // with only InternalId set.
            InternalId = Guid.NewGuid().ToString();
            Update(other);
        }

        public int Camera
        {
            get { return _camera; }
            set
            {
                // After storing the value, each data setter raises a change for CommandDetail as
                // well, because that text is built from these fields and has no setter of its own.
                Set(ref _camera, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        public int Cell
        {
            get { return _cell; }
            set
            {
                Set(ref _cell, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets or sets the description of a bookmark command
        /// </summary>
        public string Description
        {
            get { return _description; }
            set
            {
                Set(ref _description, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets or sets the device ip.
        /// </summary>
        /// <value>The device ip.</value>
        public string DeviceIp
        {
            get { return _deviceIp; }
            set
            {
                Set(ref _deviceIp, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets the command detail.
        /// </summary>
        /// <value>The command detail.</value>
        public string CommandDetail
        {
            get
            {
                // The text depends on Name and shows only the fields that command uses. For
                // example, DisplayCamera with Monitor 2, Cell 1, Camera 5 and PreviousSeconds 30
                // gives "Monitor #2 | Cell #1 | Camera #5 | Playback 30 secs"; PreviousSeconds 0
                // shows "Live" instead.
                switch (Name)
                {
                    case CommandNames.SetLayout:
                        return $@"Monitor #{Monitor} | Layout: {Layout.GetDescription()}";
                    case CommandNames.DisplayCamera:
                        return $@"Monitor #{Monitor} | Cell #{Cell} | Camera #{Camera} | {(PreviousSeconds == 0 ? "Live" : $"Playback {PreviousSeconds} secs")}";
                    case CommandNames.DisconnectCamera:
                        return $@"Monitor #{Monitor} | Cell #{Cell}";
                    case CommandNames.GoToPreset:
                        return $@"Camera #{Camera} | {Preset}";
                    case CommandNames.RunPattern:
                        return $@"Camera #{Camera} | {Pattern}";
                    case CommandNames.SetRelayState:
                        // A null DeviceIp is shown as "?" so the summary stays readable.
                        return $@"Relay #{Relay} | State: {(State ? "Activate" : "Deactivate")} | Device IP: {DeviceIp ?? "?"}";
                    case CommandNames.SaveMonitorState:
                    case CommandNames.RestoreMonitorState:
                        return $@"Monitor #{Monitor}";
                    case CommandNames.BookMark:
                        return $@"Camera #{Camera} | Description: {Description ?? "?"}";
                    default:
                        // None, and any value not listed above, shows the raw enum name in
                        // brackets.
                        return $@"Unknown Command Name/Type[{Name}]";
                }
            }
        }

        /// <summary>
        /// Gets the command description.
        /// </summary>
        /// <value>The command description.</value>
        public string CommandDescription
        {
            get
            {
                // Fixed help text for each command name; None and unlisted values give an empty
                // string.
                switch (Name)
                {
                    case CommandNames.DisconnectCamera:
                        return "Remove the camera being displayed on a selected monitor cell";
                    case CommandNames.SetLayout:
                        return "Set the cell layout on a selected monitor";
                    case CommandNames.DisplayCamera:
                        return "Display video on a selected monitor";
                    case CommandNames.GoToPreset:
                        return "Make a camera go to one of its PTZ presets";
                    case CommandNames.RunPattern:
                        return "Make a camera initiate one of its PTZ patterns";
                    case CommandNames.SetRelayState:
                        return "Toggle the relay on a selected device";
                    case CommandNames.SaveMonitorState:
                        return "Save the current state of a selected monitor";
                    case CommandNames.RestoreMonitorState:
                        return "Restore a previously saved state to a selected monitor";
                    case CommandNames.BookMark:
                        return "Bookmark video with an optional description";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets the layout of the cells on the monitor.
        /// </summary>
        public CellLayouts Layout
        {
            get { return _layout; }
            set
            {
                Set(ref _layout, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        public int Monitor
        {
            get { return _monitor; }
            set
            {
                Set(ref _monitor, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public CommandNames Name
        {
            get { return _name; }
            set
            {
                Set(ref _name, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        public string Pattern
        {
            get { return _pattern; }
            set
            {
                Set(ref _pattern, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        public string Preset
        {
            get { return _preset; }
            set
            {
                Set(ref _preset, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        public int PreviousSeconds
        {
            get { return _previousSeconds; }
            set
            {
                Set(ref _previousSeconds, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets or sets the relay.
        /// </summary>
        /// <value>The relay.</value>
        public int Relay
        {
            get { return _relay; }
            set
            {
                Set(ref _relay, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [state].
        /// </summary>
        /// <value><c>true</c> if [state]; otherwise, <c>false</c>.</value>
        public bool State
        {
            get { return _state; }
            set
            {
                Set(ref _state, value);
                NotifyPropertyChanged("CommandDetail");
            }
        }

        /// <summary>
        /// Gets the internal identifier of the command. This is not persisted outside of the tool.
        /// </summary>
        public string InternalId { get; set; }

        /// <summary>
        /// Gets the <see cref="Command"/> that represents the command.
        /// </summary>
        /// <returns>A <see cref="Command"/> that represents the <see cref="CommandModel"/></returns>
        public Command GetVxCommand()
        {
            // Each parameter is filled only for the command names that use it and is null
            // otherwise. For example, GoToPreset with Camera 7 and Preset "P1" gives Name
            // "GoToPreset", Camera "7", Preset "P1", and null Monitor, Cell, Relay, State,
            // DeviceIP, Pattern, Layout, PreviousSeconds and Description.
            Command command = new Command
            {
                Name = GetCommandNameString(Name),
                Relay = Name == CommandNames.SetRelayState ? Relay.ToString() : null,
                State = Name == CommandNames.SetRelayState ? (State ? "1" : "0") : null,
                DeviceIP = Name == CommandNames.SetRelayState ? DeviceIp : null,
                Preset = Name == CommandNames.GoToPreset ? Preset : null,
                Pattern = Name == CommandNames.RunPattern ? Pattern : null,
                Layout = Name == CommandNames.SetLayout ? GetCellLayoutString(Layout) : null,
                PreviousSeconds = Name == CommandNames.DisplayCamera ? PreviousSeconds.ToString() : null,
                Description = Name == CommandNames.BookMark ? Description : null,
                Monitor = null,
                Cell = null,
                Camera = null
            };

            // Monitor is needed by the monitor-state commands and by every command that changes a
            // monitor's cells or layout.
            if (Name == CommandNames.SaveMonitorState ||
                Name == CommandNames.RestoreMonitorState ||
                Name == CommandNames.SetLayout ||
                Name == CommandNames.DisplayCamera ||
                Name == CommandNames.DisconnectCamera)
            {
                command.Monitor = Monitor.ToString();
            }

            // Cell is sent only for the two commands that act on a single monitor cell.
            if (Name == CommandNames.DisplayCamera ||
                Name == CommandNames.DisconnectCamera)
            {
                command.Cell = Cell.ToString();
            }

            // Camera is sent for display, the two PTZ commands and bookmarking; a camera set on
            // any other command is dropped.
            if (Name == CommandNames.DisplayCamera ||
                Name == CommandNames.GoToPreset ||
                Name == CommandNames.RunPattern ||
                Name == CommandNames.BookMark)
            {
                command.Camera = Camera.ToString();
            }

            return command;
        }

        /// <summary>
        /// Updates the command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void Update(CommandModel command)
        {
            // A null source leaves this command unchanged.
            if (command == null)
            {
                return;
            }

            // Every data property is copied through its setter, so each raises its own change plus
            // a CommandDetail change. InternalId is not copied, which keeps this command's
            // identity.
            Name = command.Name;
            Monitor = command.Monitor;
            Cell = command.Cell;
            Camera = command.Camera;
            Preset = command.Preset;
            Pattern = command.Pattern;
            Layout = command.Layout;
            PreviousSeconds = command.PreviousSeconds;
            Relay = command.Relay;
            State = command.State;
            DeviceIp = command.DeviceIp;
            Description = command.Description;
        }

        /// <summary>
        /// Takes the string value and converts it into a command name for this object
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>CommandNames.</returns>
        public CommandNames GetCommandName(string name)
        {
            // The match is exact and case-sensitive, and it accepts the same strings that
            // GetCommandNameString produces. Any other string, including null, gives
            // CommandNames.None.
            switch (name)
            {
                case "DisconnectCamera":
                    return CommandNames.DisconnectCamera;

                case "SetLayout":
                    return CommandNames.SetLayout;

                case "DisplayCamera":
                    return CommandNames.DisplayCamera;

                case "GoToPreset":
                    return CommandNames.GoToPreset;

                case "RunPattern":
                    return CommandNames.RunPattern;

                case "SetRelayState":
                    return CommandNames.SetRelayState;

                case "SaveMonitorState":
                    return CommandNames.SaveMonitorState;

                case "RestoreMonitorState":
                    return CommandNames.RestoreMonitorState;

                case "BookMark":
                    return CommandNames.BookMark;

                default:
                    return CommandNames.None;
            }
        }

        /// <summary>
        /// Takes the command name and converts it to a string
        /// </summary>
        /// <param name="name">The command name.</param>
        /// <returns>System.String.</returns>
        public string GetCommandNameString(CommandNames name)
        {
            // Produces the text the Command type carries in its Name field; each listed name is
            // the exact string that GetCommandName maps back.
            switch (name)
            {
                case CommandNames.DisconnectCamera:
                    return "DisconnectCamera";
                case CommandNames.SetLayout:
                    return "SetLayout";
                case CommandNames.DisplayCamera:
                    return "DisplayCamera";
                case CommandNames.GoToPreset:
                    return "GoToPreset";
                case CommandNames.RunPattern:
                    return "RunPattern";
                case CommandNames.SetRelayState:
                    return "SetRelayState";
                case CommandNames.SaveMonitorState:
                    return "SaveMonitorState";
                case CommandNames.RestoreMonitorState:
                    return "RestoreMonitorState";
                default:
                    return "BookMark";
            }
        }

        /// <summary>
        /// Takes the layout string and converts it to a cell layout enumeration
        /// </summary>
        /// <param name="layout">The layout.</param>
        public CellLayouts GetCellLayout(string layout)
        {
            // The match is exact, including spaces and brackets in the tall and wide forms, for
            // example "1+4 (tall)". Unknown text, null, and "1x1" itself all give CellLayout1x1.
            switch (layout)
            {
                case "1x2":
                    return CellLayouts.CellLayout1x2;
                case "2x1":
                    return CellLayouts.CellLayout2x1;
                case "2x2":
                    return CellLayouts.CellLayout2x2;
                case "2x3":
                    return CellLayouts.CellLayout2x3;
                case "3x2":
                    return CellLayouts.CellLayout3x2;
                case "3x3":
                    return CellLayouts.CellLayout3x3;
                case "4x3":
                    return CellLayouts.CellLayout4x3;
                case "4x4":
                    return CellLayouts.CellLayout4x4;
                case "5x5":
                    return CellLayouts.CellLayout5x5;
                case "1+12":
                    return CellLayouts.CellLayout1plus12;
                case "2+8":
                    return CellLayouts.CellLayout2plus8;
                case "3+4":
                    return CellLayouts.CellLayout3plus4;
                case "1+5":
                    return CellLayouts.CellLayout1plus5;
                case "1+7":
                    return CellLayouts.CellLayout1plus7;
                case "12+1":
                    return CellLayouts.CellLayout12plus1;
                case "8+2":
                    return CellLayouts.CellLayout8plus2;
                case "1+1+4":
                    return CellLayouts.CellLayout1plus1plus4;
                case "1+4 (tall)":
                    return CellLayouts.CellLayout1plus4tall;
                case "1+4 (wide)":
                    return CellLayouts.CellLayout1plus4wide;
                default:
                    return CellLayouts.CellLayout1x1;
            }
        }

        /// <summary>
        /// Takes the enumerated cell layout and converts it to a string
        /// </summary>
        /// <param name="layout">The layout.</param>
        public string GetCellLayoutString(CellLayouts layout)
        {
            // Inverse of GetCellLayout: each layout listed here gives a string that GetCellLayout
            // maps back to the same value, and any other value is written as "1x1".
            switch (layout)
            {
                case CellLayouts.CellLayout1x2:
                    return "1x2";
                case CellLayouts.CellLayout2x1:
                    return "2x1";
                case CellLayouts.CellLayout2x2:
                    return "2x2";
                case CellLayouts.CellLayout2x3:
                    return "2x3";
                case CellLayouts.CellLayout3x2:
                    return "3x2";
                case CellLayouts.CellLayout3x3:
                    return "3x3";
                case CellLayouts.CellLayout4x3:
                    return "4x3";
                case CellLayouts.CellLayout4x4:
                    return "4x4";
                case CellLayouts.CellLayout5x5:
                    return "5x5";
                case CellLayouts.CellLayout1plus12:
                    return "1+12";
                case CellLayouts.CellLayout2plus8:
                    return "2+8";
                case CellLayouts.CellLayout3plus4:
                    return "3+4";
                case CellLayouts.CellLayout1plus5:
                    return "1+5";
                case CellLayouts.CellLayout1plus7:
                    return "1+7";
                case CellLayouts.CellLayout12plus1:
                    return "12+1";
                case CellLayouts.CellLayout8plus2:
                    return "8+2";
                case CellLayouts.CellLayout1plus1plus4:
                    return "1+1+4";
                case CellLayouts.CellLayout1plus4tall:
                    return "1+4 (tall)";
                case CellLayouts.CellLayout1plus4wide:
                    return "1+4 (wide)";
                default:
                    return "1x1";
            }
        }
    }
}
