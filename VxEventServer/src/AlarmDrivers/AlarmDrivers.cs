/*
 * Drives networked alarm I/O modules over Modbus TCP and turns their coils, discrete inputs and
 * holding registers into integer on/off states. AlarmDriverBase parses a VxEvents.AlarmDevice into
 * addresses, counts, a unit id and per-alarm register and mask lists. Each concrete driver's
 * SetConfiguration calls it first and then builds its transport from those values. MaxibusDriver
 * goes through EasyModBusWrapper, which keeps one ModbusClient open across calls, while
 * A6060Driver goes through A6060Wrapper, which opens and closes an A6060Connection for every read
 * or write. HaloDriver does no device I/O, and until SetConfiguration has run the other two
 * drivers have no wrapper and return false, null or an empty list.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using Advantech.Adam;
using System.Net.Sockets;
using System.Diagnostics;
using System.Globalization;
using VxEventServer.Interfaces;
using EasyModbus;

namespace VxEventServer.AlarmDrivers
{
    /// <summary>
    /// Holds a single ModbusClient for its lifetime, and every read or write first passes through
    /// GetConnection, which creates it on first use and reconnects it when it has dropped. Reads
    /// return null when the channel count is zero or less or when no connection can be made, so
    /// callers must check for null.
    /// </summary>
    internal class EasyModBusWrapper
    {
        /// <summary>
        /// The initial values here are always replaced by the constructor arguments.
        /// </summary>
        private int DoStart = 17;
        private int DiStart = 1;

        private string _ipAddress;

        /// <summary>
        /// Created lazily by GetConnection and reused by all later calls; Disconnect closes it but
        /// keeps the instance, so the next call reconnects the same client.
        /// </summary>
        EasyModbus.ModbusClient _modbusClient;
        private int _holdStart = 36966;
        byte _unitId = 48;
        int _inputChannels = 8;
        int _outputChannels = 8;
        public EasyModBusWrapper(string ipAddress, int inputs, int outputs, int inputStart, int outputStart, int holdStart, byte unitId)
        {
            _ipAddress = ipAddress;
            _inputChannels = inputs;
            _outputChannels = outputs;

            DiStart = inputStart;
            DoStart = outputStart;
            _holdStart = holdStart;
            _unitId = unitId;
        }

        /// <summary>
        /// Returns the shared client, connected, or null. UnitIdentifier is set before every use so
        /// each request is addressed to _unitId. Any exception from construction or Connect is
        /// traced and becomes null, which the readers treat as no data.
        /// </summary>
        private EasyModbus.ModbusClient GetConnection()
        {
            try
            {

                if (_modbusClient == null)
                {
                    _modbusClient = new ModbusClient(_ipAddress, 502);
                }
                if (_modbusClient != null)
                {
                    _modbusClient.UnitIdentifier = _unitId;
                    if (!_modbusClient.Connected)
                    {
                        _modbusClient.Connect();
                    }
                }
                return _modbusClient;
            }
            catch( Exception e  )
            {
                Trace.WriteLine("Exception Connecting to Modbus server at " + _ipAddress + ": " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Closes the socket only if the client exists and is connected; the client object is kept
        /// for GetConnection to reuse.
        /// </summary>
        public void Disconnect()
        {
            if ( _modbusClient != null )
            {
                if ( _modbusClient.Connected )
                {
                    _modbusClient.Disconnect();
                }
            }
        }

        /// <summary>
        /// Reads _outputChannels coils from DoStart, so with start 17 and 8 channels that is coils
        /// 17 to 24. Null means no outputs are configured or there is no connection.
        /// </summary>
        public virtual bool[] GetOutputStatus()
        {
            if (_outputChannels <= 0)
                return null;

            bool[] data = null;

            ModbusClient connection = GetConnection();
            if ( connection != null && _modbusClient.Connected )
            {
                data = connection.ReadCoils(DoStart, _outputChannels);
            }
            return data;
        }

        public virtual int GetTotalOutputs()
        {
            return _outputChannels;
        }
        public virtual int GetTotalInputs()
        {
            return _inputChannels;
        }
        /// <summary>
        /// Reads _inputChannels discrete inputs starting at DiStart; for example, 8 inputs from 1
        /// covers addresses 1 to 8.
        /// </summary>
        public virtual bool[] GetInputStatus()
        {
            if ( _inputChannels <= 0)
                return null;

            bool[] data = null;

            ModbusClient connection = GetConnection();
            if (connection != null && _modbusClient.Connected)
            {
                data = connection.ReadDiscreteInputs(DiStart, _inputChannels);
            }
            return data;
        }

        /// <summary>
        /// Reads length registers from an explicit address; MaxibusDriver.GetInputState uses it to
        /// read one register per alarm.
        /// </summary>
        public virtual int[] GetHoldingRegisters( int start, int length )
        {
            int[] data = null;

            ModbusClient connection = GetConnection();
            if (connection != null && connection.Connected)
            {
                data = connection.ReadHoldingRegisters(start, length);
            }
            return data;
        }

        /// <summary>
        /// Same read, but from the configured _holdStart, so the block always begins at the first
        /// alarm's registers.
        /// </summary>
        public virtual int[] GetHoldingRegisters(int length)
        {
            int[] data = null;

            ModbusClient connection = GetConnection();
            if (connection != null && connection.Connected)
            {
                data = connection.ReadHoldingRegisters(_holdStart, length);
            }
            return data;
        }


        /// <summary>
        /// channelIdx is added to DoStart, so the coil written is DoStart+channelIdx; with DoStart
        /// 17, channel 0 writes coil 17. channelIdx must be below _outputChannels, the channels
        /// read by GetOutputStatus.
        /// </summary>
        public virtual bool Trigger(int channelIdx, bool enableRelay)
        {
            // Stays false when the index is out of range as well as when there is no connection,
            // so a caller cannot tell the two apart.
            bool triggered = false;
            // Trigger New DO
            if (_outputChannels > 0 && channelIdx < _outputChannels)
            {
                ModbusClient connection = GetConnection();
                if (connection != null && _modbusClient.Connected)
                {
                    // An exception from the write is not caught here and reaches the caller, so
                    // true only means the write returned normally.
                    connection.WriteSingleCoil(DoStart+channelIdx, enableRelay);
                    triggered = true;
                }
            }

            return triggered;
        }

    }

    /// <summary>
    /// Offers the same calls as EasyModBusWrapper but keeps no connection between them: each call
    /// builds an A6060Connection, uses it once and disposes it. CanConnect records whether that
    /// last attempt connected. Addresses are fixed at coil 17 for outputs and input 1 for inputs.
    /// </summary>
    internal class A6060Wrapper
    {
        // 6060 Modbus coil address space start addresses
        private const int DoStart = 17;
        private const int DiStart = 1;

        public bool CanConnect { get; private set; }
        private string _ipAddress;

        private int _inputChannels = 8;
        private int _outputChannels = 8;
        public A6060Wrapper( string ipAddress, int inputs = 8, int outputs = 8 )
        {
            _ipAddress = ipAddress;
            _inputChannels = inputs;
            _outputChannels = outputs;
        }

        public virtual bool[] GetOutputStatus()
        {
            if (_outputChannels <= 0)
                return null;

            // Only a placeholder; the out parameter of ReadCoilStatus replaces it.
            bool[] data = new bool[_outputChannels];

            using (A6060Connection connection = new A6060Connection(_ipAddress))
            {
                // CanConnect reflects only the most recent call, whichever method made it.
                CanConnect = connection.Connected;
                if (CanConnect)
                {
                    connection.ConSocket.Modbus().ReadCoilStatus(DoStart, _outputChannels, out data);
                    return data;
                }
            }
            return null;
        }

        public virtual int GetTotalOutputs()
        {
            return _outputChannels;
        }
        public virtual int GetTotalInputs()
        {
            return _inputChannels;
        }
        public virtual bool[] GetInputStatus()
        {
            if ( _inputChannels <= 0)
                return null;

            bool[] data = new bool[_inputChannels];

            using (A6060Connection connection = new A6060Connection(_ipAddress))
            {
                CanConnect = connection.Connected;
                if (CanConnect)
                {
                    connection.ConSocket.Modbus().ReadInputStatus(DiStart, _inputChannels, out data);
                    return data;
                }
            }
            return null;
        }


        public virtual bool Trigger(int channelIdx, bool enableRelay)
        {
            bool triggered = false;
            // Trigger New DO
            if (_outputChannels > 0 && channelIdx < _outputChannels)
            {
                using (A6060Connection connection = new A6060Connection(_ipAddress))
                {
                    CanConnect = connection.Connected;
                    if (CanConnect)
                    {
                        // Here the coil write's own result becomes the return value.
                        triggered = connection.ConSocket.Modbus().ForceSingleCoil(DoStart+channelIdx, enableRelay );
                    }
                }
            }

            return triggered;
        }
    }

    /// <summary>
    /// Wraps one AdamSocket for a single using block. Construction never throws: any failure while
    /// creating, configuring or connecting leaves ConSocket null, which Connected reports as false.
    /// </summary>
    internal class A6060Connection : IDisposable
    {
        public AdamSocket ConSocket { get; private set; }

        public A6060Connection(string ipAddress)
        {
            try
            {
                ConSocket = new AdamSocket();
                // Three timeouts of 1000 ms each are set on the socket before it connects.
                ConSocket.SetTimeout(1000, 1000, 1000);
                ConSocket.Connect(ipAddress, ProtocolType.Tcp, 502);
            }
            catch (Exception)
            {
                ConSocket = null;
            }
        }

        public bool Connected { get { return (this.ConSocket != null && this.ConSocket.Connected); } }

        /// <summary>
        /// Errors from Disconnect are swallowed so leaving a using block cannot throw. ConSocket is
        /// cleared either way, which makes Connected false afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ConSocket != null)
                {
                    ConSocket.Disconnect();
                }
            }
            catch (Exception)
            {
            }
            ConSocket = null;
        }
    }

    /// <summary>
    /// Holds the configuration shared by every driver and the parsing that fills it. Defaults stay
    /// in force for any field whose string is missing or empty in the AlarmDevice: 8 inputs, 8
    /// outputs, input and output starts 0, holding start 36966 and unit id 48.
    /// </summary>
    internal class AlarmDriverBase
    {
        protected string _ipAddress;
        protected string _type;
        protected string _name;
        protected int _startInputs;
        protected int _startOutputs;

        /// <summary>
        /// Exposed as Polled; among the drivers here, only HaloDriver sets it to false.
        /// </summary>
        protected bool _polled = true;
        protected List<string> _supportedDevices = new List<string>();
        protected int _numInputs = 8;
        protected int _numOutputs = 8;

        protected int _startHolding = 36966;
        protected byte _unitId = 48;

        /// <summary>
        /// Parallel lists indexed by the alarms' order in the configuration: entry i belongs to
        /// alarm i. A register of -1 means the alarm has no register of its own, and 0x80 is the
        /// default mask.
        /// </summary>
        protected List<int> _registerAddresses = new List<int>();
        protected List<byte> _bitMasks = new List<byte>();

        public AlarmDriverBase()
        {
        }

        public bool Polled { get { return _polled; } }
        public string Type { get { return _type; } }
        public string Name { get { return _name; } }
        public string IpAddress { get { return _ipAddress; } }
        public int NumberOfInputs { get { return _numInputs; } }
        public int NumberOfOutputs { get { return _numOutputs; } }
        public int StartInputs { get { return _startInputs; } }
        public int StartOutputs { get { return _startOutputs; } }
        public int StartHolding { get { return _startHolding; } }
        public byte UnitId { get { return _unitId; } }
        public List<int> RegisterAddresses { get { return _registerAddresses; } }
        public List<byte> BitMasks { get { return _bitMasks; } }
        /// <summary>
        /// Copies each non-empty string from the device into its field; a null device or an empty
        /// string leaves the current value. Numbers go through ConvertToInt, so a value that does
        /// not parse becomes 0 instead of failing.
        /// </summary>
        public virtual void SetConfiguration( VxEvents.AlarmDevice alarmDevice )
        {
            if (alarmDevice != null)
            {
                if (!string.IsNullOrEmpty(alarmDevice.DeviceType))
                {
                    _type = alarmDevice.DeviceType;
                }
                if (!string.IsNullOrEmpty(alarmDevice.DeviceName))
                {
                    _name = alarmDevice.DeviceName;
                }
                if (!string.IsNullOrEmpty(alarmDevice.DeviceIP))
                {
                    _ipAddress = alarmDevice.DeviceIP;
                }
                if (!string.IsNullOrEmpty(alarmDevice.NumberInputs))
                {
                    _numInputs = ConvertToInt(alarmDevice.NumberInputs);
                }
                if (!string.IsNullOrEmpty(alarmDevice.NumberOutputs))
                {
                    _numOutputs = ConvertToInt(alarmDevice.NumberOutputs);
                }
                if (!string.IsNullOrEmpty(alarmDevice.StartInputs))
                {
                    _startInputs = ConvertToInt(alarmDevice.StartInputs);
                }
                if (!string.IsNullOrEmpty(alarmDevice.StartOutputs))
                {
                    _startOutputs = ConvertToInt(alarmDevice.StartOutputs);
                }
                if (!string.IsNullOrEmpty(alarmDevice.StartHolding))
                {
                    _startHolding = ConvertToInt(alarmDevice.StartHolding);
                }
                if (!string.IsNullOrEmpty(alarmDevice.UnitId))
                {
                    // Convert.ToByte throws OverflowException for values outside 0 to 255, for
                    // example a UnitId of 300, and nothing here catches it.
                    _unitId = Convert.ToByte(ConvertToInt(alarmDevice.UnitId));
                }
                // One address and one mask are appended for each alarm, even when both are blank,
                // so the two lists stay aligned with alarm order. The lists are only appended to,
                // never cleared, on each call.
                if (alarmDevice.alarms != null)
                {
                    foreach (VxEvents.Alarm alarm in alarmDevice.alarms)
                    {
                        if (!string.IsNullOrEmpty(alarm.RegisterAddress))
                        {
                            int address = ConvertToInt(alarm.RegisterAddress);
                            _registerAddresses.Add(address);
                        }
                        else
                        {
                            _registerAddresses.Add(-1);
                        }
                        if (!string.IsNullOrEmpty(alarm.BitMask))
                        {
                            // A mask that fails to parse becomes 0. With mask 0 the test (value &
                            // mask) == mask always holds, so that alarm reads as 1.
                            byte mask = ConvertToByte(alarm.BitMask);
                            _bitMasks.Add(mask);
                        }
                        else
                        {
                            _bitMasks.Add(0x80);
                        }
                    }
                }
            }
        }
        public List<string>GetSupportedDevices()
        {
            return _supportedDevices;
        }

        /// <summary>
        /// Accepts decimal, or hexadecimal with a 0x prefix: "0x10" gives 16 and "10" gives 10.
        /// Every 0x in the string is removed first. Any parse failure, including a null string,
        /// returns 0.
        /// </summary>
        protected int ConvertToInt(string numberStr)
        {
            int number = 0;
            try
            {
                if ( numberStr.Contains("0x") )
                {
                    numberStr = numberStr.Replace("0x", "");
                    number = int.Parse(numberStr, NumberStyles.HexNumber);

                }
                else
                {
                    number = int.Parse(numberStr);
                }
            }
            catch
            {
            }
            return number;
        }

        /// <summary>
        /// Same rules, limited to the byte range: "0x80" gives 128, while "0x100" or "300"
        /// overflows and returns 0.
        /// </summary>
        protected byte ConvertToByte(string numberStr)
        {
            byte number = 0;
            try
            {
                if (numberStr.Contains("0x"))
                {
                    numberStr = numberStr.Replace("0x", "");
                    number = byte.Parse(numberStr, NumberStyles.HexNumber);

                }
                else
                {
                    number = byte.Parse(numberStr);
                }
            }
            catch
            {
            }
            return number;
        }
    }

    /// <summary>
    /// Reads alarm states from holding registers, not from discrete inputs. Each input owns a block
    /// of six registers starting at StartHolding, and its mask is tested against the first register
    /// of that block or against the alarm's own register. Outputs are plain coils written and read
    /// through EasyModBusWrapper.
    /// </summary>
    internal class MaxibusDriver : AlarmDriverBase, VxEventServer.Interfaces.IAlarmDeviceDriver
    {
        EasyModBusWrapper _easyWrapper = null;

        public MaxibusDriver()
        {
            _supportedDevices.Add("maxibus");
        }

        public override void SetConfiguration(VxEvents.AlarmDevice alarmDevice)
        {
            base.SetConfiguration(alarmDevice);

            // create the wrapper using EasyModbus
            _easyWrapper = new EasyModBusWrapper(IpAddress, NumberOfInputs, NumberOfOutputs, StartInputs, StartOutputs, StartHolding, UnitId );
        }
        /// <summary>
        /// Any nonzero state turns the relay on: state 2 gives true, and 0 gives false.
        /// </summary>
        public  bool SetOutputState( int output, int state )
        {
            bool result = false;

            if (_easyWrapper != null)
            {
                result = _easyWrapper.Trigger(output, Convert.ToBoolean(state) );
            }

            return result;
        }
        /// <summary>
        /// Reads all output coils and picks one; returns false when the read fails or output is
        /// past the end of the array.
        /// </summary>
        public bool GetOutputState(int output, out int state)
        {
            bool result = false;
            state = 0;

            if (_easyWrapper != null)
            {
                bool[] outputs = _easyWrapper.GetOutputStatus();
                if (outputs != null && output < outputs.Length)
                {
                    state = Convert.ToInt32(outputs[output]);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the coil read fails, but an empty list when there is no wrapper yet.
        /// </summary>
        public List<int> GetOutputStates()
        {
            List<int> states = new List<int>();
            if ( _easyWrapper != null )
            {
                bool[] outputs = _easyWrapper.GetOutputStatus();
                if (outputs != null)
                {
                    foreach (bool output in outputs)
                    {
                        int state = Convert.ToInt32(output);
                        states.Add(state);
                    }
                }
                else
                {
                    return null;
                }
            }
            return states;
        }
        public bool GetInputState(int input, out int state)
        {
            bool result = false;
            state = 0;

            if (_easyWrapper != null)
            {
                // Each input takes six holding registers starting at _startHolding; input 2 reads
                // register 36966+12=36978, unless its alarm has a register of its own. Its mask is
                // tested as in GetInputStates; returns false only when the read fails.
                int inReg = _startHolding + (input*6);
                if (RegisterAddresses.Count > input && RegisterAddresses[input] != -1)
                    inReg = RegisterAddresses[input];
                byte mask = BitMasks.Count > input ? BitMasks[input] : (byte)0x80;
                int[] regs = _easyWrapper.GetHoldingRegisters( inReg, 1);
                if (regs != null && regs.Length > 0)
                {
                    result = true;
                    // Every mask bit must be set: with mask 0x0C, register value 0x04 gives 0 and
                    // 0x1C gives 1.
                    if ((regs[0] & mask) == mask)
                    {
                        state = 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the whole block of NumberOfInputs*6 registers in one request and takes the first
        /// register of each six: with 8 inputs that is 48 registers, using indexes 0, 6, 12 and so
        /// on. The result is null when the block read fails or comes back short. It is also null
        /// when any alarm's own register cannot be read, so one failing alarm hides every state.
        /// </summary>
        public List<int> GetInputStates()
        {
            List<int> states = null;

            if (_easyWrapper != null && NumberOfInputs > 0)
            {
                int numRegisters = NumberOfInputs * 6;
                int[] regs = _easyWrapper.GetHoldingRegisters(numRegisters);
                // A short read counts as a failure and produces no partial list.
                if (regs != null && regs.Length >= numRegisters)
                {
                    states = new List<int>();
                    int alarmIdx = 0;

                    for (int idx = 0;idx < numRegisters;idx+=6)
                    {
                        int state = 0;
                        byte mask = 0x80;
                        if (BitMasks.Count > alarmIdx)
                        {
                            mask = BitMasks[alarmIdx];
                        }
                        int value = regs[idx];
                        // Decided per alarm by its position in RegisterAddresses, the same index
                        // that selects its mask.
                        bool hasSpecialAddress = (RegisterAddresses.Count > alarmIdx && RegisterAddresses[alarmIdx] != -1);

                        if (hasSpecialAddress)
                        {
                            // An alarm with a register of its own is read from that register
                            // instead of the first register of its block.
                            int[] specialRegs = _easyWrapper.GetHoldingRegisters(RegisterAddresses[alarmIdx], 1);
                            if (specialRegs == null || specialRegs.Length == 0)
                                return null;
                            value = specialRegs[0];
                        }

                        if ((value & mask) == mask)
                        {
                            state = 1;
                        }
                        states.Add(state);
                        alarmIdx++;
                    }
                }
            }
            return states;
        }


        /// <summary>
        /// Closes the Modbus connection; a later call would reconnect through GetConnection.
        /// </summary>
        public void Shutdown()
        {
            if (_easyWrapper != null)
            {
                _easyWrapper.Disconnect();
            }
        }
    }

    /// <summary>
    /// Polls an Advantech ADAM-6060 through A6060Wrapper: digital inputs and relay outputs.
    /// </summary>
    internal class A6060Driver : AlarmDriverBase, VxEventServer.Interfaces.IAlarmDeviceDriver
    {
        A6060Wrapper _wrapper = null;

        public A6060Driver()
        {
            _supportedDevices.Add("adam-6060");
        }

        public override void SetConfiguration(VxEvents.AlarmDevice alarmDevice)
        {
            base.SetConfiguration(alarmDevice);
            // Only the channel counts are passed on; this driver does not use the configured start
            // addresses, unit id or masks.
            _wrapper = new A6060Wrapper(IpAddress, NumberOfInputs, NumberOfOutputs);
        }
        public bool SetOutputState(int output, int state)
        {
            return _wrapper != null && _wrapper.Trigger(output, Convert.ToBoolean(state));
        }
        /// <summary>
        /// Each single-channel query reads every channel over a new connection and then indexes
        /// into the result.
        /// </summary>
        public bool GetOutputState(int output, out int state)
        {
            return StateAt(GetOutputStates(), output, out state);
        }

        public List<int> GetOutputStates()
        {
            return ToStates(_wrapper?.GetOutputStatus());
        }
        public bool GetInputState(int input, out int state)
        {
            return StateAt(GetInputStates(), input, out state);
        }

        public List<int> GetInputStates()
        {
            return ToStates(_wrapper?.GetInputStatus());
        }

        private static List<int> ToStates(bool[] data)
        {
            return data == null ? null : data.Select(Convert.ToInt32).ToList();
        }

        /// <summary>
        /// Returns true with the value when index falls inside the list. Otherwise state is 0 and
        /// the result is false, which includes a null list.
        /// </summary>
        private static bool StateAt(List<int> states, int index, out int state)
        {
            bool known = states != null && index < states.Count;
            state = known ? states[index] : 0;
            return known;
        }

        public void Shutdown()
        {
        }
    }

    /// <summary>
    /// Driver with no device I/O: it is not polled, refuses output writes and reports no input
    /// states, keeping only the base configuration.
    /// </summary>
    internal class HaloDriver : AlarmDriverBase, VxEventServer.Interfaces.IAlarmDeviceDriver
    {

        public HaloDriver()
        {
            _supportedDevices.Add("halo");
            _polled = false;
        }

        public override void SetConfiguration(VxEvents.AlarmDevice alarmDevice)
        {
            base.SetConfiguration(alarmDevice);
        }
        public bool SetOutputState(int output, int state)
        {
            // outputs not supported
            return false;
        }
        public bool GetOutputState(int output, out int state)
        {
            state = 0;
            return false;
        }

        public List<int> GetOutputStates()
        {
            // no outputs so return empty list
            return new List<int>();
        }
        public bool GetInputState(int input, out int state)
        {
            state = 0;
            return false;
        }

        public List<int> GetInputStates()
        {
            // Null here, unlike the empty list from GetOutputStates, so callers must handle both
            // shapes.
            return null;
        }


        public void Shutdown()
        {
        }
    }
}
