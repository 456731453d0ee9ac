/*
 * Holds one alarm device's settings for binding in the tool, and converts them to and from the Vx
 * AlarmDevice type. Loading from a Vx device copies every field and turns its alarms into
 * AlarmModel items, with the online/offline alarm first; GetVxAlarmDevice turns them back. Edits
 * are made on a copy built by Clone or the copy constructor, and Update writes the copy's values
 * back onto the original. Setters also raise change events for the computed Summary,
 * IdentityString and EnableString so bound views refresh.
 */
using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace EventMonitorConfigTool.Models
{
	/// <summary>
	/// Change events come from CommonViewModelBase through Set and NotifyPropertyChanged;
	/// ICloneable is met by Clone, which leaves the alarms out.
	/// </summary>
	public class AlarmDeviceModel : CommonViewModelBase, ICloneable
	{
		/// <summary>
		/// Settings are kept as the strings the Vx device holds, with no parsing or checks here;
		/// only IsDead reads Die as a number.
		/// </summary>
		private string _deviceIp;
		private string _deviceName;
		private string _deviceType;
		private string _deviceVendor;
		private string _die;
		private bool _enabled;
		private string _heartbeatFrequency;
		private string _heartbeatGap;
		private string _heartbeatRecovery;
		private string _interfaceType;
		private string _modbusBitMask;
		private string _modbusRegisterAddress;
		private string _numberInputs;
		private string _numberOutputs;
		private string _pollFrequency;
		private string _tcpPort;

		/// <summary>
		/// Starts with an empty alarm list, every string setting null and Enabled false.
		/// </summary>
		public AlarmDeviceModel()
		{
			Alarms = new ObservableCollection<AlarmModel>();
		}

		/// <summary>
		/// Copies the sixteen edited settings through the setters; StartInputs, StartOutputs,
		/// StartHolding and UnitId are not copied and stay null on the copy.
		/// </summary>
		public AlarmDeviceModel(AlarmDeviceModel copyModel, bool includeAlarms = false)
		{
			// Don't use the internal backing fields, they are uninit'd and we don't want to publish a changed event for them.
			DeviceType = copyModel.DeviceType;
			DeviceVendor = copyModel.DeviceVendor;
			DeviceName = copyModel.DeviceName;
			DeviceIp = copyModel.DeviceIp;
			HeartbeatGap = copyModel.HeartbeatGap;
			HeartbeatRecovery = copyModel.HeartbeatRecovery;
			HeartbeatFrequency = copyModel.HeartbeatFrequency;
			PollFrequency = copyModel.PollFrequency;
			Die = copyModel.Die;
			Enabled = copyModel.Enabled;
			InterfaceType = copyModel.InterfaceType;
			ModbusBitMask = copyModel.ModbusBitMask;
			ModbusRegisterAddress = copyModel.ModbusRegisterAddress;
			NumberInputs = copyModel.NumberInputs;
			NumberOutputs = copyModel.NumberOutputs;
			TcpPort = copyModel.TcpPort;

			if (includeAlarms)
			{
				// The copy shares the source's collection instance, so adding or removing alarms
				// through either model changes both.
				Alarms = copyModel.Alarms;
			}
			else
			{
				Alarms = new ObservableCollection<AlarmModel>();
			}
		}

		/// <summary>
		/// Creates the model from a Vx alarm device; its online/offline alarm comes first in Alarms.
		/// </summary>
		public AlarmDeviceModel(VxEvents.AlarmDevice device)
		{
			DeviceType = device.DeviceType;
			DeviceVendor = device.DeviceVendor;
			DeviceName = device.DeviceName;
			DeviceIp = device.DeviceIP;
			HeartbeatGap = device.HeartbeatGap;
			HeartbeatRecovery = device.HeartbeatRecovery;
			HeartbeatFrequency = device.HeartbeatFrequency;
			PollFrequency = device.PollFrequency;
			Die = device.Die;
			Enabled = device.Enabled;
			InterfaceType = device.InterfaceType;
			ModbusBitMask = device.ModbusBitMask;
			ModbusRegisterAddress = device.ModbusRegisterAddress;
			NumberInputs = device.NumberInputs;
			NumberOutputs = device.NumberOutputs;
			TcpPort = device.TcpPort;
			// These four have no backing fields and raise no change events.
			StartInputs = device.StartInputs;
			StartOutputs = device.StartOutputs;
			StartHolding = device.StartHolding;
			UnitId = device.UnitId;

			Alarms = new ObservableCollection<AlarmModel>();

			// Added before the loop so it sits first in Alarms; it gets true and every other alarm
			// gets false. A missing element just leaves fewer entries.
			if (device.OnlineOfflineAlarm != null)
			{
				Alarms.Add(new AlarmModel(device.OnlineOfflineAlarm, true));
			}

			if (device.alarms != null)
			{
				foreach (VxEvents.Alarm alarm in device.alarms)
				{
					Alarms.Add(new AlarmModel(alarm, false));
				}
			}
		}

		public ObservableCollection<AlarmModel> Alarms { get; set; }

		/// <summary>
		/// Modbus numbers that no form edits; they are kept from the loaded file.
		/// </summary>
		public string StartInputs { get; set; }
		public string StartOutputs { get; set; }
		public string StartHolding { get; set; }
		public string UnitId { get; set; }

		public string DeviceIp
		{
			get
			{
				return _deviceIp;
			}
			set
			{
				Set(ref _deviceIp, value);
				// IdentityString is built from the name and this IP.
				NotifyPropertyChanged("IdentityString");
			}
		}

		public string DeviceName
		{
			get
			{
				return _deviceName;
			}
			set
			{
				Set(ref _deviceName, value);
				NotifyPropertyChanged("Summary");
				NotifyPropertyChanged("IdentityString");
			}
		}

		public string DeviceType
		{
			get
			{
				return _deviceType;
			}
			set
			{
				// Summary shows the vendor and the upper-cased type.
				Set(ref _deviceType, value);
				NotifyPropertyChanged("Summary");
			}
		}

		public string DeviceVendor
		{
			get
			{
				return _deviceVendor;
			}
			set
			{
				Set(ref _deviceVendor, value);
				NotifyPropertyChanged("Summary");
			}
		}

		public string Die
		{
			get
			{
				return _die;
			}
			set
			{
				// Die and Enabled both feed EnableString, so a change to either must refresh it.
				Set(ref _die, value);
				NotifyPropertyChanged("EnableString");
			}
		}

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				Set(ref _enabled, value);
				NotifyPropertyChanged("EnableString");
			}
		}

		public string HeartbeatFrequency
		{
			get
			{
				return _heartbeatFrequency;
			}
			set
			{
				Set(ref _heartbeatFrequency, value);
			}
		}

		public string HeartbeatGap
		{
			get
			{
				return _heartbeatGap;
			}
			set
			{
				Set(ref _heartbeatGap, value);
			}
		}

		public string HeartbeatRecovery
		{
			get
			{
				return _heartbeatRecovery;
			}
			set
			{
				Set(ref _heartbeatRecovery, value);
			}
		}

		public string InterfaceType
		{
			get
			{
				return _interfaceType;
			}
			set
			{
				Set(ref _interfaceType, value);
				NotifyPropertyChanged("Summary");
			}
		}

		public string ModbusBitMask
		{
			get
			{
				return _modbusBitMask;
			}
			set
			{
				Set(ref _modbusBitMask, value);
			}
		}

		public string ModbusRegisterAddress
		{
			get
			{
				return _modbusRegisterAddress;
			}
			set
			{
				Set(ref _modbusRegisterAddress, value);
			}
		}

		public string NumberInputs
		{
			get
			{
				return _numberInputs;
			}
			set
			{
				Set(ref _numberInputs, value);
				NotifyPropertyChanged("Summary");
			}
		}

		public string NumberOutputs
		{
			get
			{
				return _numberOutputs;
			}
			set
			{
				Set(ref _numberOutputs, value);
			}
		}

		public string PollFrequency
		{
			get
			{
				return _pollFrequency;
			}
			set
			{
				Set(ref _pollFrequency, value);
			}
		}

		public string TcpPort
		{
			get
			{
				return _tcpPort;
			}
			set
			{
				Set(ref _tcpPort, value);
				NotifyPropertyChanged("Summary");
			}
		}

		/// <summary>
		/// Spaces become underscores and letters become lower case, so "Front Door" gives
		/// "front_door_device_offline"; DeviceName must be set.
		/// </summary>
		public string OfflineAlarmFlattenedName => DeviceName.Replace(' ', '_').ToLowerInvariant() + "_device_offline";

		public string OnlineAlarmFlattenedName => DeviceName.Replace(' ', '_').ToLowerInvariant() + "_device_online";

		public string EnableString
		{
			get
			{
				// Dead takes priority: a Die of "-1" shows "Dead" even when Enabled is true.
				if (IsDead)
				{
					return "Dead";
				}
				
				return Enabled ? "Yes" : "No";
			}
		}

		public string IdentityString => $"{DeviceName} ({DeviceIp})";

		public bool IncludesAdam6051 => DeviceNameParser.IncludesAdam6051(DeviceType);

		/// <summary>
		/// With the default true, a type that IncludesAdam6051 also counts as a DAC8; pass false to
		/// test the DAC8 type alone.
		/// </summary>
		public bool IncludesDac8(bool countAdam6051 = true)
		{
			return DeviceNameParser.IncludesDac8(DeviceType) || (countAdam6051 && IncludesAdam6051);
		}

		public bool IsDead
		{
			get
			{
				int deadTime;
				// Dead only when Die parses as a negative whole number: "-5" is dead, while "0",
				// "30", "abc" or null are not.
				return !string.IsNullOrEmpty(Die) && int.TryParse(Die, out deadTime) && deadTime < 0;
			}
		}

		public string Summary
		{
			get
			{
				string ret = DeviceVendor + " " + DeviceType.ToUpperInvariant();

				if (DeviceIp != null)
				{
					ret += " (" + DeviceIp + ")";
				}

				return ret;
			}
		}

		public object Clone()
		{
			// Don't include alarms by default, otherwise it'll copy the entirety of the camera settings.
			return new AlarmDeviceModel(this, false);
		}

		/// <summary>
		/// Takes the settings of an edited copy (see the copy constructor); the alarms and the
		/// numbers no form edits stay as they are.
		/// </summary>
		public void Update(AlarmDeviceModel other)
		{
			// Takes the same sixteen settings as the copy constructor; keep the two lists in step
			// when adding a setting.
			DeviceType = other.DeviceType;
			DeviceVendor = other.DeviceVendor;
			DeviceName = other.DeviceName;
			DeviceIp = other.DeviceIp;
			HeartbeatGap = other.HeartbeatGap;
			HeartbeatRecovery = other.HeartbeatRecovery;
			HeartbeatFrequency = other.HeartbeatFrequency;
			PollFrequency = other.PollFrequency;
			Die = other.Die;
			Enabled = other.Enabled;
			InterfaceType = other.InterfaceType;
			ModbusBitMask = other.ModbusBitMask;
			ModbusRegisterAddress = other.ModbusRegisterAddress;
			NumberInputs = other.NumberInputs;
			NumberOutputs = other.NumberOutputs;
			TcpPort = other.TcpPort;
		}

		/// <summary>
		/// Gets the Vx alarm device for this model; the online/offline alarm goes to its own
		/// element, the other alarms in their order.
		/// </summary>
		public VxEvents.AlarmDevice GetVxAlarmDevice()
		{
			return new VxEvents.AlarmDevice
			{
				DeviceType = DeviceType,
				DeviceVendor = DeviceVendor,
				DeviceName = DeviceName,
				DeviceIP = DeviceIp,
				InterfaceType = InterfaceType,
				TcpPort = TcpPort,
				Enabled = Enabled,
				Die = Die,
				NumberInputs = NumberInputs,
				NumberOutputs = NumberOutputs,
				StartInputs = StartInputs,
				StartOutputs = StartOutputs,
				StartHolding = StartHolding,
				UnitId = UnitId,
				ModbusBitMask = ModbusBitMask,
				ModbusRegisterAddress = ModbusRegisterAddress,
				PollFrequency = PollFrequency,
				HeartbeatFrequency = HeartbeatFrequency,
				HeartbeatGap = HeartbeatGap,
				HeartbeatRecovery = HeartbeatRecovery,
				alarms = Alarms.Where(alarm => !alarm.IsOfflineAlarm).Select(alarm => alarm.GetVxAlarm()).ToArray(),
				OnlineOfflineAlarm = Alarms.FirstOrDefault(alarm => alarm.IsOfflineAlarm)?.GetVxAlarm()
			};
		}

		public string GetDeviceTypeString(string input)
		{
			// Vendor and type must match exactly, case included. A match returns the upper-case
			// name whatever input is; anything else, such as "Advantech" with "ADAM-6051", returns
			// input unchanged.
			if (DeviceVendor == "Advantech")
			{
				switch (DeviceType)
				{
					case "adam-6051":
						return "ADAM-6051";
					case "adam-6060":
						return "ADAM-6060";
				}
			} 
			else if (DeviceVendor == "ICP DAS")
			{
				switch (DeviceType)
				{
					case "i-87063W":
						return "I-87063W";
					case "i-87055W":
						return "I-87055W";
				}
			}
			return input;
		}
	}
}
