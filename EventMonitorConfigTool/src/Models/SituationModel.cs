/*
 * Holds one situation rule for editing: its acknowledgement state, alarm state, type, source
 * device, valid time filter, and lists of commands and key/value properties. It is filled from a
 * VxEvents.vxSituation or copied from another model, and GetVxSituation builds a new vxSituation
 * from the current values, dropping the parts of the time filter whose sections are switched off.
 * GetAckState and GetAckStateString convert between the Vx text for acknowledgement states and the
 * AckStates enum.
 */
using System.Collections.ObjectModel;
using System.Linq;
using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.Extensions;
using Pelco.Phoenix.Common.ViewModel;
using VxEvents;

namespace EventMonitorConfigTool.Models
{
    public class SituationModel : SeObservableObject
    {
        #region Properties & Fields

        private AckStates _ackState;
        /// <summary>
        /// Both collections start empty, so constructors that do not fill them still hand out
        /// usable lists.
        /// </summary>
        private ObservableCollection<PropertyModel> _properties = new ObservableCollection<PropertyModel>();
        private ObservableCollection<CommandModel> _commands = new ObservableCollection<CommandModel>();
        private string _sourceDeviceId, _sourceDeviceName;
        private int _alarmState;
        private string _type;
        private TimeFilterModel _timeFilter;

        #endregion

        #region Constructors

        /// <summary>
        /// Starts an empty situation for the given alarm state, with Default acknowledgement, empty
        /// strings and a new time filter.
        /// </summary>
        public SituationModel(int alarmState)
        {
            AckState = AckStates.Default;
            AlarmState = alarmState;
            Type = string.Empty;
            SourceDeviceId = string.Empty;
            SourceDeviceName = string.Empty;
            TimeFilter = new TimeFilterModel();
        }

        
        /// <summary>
        /// Loads from Vx form; null command or property arrays leave the matching list empty.
        /// </summary>
        public SituationModel(VxEvents.vxSituation situation)
        {
            // An unrecognised or null acknowledgement string becomes Default.
            AckState = GetAckState(situation.AckState);
            AlarmState = situation.AlarmState;
            Type = situation.Type;
            SourceDeviceId = situation.SourceDeviceId;
            SourceDeviceName = situation.SourceDeviceId;
            TimeFilter = new TimeFilterModel(situation.ValidTimeFilter);
            if (situation.commands != null)
            {
                foreach (var command in situation.commands)
                {
                    Commands.Add(new CommandModel(command));
                }
            }
            if (situation.properties != null)
            {
                foreach (var property in situation.properties)
                {
                    Properties.Add(new PropertyModel(property.Key, property.Value));
                }
            }
        }

        /// <summary>
        /// Copies through UpdateSituationDetails, so the new model holds the same TimeFilter object
        /// as the source.
        /// </summary>
        public SituationModel(SituationModel other)
        {
            UpdateSituationDetails(other);
        }

        #endregion

        #region Public Methods

        public AckStates AckState { get => _ackState; set => Set(ref _ackState, value); }
        public string SourceDeviceId { get => _sourceDeviceId; set => Set(ref _sourceDeviceId, value); }
        public string SourceDeviceName { get => _sourceDeviceName; set => Set(ref _sourceDeviceName, value); }
        public string Type { get => _type; set => Set(ref _type, value); }
        public int AlarmState { get => _alarmState; set => Set(ref _alarmState, value); }
        public ObservableCollection<PropertyModel> Properties { get => _properties; set => Set(ref _properties, value); }
        public ObservableCollection<CommandModel> Commands { get => _commands; set => Set(ref _commands, value); }
        public TimeFilterModel TimeFilter { get => _timeFilter; set => Set(ref _timeFilter, value); }

        /// <summary>
        /// Gets a Vx situation object for the current situation wizard model.
        /// </summary>
        /// <returns>a Vx formatted situation object</returns>
        public VxEvents.vxSituation GetVxSituation()
        {
            // Default acknowledgement is sent as null by GetAckStateString, and Type and
            // SourceDeviceId go out as null when HasValue returns false. SourceDeviceName is not
            // written.
            VxEvents.vxSituation vxSituation = new VxEvents.vxSituation()
            {
                AckState = GetAckStateString(AckState),
                AlarmState = AlarmState,
                Type = Type.HasValue() ? Type : null,
                SourceDeviceId = SourceDeviceId.HasValue() ? SourceDeviceId : null,
                ValidTimeFilter = TimeFilter.Clone().TimeFilter,
            };

            // The filter is a copy of the model's, so clearing its parts here leaves the model's
            // own filter as it is.
            if (vxSituation.ValidTimeFilter != null)
            {
                // Each switch that is off drops its part, so the Vx filter carries only enabled
                // sections; start and end times are dropped as a pair.
                if (!TimeFilter.AreDaysEnabled)
                    vxSituation.ValidTimeFilter.DaysOfMonth = null;
                if (!TimeFilter.AreWeekdaysEnabled)
                    vxSituation.ValidTimeFilter.DaysOfWeek = null;
                if (!TimeFilter.AreTimesEnabled)
                {
                    vxSituation.ValidTimeFilter.EndTime = null;
                    vxSituation.ValidTimeFilter.StartTime = null;
                }
            }

            // A null collection leaves the matching Vx array unset; an empty one gives a
            // zero-length array.
            if (Commands != null)
            {
                vxSituation.commands = new Command[Commands.Count];
                for (var i = 0; i < Commands.Count; i++)
                {
                    // Each command converts itself, and the array keeps the collection's order.
                    vxSituation.commands[i] = Commands[i].GetVxCommand();
                }
            }

            if (Properties != null)
            {
                vxSituation.properties = new VxEvents.SituationProperty[Properties.Count];
                for (int i = 0; i < Properties.Count; ++i)
                {
                    vxSituation.properties[i] = new VxEvents.SituationProperty()
                    {
                        Key = Properties[i].Key,
                        Value = Properties[i].Value
                    };
                }
            }            
            return vxSituation;
        }

        /// <summary>
        /// A null source leaves this model unchanged. The lists are cleared and refilled in place,
        /// so the collection objects themselves stay the same; TimeFilter is assigned by reference,
        /// so both models then hold one filter.
        /// </summary>
        public void UpdateSituationDetails(SituationModel situation)
        {
            if (situation == null)
                return;

            AckState = situation.AckState;
            AlarmState = situation.AlarmState;
            Type = situation.Type;
            SourceDeviceId = situation.SourceDeviceId;
            SourceDeviceName = situation.SourceDeviceName;
            TimeFilter = situation.TimeFilter;
            Commands.Clear();
            Properties.Clear();
            if (situation.Commands != null)
            {
                Commands.AddRange(situation.Commands);
            }
            if (situation.Properties != null)
            {
                Properties.AddRange(situation.Properties);
            }
        }

        /// <summary>
        /// Get an ack state from a xml situation.
        /// </summary>
        /// <param name="state">state to convert</param>
        /// <returns>acknowledgement state</returns>
        public AckStates GetAckState(string state)
        {
            // Matches the exact, case-sensitive Vx names; anything else, null included, gives
            // Default.
            switch (state)
            {
                case "NoAckNeeded":
                    return AckStates.NoAckNeeded;
                case "Acked":
                    return AckStates.Acked;
                case "AutoAcked":
                    return AckStates.AutoAcked;
                case "Silenced":
                    return AckStates.Silenced;
                case "AckNeeded":
                    return AckStates.AckNeeded;
                default:
                    return AckStates.Default;
            }
        }

        /// <summary>
        /// Get the ack state string from an ack state enum.
        /// </summary>
        /// <param name="state">state to convert</param>
        /// <returns>xml version of the ack state</returns>
        public string GetAckStateString(AckStates state)
        {
            // Inverse of GetAckState for the five named states; Default yields null, so an unknown
            // string read in and written back ends as null.
            switch (state)
            {
                case AckStates.NoAckNeeded:
                    return "NoAckNeeded";
                case AckStates.Acked:
                    return "Acked";
                case AckStates.AutoAcked:
                    return "AutoAcked";
                case AckStates.Silenced:
                    return "Silenced";
                case AckStates.AckNeeded:
                    return "AckNeeded";
                default:
                    return null;
            }
        }

        #endregion
    }
}
