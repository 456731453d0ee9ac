// Stand-in for the Advantech Adam SDK's AdamSocket (ADAM-6060 over Modbus TCP): the members the
// alarm drivers call. Addresses are 1-based Modbus numbers; the work goes to EasyModbus.ModbusClient.
using System;
using System.Net.Sockets;
using EasyModbus;

namespace Advantech.Adam
{
    public class AdamSocket
    {
        private ModbusClient _client;

        public bool Connected { get { return _client != null && _client.Connected; } }

        // The timeouts are fixed at 1 s by ModbusClient, as the callers ask.
        public void SetTimeout(int connectTimeout, int sendTimeout, int receiveTimeout)
        {
        }

        /// <summary>
        /// The protocol argument is ignored in this stub, which always connects over Modbus TCP
        /// through ModbusClient. The Adam SDK's Connect uses it to choose TCP or UDP.
        /// </summary>
        public bool Connect(string ip, ProtocolType protocol, int port)
        {
            try
            {
                _client = new ModbusClient(ip, port);
                _client.Connect();
                return true;
            }
            catch (Exception)
            {
                _client = null;
                return false;
            }
        }

        public void Disconnect()
        {
            if (_client != null)
                _client.Disconnect();
            _client = null;
        }

        public AdamModbus Modbus()
        {
            return new AdamModbus(_client);
        }
    }

    public class AdamModbus
    {
        private readonly ModbusClient _client;

        internal AdamModbus(ModbusClient client)
        {
            _client = client;
        }

        public bool ReadCoilStatus(int startAddress, int count, out bool[] data)
        {
            try
            {
                data = _client.ReadCoils(startAddress - 1, count);
                return true;
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }

        public bool ReadInputStatus(int startAddress, int count, out bool[] data)
        {
            try
            {
                data = _client.ReadDiscreteInputs(startAddress - 1, count);
                return true;
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }

        public bool ForceSingleCoil(int address, bool value)
        {
            try
            {
                _client.WriteSingleCoil(address - 1, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
