/*
 * Runs the event server either as a Windows service or as an interactive console. In console mode,
 * trace output is echoed to the console, and a loop reads commands and calls the shared
 * VxEventServerManager instance until quit or end of input. In service mode, OnStart initializes
 * that same instance and OnStop disposes it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace VxEventServer
{
    /// <summary>
    /// Starts the event server: as a Windows service under ServiceName, or with the argument
    /// "console" in a console that reads typed commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The configuration tool finds and controls the service by this constant, so it must match
        /// the name the service is installed under.
        /// </summary>
        public const string ServiceName = "VxEventServer";

        public static void Main(string[] args)
        {
            if (args.Contains("console"))
            {
                // Added before Init, so trace lines written during start-up show in the console.
                Trace.Listeners.Add(new ConsoleTraceListener());
                RunConsole();
            }
            else
            {
                ServiceBase.Run(new VxEventService());
            }
        }

        private static void RunConsole()
        {
            VxEventServerManager manager = VxEventServerManager.Instance.Init();
            Console.WriteLine("Commands: status, datasources TEXT, monitors TEXT, situations [TEXT], relay N 0|1 [IP], savemonitor N, restoremonitor N, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string argument = words.Length > 1 ? words[1] : string.Empty;
                string[] parts = argument.Split(' ');
                try
                {
                    switch (words[0])
                    {
                        case "status":
                            manager.PrintStatus();
                            break;
                        case "datasources":
                            Console.WriteLine(manager.ListDataSources(argument));
                            break;
                        case "monitors":
                            Console.WriteLine(manager.ListMonitors(argument));
                            break;
                        case "situations":
                            Console.WriteLine(manager.ListSituations(argument));
                            break;
                        case "relay":
                            // Without an IP, the empty string selects the first polled device; a
                            // missing or non-number part throws, and the catch prints it as an
                            // error.
                            Console.WriteLine(manager.SetRelayState(int.Parse(parts[0]), int.Parse(parts[1]), parts.Length > 2 ? parts[2] : "") ? "OK" : "FAILED");
                            break;
                        case "savemonitor":
                            Console.WriteLine(manager.SaveMonitorState(int.Parse(argument)) ? "OK" : "FAILED");
                            break;
                        case "restoremonitor":
                            Console.WriteLine(manager.RestoreMonitorState(int.Parse(argument)) ? "OK" : "FAILED");
                            break;
                        case "quit":
                            manager.Dispose();
                            return;
                        // A blank line is ignored.
                        case "":
                            break;
                        default:
                            Console.WriteLine("Unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                }
            }
            // Reached when input ends, as with redirected input, so the manager is disposed on
            // that path as well as on quit.
            manager.Dispose();
        }
    }

    internal class VxEventService : ServiceBase
    {
        public VxEventService()
        {
            // Set before ServiceBase.Run receives the instance, so the service runs under the name
            // that the tool and the service control manager use.
            ServiceName = Program.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            VxEventServerManager.Instance.Init();
        }

        protected override void OnStop()
        {
            VxEventServerManager.Instance.Dispose();
        }
    }
}
