/*
 * Holds one editable event-monitor alarm definition and converts it to and from the VxEvents Alarm
 * type. The conversion constructor copies an Alarm's scalar fields and sorts its situations into
 * an "off" slot (AlarmState 0) and an "on" slot (any other state). GetVxAlarm goes the other way:
 * empty strings become null, and only non-null situations are packed into the situation array.
 * UpdateAlarmDetails copies every property from another model, and the copy constructor reuses it.
 * Every property setter goes through the base class Set helper.
 */
using Pelco.Phoenix.Common.Extensions;
using Pelco.Phoenix.Common.ViewModel;
using System.Collections.Generic;
using VxEvents;

namespace EventMonitorConfigTool.Models
{
    /// <summary>
    /// Contains information of a Monitor Event Alarm definition
    /// </summary>
    /// <seealso cref="Pelco.Phoenix.Common.ViewModel.SeObservableObject" />
    public class AlarmModel : SeObservableObject
    {
        /// <summary>
        /// Backing fields for the observable properties; each is written only through Set in its
        /// property setter.
        /// </summary>
        private string _bitMask;
        private string _generatorDeviceId;
        private bool _isOfflineAlarm;
        private string _name;
        private int _number;
        private SituationModel _offSituation;
        private SituationModel _onSituation;
        private string _registerAddress;
        private string _sourceDeviceId;
        private string _sourceDeviceName;
        private string _threshold;
        private string _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmModel" /> class.
        /// </summary>
        /// <param name="isOfflineAlarm">if set to <c>true</c> this alarm is for offline events.</param>
        public AlarmModel(bool isOfflineAlarm)
        {
            // Strings start empty rather than null, and both situations are created here, so a new
            // alarm has a non-null value in every slot until something replaces it.
            Name = string.Empty;
            Number = 0;
            GeneratorDeviceId = string.Empty;
            SourceDeviceId = string.Empty;
            SourceDeviceName = string.Empty;
            RegisterAddress = string.Empty;
            BitMask = string.Empty;
            Threshold = string.Empty;
            Value = string.Empty;
            OnSituation = new SituationModel(1);
            OffSituation = new SituationModel(0);
            IsOfflineAlarm = isOfflineAlarm;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmModel" /> class.
        /// </summary>
        /// <param name="alarm">The alarm.</param>
        /// <param name="isOfflineAlarm">if set to <c>true</c> this alarm is for offline events.</param>
        public AlarmModel(Alarm alarm, bool isOfflineAlarm)
        {
            // The scalar fields are copied as they come from the Alarm, so a null field there
            // stays null here; IsOfflineAlarm comes from the caller because the Alarm does not
            // supply it.
            Name = alarm.Name;
            Number = alarm.Number;
            GeneratorDeviceId = alarm.GeneratorDeviceId;
            SourceDeviceId = alarm.SourceDeviceId;
            SourceDeviceName = alarm.SourceDeviceId;
            RegisterAddress = alarm.RegisterAddress;
            BitMask = alarm.BitMask;
            Threshold = alarm.Threshold;
            Value = alarm.Value;
            IsOfflineAlarm = isOfflineAlarm;

            // With no situations, both OnSituation and OffSituation stay null, and GetVxAlarm
            // later produces an empty situation array for this alarm.
            if (alarm.Situations == null)
            {
                return;
            }

            // Each situation goes to a slot by AlarmState: 0 fills OffSituation and any other
            // value fills OnSituation. If two situations share a slot, the later one wins. For
            // example, states [0, 1, 0] leave OffSituation built from the third entry. A slot with
            // no matching situation stays null.
            foreach (vxSituation situation in alarm.Situations)
            {
                if (situation.AlarmState == 0)
                {
                    OffSituation = new SituationModel(situation);
                }
                else
                {
                    OnSituation = new SituationModel(situation);
                }
            }
        }

        /// <summary>
        /// Gets or sets the bit mask.
        /// </summary>
        /// <value>
        /// The bit mask.
        /// </value>
        public string BitMask
        {
            get { return _bitMask; }
            set { Set(ref _bitMask, value); }
        }

        public string GeneratorDeviceId
        {
            get { return _generatorDeviceId; }
            set { Set(ref _generatorDeviceId, value); }
        }

        public bool IsOfflineAlarm
        {
            get { return _isOfflineAlarm; }
            set { Set(ref _isOfflineAlarm, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public int Number
        {
            get { return _number; }
            set { Set(ref _number, value); }
        }

        public SituationModel OffSituation
        {
            get { return _offSituation; }
            set { Set(ref _offSituation, value); }
        }

        public SituationModel OnSituation
        {
            get { return _onSituation; }
            set { Set(ref _onSituation, value); }
        }

        public string RegisterAddress
        {
            get { return _registerAddress; }
            set { Set(ref _registerAddress, value); }
        }

        public string SourceDeviceId
        {
            get { return _sourceDeviceId; }
            set { Set(ref _sourceDeviceId, value); }
        }

        public string SourceDeviceName
        {
            get { return _sourceDeviceName; }
            set { Set(ref _sourceDeviceName, value); }
        }

        public string Threshold
        {
            get { return _threshold; }
            set { Set(ref _threshold, value); }
        }

        public string Value
        {
            get { return _value; }
            set { Set(ref _value, value); }
        }

        /// <summary>
        /// Copies through UpdateAlarmDetails. If other is null, that method returns at once, so
        /// strings stay null, Number stays 0, IsOfflineAlarm stays false and both situations stay
        /// null, unlike the other constructors.
        /// </summary>
        public AlarmModel(AlarmModel other)
        {
            UpdateAlarmDetails(other);
        }

        /// <summary>
        /// Gets the vx alarm from the alarm model.
        /// </summary>
        /// <returns>The <see cref="Alarm" /> - an instance of an alarm to be submitted to vxview.</returns>
        public Alarm GetVxAlarm()
        {
            // String fields for which HasValue is false are sent as null instead of as their
            // current value; Number is always sent as is.
            Alarm alarm = new Alarm
            {
                Name = Name.HasValue() ? Name : null,
                Number = Number,
                GeneratorDeviceId = GeneratorDeviceId.HasValue() ? GeneratorDeviceId : null,
                SourceDeviceId = SourceDeviceId.HasValue() ? SourceDeviceId : null,
                RegisterAddress = RegisterAddress.HasValue() ? RegisterAddress : null,
                BitMask = BitMask.HasValue() ? BitMask : null,
                Threshold = Threshold.HasValue() ? Threshold : null,
                Value = Value.HasValue() ? Value : null
            };

            // Only non-null situations are packed, with OnSituation first, so the array holds 0, 1
            // or 2 entries. For example, an alarm loaded without an off situation produces a
            // one-element array holding the on situation's GetVxSituation result.
            List<SituationModel> validSituations = new List<SituationModel>();

            if (OnSituation != null)
            {
                validSituations.Add(OnSituation);
            }

            if (OffSituation != null)
            {
                validSituations.Add(OffSituation);
            }

            alarm.Situations = new vxSituation[validSituations.Count];

            for (int i = 0; i < validSituations.Count; i++)
            {
                alarm.Situations[i] = validSituations[i].GetVxSituation();
            }

            return alarm;
        }

        /// <summary>
        /// Updates the alarm details.
        /// </summary>
        /// <param name="alarm">The alarm.</param>
        public void UpdateAlarmDetails(AlarmModel alarm)
        {
            // A null source leaves this model unchanged.
            if (alarm == null)
            {
                return;
            }

            Name = alarm.Name;
            Number = alarm.Number;
            SourceDeviceId = alarm.SourceDeviceId;
            SourceDeviceName = alarm.SourceDeviceName;
            RegisterAddress = alarm.RegisterAddress;
            BitMask = alarm.BitMask;
            GeneratorDeviceId = alarm.GeneratorDeviceId;
            Threshold = alarm.Threshold;
            Value = alarm.Value;
            // The situation models are assigned as references, not cloned, so changes made through
            // one model's situation objects are visible through the other model.
            OnSituation = alarm.OnSituation;
            OffSituation = alarm.OffSituation;
            IsOfflineAlarm = alarm.IsOfflineAlarm;
        }
    }
}
