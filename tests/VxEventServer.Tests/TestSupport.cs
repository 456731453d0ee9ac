using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VxEventServer.Tests
{
    /// <summary>
    /// The Modbus device stand-in (stubs/ModbusDevice) on a loopback address, port 502; its inputs
    /// are set and its coils read through its standard input.
    /// </summary>
    public sealed class ModbusDevice : IDisposable
    {
        private readonly Process _process;

        public ModbusDevice(string ip)
        {
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(TestSupport.RepoRoot, "stubs", "ModbusDevice", "modbus_device.py") + "\" " + ip + " 502")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            if (_process.StandardOutput.ReadLine() != "ready")
                throw new InvalidOperationException("Modbus device stand-in did not start on " + ip);
        }

        /// <summary>
        /// kind is co, di or hr; addresses are 0-based protocol addresses. Returns once the stand-in
        /// has the value in place.
        /// </summary>
        public void Set(string kind, int address, int value)
        {
            _process.StandardInput.WriteLine(kind + " " + address + " " + value);
            _process.StandardInput.Flush();
            string answer = _process.StandardOutput.ReadLine();
            if (answer != "ok")
                throw new InvalidOperationException("Modbus device stand-in did not set " + kind + " " + address + ": " + answer);
        }

        public int Get(string kind, int address)
        {
            _process.StandardInput.WriteLine("get " + kind + " " + address);
            _process.StandardInput.Flush();
            return int.Parse(_process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }

    public static class TestSupport
    {
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "VxEventMonitor.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 60000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Sends one message the way a Halo sensor does: connect, write, close.
        /// </summary>
        public static void SendHalo(int port, string message)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                client.GetStream().Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// A copy of the sample video system in a file of its own, named by VXSYSTEM_FILE.
        /// </summary>
        public static string NewVideoSystem()
        {
            string file = Path.Combine(Path.GetTempPath(), "vxsystem-" + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(Path.Combine(RepoRoot, "stubs", "VxSdkNet", "vxsystem.xml"), file);
            Environment.SetEnvironmentVariable("VXSYSTEM_FILE", file);
            return file;
        }
    }
}
