// Stand-in for the EasyModbus library's ModbusClient: a Modbus TCP client with the members the
// alarm drivers call (function codes 1, 2, 3 and 5). Addresses are 0-based, sent as given.
using System;
using System.IO;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {
        private readonly string _ip;
        private readonly int _port;
        private TcpClient _tcp;
        private NetworkStream _stream;
        private ushort _transactionId;

        public byte UnitIdentifier { get; set; } = 1;

        public bool Connected { get { return _tcp != null && _tcp.Connected; } }

        public ModbusClient(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public void Connect()
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(_ip, _port);
            }
            catch (SocketException e)
            {
                tcp.Close();
                throw new IOException("Connection to " + _ip + ":" + _port + " failed: " + e.Message);
            }
            tcp.ReceiveTimeout = 1000;
            tcp.SendTimeout = 1000;
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        public void Disconnect()
        {
            if (_tcp != null)
                _tcp.Close();
            _tcp = null;
            _stream = null;
        }

        /// <summary>
        /// Unlike EasyModbus, which throws ArgumentException when a starting address or quantity is
        /// out of range, this stub does no range check. Request keeps only the low 16 bits of each
        /// value.
        /// </summary>
        public bool[] ReadCoils(int startingAddress, int quantity)
        {
            return ReadBits(1, startingAddress, quantity);
        }

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity)
        {
            return ReadBits(2, startingAddress, quantity);
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            byte[] data = Request(3, startingAddress, quantity);
            var values = new int[quantity];
            for (int i = 0; i < quantity; i++)
                values[i] = (data[1 + 2 * i] << 8) | data[2 + 2 * i];
            return values;
        }

        public void WriteSingleCoil(int startingAddress, bool value)
        {
            Request(5, startingAddress, value ? 0xFF00 : 0x0000);
        }

        private bool[] ReadBits(byte function, int startingAddress, int quantity)
        {
            byte[] data = Request(function, startingAddress, quantity);
            var values = new bool[quantity];
            for (int i = 0; i < quantity; i++)
                values[i] = (data[1 + i / 8] & (1 << (i % 8))) != 0;
            return values;
        }

        // Sends one request (function, 16-bit address, 16-bit quantity or value) and returns the
        // response PDU after the function code; an exception response throws.
        private byte[] Request(byte function, int address, int value)
        {
            if (!Connected)
                throw new IOException("Not connected to " + _ip + ":" + _port);
            ushort id = ++_transactionId;
            byte[] frame =
            {
                (byte)(id >> 8), (byte)id, 0, 0, 0, 6, UnitIdentifier, function,
                (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value
            };
            byte[] header, pdu;
            try
            {
                _stream.Write(frame, 0, frame.Length);
                header = ReadExactly(7);
                pdu = ReadExactly(((header[4] << 8) | header[5]) - 1);
                if (((header[0] << 8) | header[1]) != id)
                    throw new IOException("Modbus transaction id mismatch");
            }
            catch (IOException)
            {
                // A timeout or a broken frame leaves the stream out of step: drop the connection.
                Disconnect();
                throw;
            }
            // This stub throws IOException for a Modbus exception response. EasyModbus instead
            // throws its own exception types, chosen by the exception code.
            if (pdu[0] == (function | 0x80))
                throw new IOException("Modbus exception code " + pdu[1] + " for function " + function);
            if (pdu[0] != function)
                throw new IOException("Unexpected Modbus function code " + pdu[0]);
            byte[] data = new byte[pdu.Length - 1];
            Array.Copy(pdu, 1, data, 0, data.Length);
            return data;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("Connection closed by " + _ip + ":" + _port);
                read += n;
            }
            return buffer;
        }
    }
}
