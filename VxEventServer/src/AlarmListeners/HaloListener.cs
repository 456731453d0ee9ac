/*
 * Accepts TCP connections on a configured or local IPv4 address and turns each connection into one
 * HaloMessage passed to a callback. The constructor starts ListenAlarms on a pool task, which
 * loops until StopListening sets the shared _stopListening flag. Each pass opens or restarts the
 * listener and waits for one client while a timer task watches the flag. It then reads the
 * client's bytes until the peer closes, parses the pipe-separated fields and closes the client.
 * Clients are handled one at a time, and the callback runs on the listener task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using VxEventServer.Interfaces;

namespace VxEventServer.AlarmListeners
{
    /// <summary>
    /// Plain data carried to the callback. Alive and Alarmed start false, and the command word sets
    /// at most one of them to true.
    /// </summary>
    public class HaloMessage
    {
        private string _deviceId;
        private bool _alive = false;
        private bool _alarmed = false;
        private string _eventDescription;
        private string _threshold;
        private string _value;

        public string DeviceIdentifier { get { return _deviceId; } set { _deviceId = value; } }
        public bool Alive { get { return _alive; } set { _alive = value; } }
        public bool Alarmed { get { return _alarmed; } set { _alarmed = value; } }
        public string EventDescription { get { return _eventDescription; } set { _eventDescription = value; } }
        public string Threshold { get { return _threshold; } set { _threshold = value; } }
        public string Value { get { return _value; } set { _value = value; } }
    }

    /// <summary>
    /// Makes TcpListener.Active, which the base class keeps protected, readable by ListenAlarms so
    /// it can restart a listener that is not active.
    /// </summary>
    public class TcpListenerEx : TcpListener
    {
        public TcpListenerEx(IPEndPoint localEP)
          : base(localEP)
        {
        }

        public TcpListenerEx(IPAddress localaddr, int port)
          : base(localaddr, port)
        {
        }

        public new Boolean Active
        {
            get { return base.Active; }
        }
    }

    internal class HaloListener
    {
        private Task _listenerTask = null;
        private Thread _alarmHandlerThread = null;
        /// <summary>
        /// Volatile because the thread calling StopListening writes it, while the listen loop and
        /// the timer task read it on pool threads.
        /// </summary>
        private volatile bool _stopListening = false;

        private const int MaxMessageSize = 1024;
        /// <summary>
        /// A peer that sends nothing for this long is dropped, so it cannot hold the listen loop.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 5000;

        private int _listenPort;
        private string _listenIp;
        private HaloCallback _alarmStateChangeCallback = null;

        /// <summary>
        /// Listening begins inside the constructor, so the callback can fire before the caller has
        /// stored the new object.
        /// </summary>
        public HaloListener(string listenIp, int listenPort, HaloCallback stateChangeCallback)
        {
            _listenIp = listenIp;
            _listenPort = listenPort;
            _alarmStateChangeCallback = stateChangeCallback;
            StartListening();
        }

        protected void StartListening()
        {
            _stopListening = false;
            _listenerTask = Task.Run(async () => { await ListenAlarms(); });
        }

        public void StopListening()
        {
            _stopListening = true;
            // Blocks the caller until the listen loop sees _stopListening, which can take up to
            // one 20 ms poll, one 5 s retry sleep or one read timeout.
            Task.Run(async () => { await _listenerTask; }).Wait();
            _listenerTask = null;
            if (_alarmHandlerThread != null)
                _alarmHandlerThread.Join();
            _alarmHandlerThread = null;
       }

        /// <summary>
        /// Any exception outside the inner try blocks, such as an address that does not parse, ends
        /// the loop for good. The listener is stopped on the way out either way.
        /// </summary>
        private async Task ListenAlarms()
        {
            TcpListenerEx tcpListener = null;

            try
            {
                string ip = _listenIp;
                if (string.IsNullOrEmpty(ip))
                {
                    // GetIP returns an empty string when the host has no IPv4 address;
                    // IPAddress.Parse then throws, which ends the task before listening starts.
                    ip = GetIP();
                }
                // if no IP passed, use local IP
                IPAddress ipAddress = IPAddress.Parse(ip);
                while (!_stopListening)
                {
                    if (tcpListener == null)
                    {
                        try
                        {
                            Trace.WriteLine("Listening: " + ip + " Port: " + _listenPort.ToString());
                            tcpListener = new TcpListenerEx(ipAddress, _listenPort);
                            tcpListener.Start();
                         }
                        catch (Exception e)
                        {
                            Trace.WriteLine("Exception opening listener socket, Address: " + ip + " Port: " + _listenPort.ToString()+ " Exception: "+ e.ToString());
                            tcpListener = null;
                            // A failed bind, for example on a port already in use, is retried
                            // every 5 s with a new TcpListenerEx.
                            Thread.Sleep(5000);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (!tcpListener.Active)
                            {
                                Trace.WriteLine("Listener Not Active, start Listening: " + ip + " Port: " + _listenPort.ToString());
                                tcpListener.Start();
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("Exception: " + e.Message);
                        }
                    }

                    if (tcpListener != null)
                    {
                        TcpClient tcpClient = null;
                        bool msgReceived = false;

                        CancellationTokenSource cts = new CancellationTokenSource();

                        // AcceptTcpClient blocks, so it runs on its own pool task while this loop
                        // waits on both tasks.
                        Task<TcpClient> acceptTask = Task.Run(() =>
                         {
                             return tcpListener.AcceptTcpClient();
                         }
                         );

                        // Ends only when stop is requested or cts is cancelled. cts is cancelled
                        // only after accept has won, so if this task wins, StopListening was
                        // called.
                        Task timerTask = Task.Run(async () =>
                            {
                                while (!_stopListening && !cts.IsCancellationRequested)
                                {
                                    await Task.Delay(20);
                                }
                            }
                            );
                        // When the timer wins, tcpClient stays null and the accept task is left
                        // pending. The loop then exits and stops the listener.
                        if (await Task.WhenAny(acceptTask, timerTask) == acceptTask)
                        {
                            cts.Cancel();
                            tcpClient = acceptTask.Result;
                        }
                        if (tcpClient != null)
                        {
                            byte[] cmdBuffer = new byte[MaxMessageSize];
                            NetworkStream stream = tcpClient.GetStream();
                            // Without this timeout a silent peer would block ReadData and with it
                            // the whole loop.
                            stream.ReadTimeout = ReadTimeoutMilliseconds;
                            string request = string.Empty;

                            try
                            {
                                request = ReadData(cmdBuffer, stream);

                                Trace.WriteLine("Halo Event: "+ request);

                                // message format is: <set|reset|heartbeat>|<device id>[|<event>|<threshold>|<value>]
                                HaloMessage haloMsg = new HaloMessage();

                                // For example, "set|door-1|Smoke|50|72" gives Alarmed true,
                                // DeviceIdentifier door-1 and the three event fields, while
                                // "heartbeat|door-1" gives Alive true and leaves the event fields
                                // null. A first word that matches none of the three still reaches
                                // the callback, with both flags false.
                                string[] fields = request.Split('|');
                                // A single field is not a message, and the callback is skipped;
                                // this includes the empty string that ReadData returns after a
                                // timeout.
                                if (fields.Length > 1)
                                {
                                    if (fields[0] == "set")
                                    {
                                        haloMsg.Alarmed = true;
                                    }
                                    else if (fields[0] == "reset")
                                    {
                                        haloMsg.Alarmed = false;
                                    }
                                    else if (fields[0] == "heartbeat")
                                    {
                                        haloMsg.Alive = true;
                                    }

                                    haloMsg.DeviceIdentifier = TrimString(fields[1]);
                                    // if the message has at least the event descriptor extract the rest of the data
                                    if (fields.Length > 4)
                                    {
                                        haloMsg.EventDescription = TrimString(fields[2]);
                                        haloMsg.Threshold = TrimString(fields[3]);
                                        haloMsg.Value = TrimString(fields[4]);
                                    }

                                    if (_alarmStateChangeCallback != null)
                                    {
                                        // An exception from the callback is caught below and
                                        // logged, and the client is then closed as for an unparsed
                                        // message.
                                        _alarmStateChangeCallback(haloMsg);
                                    }
                                    msgReceived = true;
                                }
                                else
                                {
                                    msgReceived = false;
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("Exception: " + e.Message);
                            }

                            // close connection if we did not process a message
                            if (!msgReceived)
                            {
                                if (tcpClient != null)
                                {
                                    tcpClient.Close();
                                }
                                tcpClient = null;
                            }

                        }
                        else
                        {
                            Trace.WriteLine("TCP Client is null, failed to read TCP");
                        }
                        // A processed client is closed too; the message ended with the connection.
                        tcpClient?.Close();
                        tcpClient = null;
                    }
                    else
                    {
                        // Reached only when the listener could not be opened, after the 5 s retry
                        // sleep.
                        Thread.Sleep(20);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception in AccessControlIPCServer.ListenIPC: " + e.Message);
            }

            if (tcpListener != null)
            {
                tcpListener.Stop();
                tcpListener = null;
            }
        }
        /// <summary>
        /// Removes only newline, carriage return and space, from both ends; tabs stay.
        /// </summary>
        private string TrimString(string inString)
        {
            char[] charsToTrim = { '\n', '\r', ' ' };
            return inString.Trim(charsToTrim);
        }

        /// <summary>
        /// Reads one byte at a time until the peer closes the stream or 1024 bytes arrive, so a
        /// message ends with the connection, not with a delimiter. A peer silent past the read
        /// timeout gives an empty string.
        /// </summary>
        private String ReadData(byte[] cmdBuffer, System.IO.Stream stream)
        {
            string data = "";
            try
            {
                if (stream.CanRead)
                {
                    int received = 0;
                    bool readMessage = false;
                    while (!readMessage && received < cmdBuffer.Length)
                    {
                        // Reading one byte per call keeps the count exact up to the buffer size; a
                        // return of 0 means the peer closed.
                        int readCount = stream.Read(cmdBuffer, received, 1);
                        if (readCount == 0)
                        {
                            readMessage = true;
                        }
                        received += readCount;
                    }
                    // ASCII decoding turns bytes above 127 into '?'.
                    data = System.Text.Encoding.ASCII.GetString(cmdBuffer, 0, received);
                }
                return data;
            }
            catch(Exception e)
            {
                Trace.WriteLine("Exception in ReadData: "+e.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns the first IPv4 address DNS reports for this machine's host name, or an empty
        /// string if there is none.
        /// </summary>
        private string GetIP()
        {
            string myIP = string.Empty;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    myIP = ip.ToString();
                    break;
                }
            }
            return myIP;
        }
    }
}
