/*
 * Covers VxEventHandler's video system side and VxEventServerManager. The tests check that login
 * creates missing custom situations only once and that a failed login shows in the status. They
 * check that alarm situations are injected with their source, ack state and properties, that time
 * filters and subscription matching work, and that commands reach monitors, cameras, PTZ controls,
 * bookmarks and relays. The manager test loads the XML files from the manager's assembly folder.
 * Each handler test starts a fresh system, triggers a Halo message, waits for status text, then
 * opens its own VXSystem to see what the system stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VxEvents;
using VxSdkNet;
using Xunit;
using static VxEventServer.Tests.AlarmDeviceTests;

namespace VxEventServer.Tests
{
    public class VideoSystemTests
    {
        private static VXSystem OpenSystem()
        {
            // An empty string as the last argument, where the VxService test passes null.
            VXSystem system = new VXSystem("127.0.0.1", 443, true, "");
            // The login result is not checked here; the assertions that follow fail if login did
            // not succeed.
            system.Login("admin", "admin");
            return system;
        }

        private static bool LoggedIn(VxEventHandler handler)
        {
            // Waits for the status line, because login happens in the background after the handler
            // is built.
            return TestSupport.WaitFor(() => handler.GetStatus().Contains("Logged in"));
        }

        /// <summary>
        /// A halo device "lobby" whose alarm "Vape" gives the situation given, on the listener port.
        /// </summary>
        private static AlarmConfiguration Halo(int port, vxSituation on)
        {
            // The alarm's only situation is the one passed in, so a "set" for lobby/Vape raises
            // exactly that situation.
            AlarmConfiguration configuration = Devices(new AlarmDevice { DeviceType = "halo", DeviceName = "lobby", alarms = new[] { new Alarm { Name = "Vape", Situations = new[] { on } } } });
            configuration.HaloListenIp = "127.0.0.1";
            configuration.HaloListenPort = port.ToString();
            return configuration;
        }

        private static void Send(int port, string message)
        {
            // Retried until the listener accepts, because it starts with the handler in the
            // background.
            Assert.True(TestSupport.WaitFor(() => { try { TestSupport.SendHalo(port, message); return true; } catch { return false; } }));
        }

        private static Command Cmd(string name, string monitor = null, string cell = null, string camera = null)
        {
            return new Command { Name = name, Monitor = monitor, Cell = cell, Camera = camera };
        }

        [Fact]
        public void LoginCreatesTheMissingCustomSituations()
        {
            TestSupport.NewVideoSystem();
            CustomSituations custom = new CustomSituations
            {
                customSituations = new[] { new CustomSituation { SituationType = "external/ems/door_on", Name = "Door On", Severity = 2, Log = true, Notify = true, AckNeeded = true, AutoAcknowledge = 300, SnoozeIntervals = "60,300" } }
            };
            // No alarm configuration and no subscriptions; only custom situations are under test.
            using (VxEventHandler handler = new VxEventHandler(custom, Settings(), null, null))
            {
                Assert.True(LoggedIn(handler));
                // The new type appears among the handler's situation types once login has created
                // it.
                Assert.True(TestSupport.WaitFor(() => handler.GetSituationTypes().Contains("external/ems/door_on")));
            }
            // The handler is disposed first, so this separate session sees what was stored.
            using (VXSystem system = OpenSystem())
            {
                Situation situation = Assert.Single(system.Situations, s => s.Type == "external/ems/door_on");
                Assert.Equal("Door On", situation.Name);
                Assert.Equal(2, situation.Severity);
                Assert.True(situation.AckNeeded);
                Assert.Equal(300, situation.AutoAcknowledge);
                // The comma-separated snooze string becomes a list of integers.
                Assert.Equal(new[] { 60, 300 }, situation.SnoozeIntervals);
            }
            // A second login with the same list must not create the situation again, so exactly
            // one is left.
            using (VxEventHandler handler = new VxEventHandler(custom, Settings(), null, null))
            {
                Assert.True(LoggedIn(handler));
            }
            using (VXSystem system = OpenSystem())
            {
                Assert.Single(system.Situations, s => s.Type == "external/ems/door_on");
            }
        }

        [Fact]
        public void FailedLoginIsShownInTheStatus()
        {
            TestSupport.NewVideoSystem();
            using (VxEventHandler handler = new VxEventHandler(null, Settings("d3Jvbmc="), null, null))
            {
                // A rejected login shows "failed" in the status.
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("failed")));
                // Without a login there are no situation types, so null is returned, not an empty
                // list.
                Assert.Null(handler.GetSituationTypes());
                // Commands that need the system return false instead of throwing.
                Assert.False(handler.SaveMonitorState(1));
            }
        }

        [Fact]
        public void AlarmSituationIsInjectedWithItsSourceAckStatePropertiesAndCommands()
        {
            TestSupport.NewVideoSystem();
            vxSituation on = new vxSituation
            {
                Type = "external/halo_vape_on",
                AlarmState = 1,
                SourceDeviceId = "USE_INTEGRATION_ID",
                AckState = "AckNeeded",
                properties = new[] { new SituationProperty { Key = "room", Value = "lobby" } },
                commands = new[] { new Command { Name = "SetLayout", Monitor = "2", Layout = "2x2" } }
            };
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Halo(15611, on), null))
            {
                Assert.True(LoggedIn(handler));
                Send(15611, "set|lobby|Vape|50|72");
                // The command's status line is written once the situation has been handled, so the
                // event is already in place.
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("command SetLayout done")));
            }
            using (VXSystem system = OpenSystem())
            {
                Event injected = Assert.Single(system.Events);
                Assert.Equal("external/halo_vape_on", injected.SituationType);
                // USE_INTEGRATION_ID was replaced by the configured IntegrationId.
                Assert.Equal("integration-1", injected.SourceDeviceId);
                // The generator is the Halo device named in the message.
                Assert.Equal("lobby", injected.GeneratorDeviceId);
                Assert.Equal("AckNeeded", injected.AckState);
                // Configured properties come first, followed by the threshold and value from the
                // message, in that order.
                Assert.Equal(new[] { "room=lobby", "threshold=50", "value=72" }, injected.Properties.Select(p => p.Key + "=" + p.Value));
                Assert.Equal("2x2", system.Monitors.Single(m => m.Number == 2).Layout);
                // A 2x2 layout gives the monitor four cells.
                Assert.Equal(4, system.Monitors.Single(m => m.Number == 2).MonitorCells.Count);
            }
        }

        [Fact]
        public void SituationOutsideItsTimeFilterIsNotInjected()
        {
            TestSupport.NewVideoSystem();
            // Tomorrow's weekday can never be today's, so the filter always rejects the event.
            string otherDay = DateTime.Now.AddDays(1).DayOfWeek.ToString();
            vxSituation on = new vxSituation { Type = "external/halo_vape_on", AlarmState = 1, ValidTimeFilter = new ValidTimeFilter { DaysOfWeek = otherDay } };
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Halo(15612, on), null))
            {
                Assert.True(LoggedIn(handler));
                Send(15612, "set|lobby|Vape|50|72");
                // The later heartbeat and the pause give the "set" message time to be handled
                // before the check.
                Send(15612, "heartbeat|lobby");
                System.Threading.Thread.Sleep(500);
                Assert.DoesNotContain("halo_vape_on", handler.GetStatus());
            }
            using (VXSystem system = OpenSystem())
            {
                Assert.Empty(system.Events);
            }
        }

        [Fact]
        public void TimeFilterEdges()
        {
            // A Monday at 08:00, on the 14th day of the month.
            DateTime monday = new DateTime(2026, 12, 14, 8, 0, 0);
            Assert.True(VxEventHandler.IsValidTime(null, monday));
            // The start minute is inclusive: 08:00 passes a filter that starts at 08:00.
            Assert.True(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "08:00", EndTime = "17:00" }, monday));
            // The end is checked by the minute, so 08:00:59 still passes an end of 08:00.
            Assert.True(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "07:00", EndTime = "08:00" }, monday.AddSeconds(59)));
            // A start one minute later rejects the event.
            Assert.False(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "08:01", EndTime = "17:00" }, monday));
            // An end one minute earlier rejects it as well.
            Assert.False(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "06:00", EndTime = "07:59" }, monday));
            // a start after the end spans midnight
            Assert.True(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "22:00", EndTime = "08:00" }, monday));
            // Across midnight the end still limits: 08:00 is past 07:00.
            Assert.False(VxEventHandler.IsValidTime(new ValidTimeFilter { StartTime = "22:00", EndTime = "07:00" }, monday));
            // Day names are separated by commas and matched regardless of case.
            Assert.True(VxEventHandler.IsValidTime(new ValidTimeFilter { DaysOfWeek = "Sunday, monday" }, monday));
            Assert.False(VxEventHandler.IsValidTime(new ValidTimeFilter { DaysOfWeek = "Tuesday, Wednesday" }, monday));
            // Days of the month are compared with the date's day, 14.
            Assert.True(VxEventHandler.IsValidTime(new ValidTimeFilter { DaysOfMonth = "1, 14" }, monday));
            Assert.False(VxEventHandler.IsValidTime(new ValidTimeFilter { DaysOfMonth = "1, 4, 15" }, monday));
        }

        [Fact]
        public void SubscriptionsMatchTypeSourceAndAckState()
        {
            TestSupport.NewVideoSystem();
            // The raised event carries the integration id as its source and AckNeeded as its ack
            // state.
            vxSituation on = new vxSituation { Type = "external/halo_vape_on", AlarmState = 1, SourceDeviceId = "USE_INTEGRATION_ID", AckState = "AckNeeded" };
            // Only the first two match: type alone, and type with source and ack state. The others
            // differ in source, ack state or type.
            Subscriptions subscriptions = new Subscriptions
            {
                subscriptions = new[]
                {
                    new vxSituation { Type = "external/halo_vape_on", commands = new[] { new Command { Name = "SetLayout", Monitor = "1", Layout = "2x2" } } },
                    new vxSituation { Type = "external/halo_vape_on", SourceDeviceId = "USE_INTEGRATION_ID", AckState = "AckNeeded", commands = new[] { new Command { Name = "SetLayout", Monitor = "2", Layout = "1+5" } } },
                    new vxSituation { Type = "external/halo_vape_on", SourceDeviceId = "other-device", commands = new[] { new Command { Name = "SetLayout", Monitor = "2", Layout = "3x3" } } },
                    new vxSituation { Type = "external/halo_vape_on", AckState = "NoAckNeeded", commands = new[] { new Command { Name = "SetLayout", Monitor = "2", Layout = "4x4" } } },
                    new vxSituation { Type = "external/other", commands = new[] { new Command { Name = "SetLayout", Monitor = "2", Layout = "5x5" } } },
                }
            };
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Halo(15613, on), subscriptions))
            {
                Assert.True(LoggedIn(handler));
                Send(15613, "set|lobby|Vape|50|72");
                // Monitor 2 is set only by the second subscription, so it ends on layout 1+5.
                Assert.True(TestSupport.WaitFor(() => handler.GetMonitorInfo("Monitor 2").Contains("layout 1+5")));
                // The lowercase filter still finds Monitor 1, set by the first subscription.
                Assert.Contains("1: Monitor 1 layout 2x2", handler.GetMonitorInfo("monitor"));
                // Two status lines, one for each matching subscription.
                Assert.Equal(2, handler.GetStatus().Split('\n').Count(l => l.Contains("subscription external/halo_vape_on matched")));
            }
        }

        [Fact]
        public void CommandsChangeTheSystem()
        {
            TestSupport.NewVideoSystem();
            // The last command targets cell 9, which a 2x2 layout lacks, so it fails after all the
            // others have run.
            vxSituation on = new vxSituation
            {
                Type = "external/halo_vape_on",
                AlarmState = 1,
                commands = new[]
                {
                    new Command { Name = "SetLayout", Monitor = "1", Layout = "2x2" },
                    Cmd("DisplayCamera", "1", "1", "2"),
                    new Command { Name = "DisplayCamera", Monitor = "1", Cell = "2", Camera = "3", PreviousSeconds = "30" },
                    Cmd("DisplayCamera", "1", "3", "4"),
                    Cmd("DisconnectCamera", "1", "3"),
                    new Command { Name = "GoToPreset", Camera = "1", Preset = "Reception" },
                    new Command { Name = "RunPattern", Camera = "1", Pattern = "Tour" },
                    new Command { Name = "BookMark", Camera = "2", Description = "vape in lobby" },
                    new Command { Name = "DisplayCamera", Monitor = "1", Cell = "9", Camera = "1" },
                }
            };
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Halo(15614, on), null))
            {
                Assert.True(LoggedIn(handler));
                Send(15614, "set|lobby|Vape|50|72");
                // Waiting for the final failure means every earlier command has already finished.
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("command DisplayCamera failed")));
                string monitors = handler.GetMonitorInfo("Monitor 1");
                Assert.Contains("cell 1: 2 Parking live", monitors);
                Assert.Contains("cell 2: 3 Hallway playback", monitors);
                // Camera 4 was shown in cell 3 and then disconnected, so the cell is empty again.
                Assert.Contains("cell 3: empty", monitors);
                Assert.Contains("cell 4: empty", monitors);
            }
            using (VXSystem system = OpenSystem())
            {
                MonitorCell playback = system.Monitors.Single(m => m.Number == 1).MonitorCells.Single(c => c.Index == 2);
                // PreviousSeconds 30 starts playback about 30 seconds back; the upper bound leaves
                // room for the test's running time.
                Assert.InRange((DateTime.UtcNow - playback.PlaybackTime).TotalSeconds, 29, 60);
                DataSource ptz = system.DataSources.Single(d => d.Number == 1);
                Assert.Equal("Reception", ptz.PTZController.LastPreset);
                Assert.Equal("Tour", ptz.PTZController.LastPattern);
                Bookmark bookmark = Assert.Single(system.Bookmarks);
                // Camera number 2 resolves to data source id cam-2.
                Assert.Equal("cam-2", bookmark.DataSourceId);
                Assert.Equal("vape in lobby", bookmark.Description);
            }
        }

        [Fact]
        public void SetRelayStateCommandGoesThroughTheAlarmDevice()
        {
            TestSupport.NewVideoSystem();
            vxSituation on = new vxSituation { Type = "external/halo_vape_on", AlarmState = 1, commands = new[] { new Command { Name = "SetRelayState", Relay = "2", State = "1", DeviceIP = "127.0.0.6" } } };
            AlarmConfiguration configuration = Halo(15615, on);
            // A maxibus relay device is added next to the Halo device; outputs start at 0x10,
            // which is 16.
            configuration.alarmDevices = configuration.alarmDevices.Concat(new[] { new AlarmDevice { DeviceType = "maxibus", DeviceName = "relays", DeviceIP = "127.0.0.6", NumberInputs = "0", NumberOutputs = "4", StartOutputs = "0x10" } }).ToArray();
            using (ModbusDevice device = new ModbusDevice("127.0.0.6"))
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), configuration, null))
            {
                // There is no login wait: the relay is set through the alarm device, not the video
                // system.
                Send(15615, "set|lobby|Vape|50|72");
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("command SetRelayState done")));
                // Relay 2 with outputs starting at 16 is coil 18.
                Assert.Equal(1, device.Get("co", 18));
            }
        }

        [Fact]
        public void ManagerLoadsTheFilesAndAnswersTheTypedCommands()
        {
            TestSupport.NewVideoSystem();
            // The manager reads its files from the folder of its own assembly, so they are written
            // there.
            string folder = Path.GetDirectoryName(typeof(VxEventServerManager).Assembly.Location);
            Write(folder, "VxEventMonitorServiceSettings.xml", Settings());
            Write(folder, "CustomSituations.xml", new CustomSituations { customSituations = new[] { new CustomSituation { SituationType = "external/halo_vape_on", Name = "Vape" } } });
            AlarmConfiguration alarms = Halo(15616, new vxSituation { Type = "external/halo_vape_on", AlarmState = 1 });
            Write(folder, "AlarmConfiguration.xml", alarms);
            Write(folder, "Subscriptions.xml", new Subscriptions
            {
                subscriptions = new[] { new vxSituation { Type = "external/halo_vape_on", commands = new[] { new Command { Name = "SetLayout", Monitor = "1", Layout = "1x2" }, Cmd("DisplayCamera", "1", "2", "4") } } }
            });

            // The shared manager instance loads the four files on Init.
            VxEventServerManager manager = VxEventServerManager.Instance.Init();
            // The filter "vape" must return exactly the one type, followed by a newline.
            Assert.True(TestSupport.WaitFor(() => manager.ListSituations("vape") == "external/halo_vape_on\n"));
            // The trailing CR LF of a typed filter is ignored.
            Assert.Contains("1: Lobby (Camera, id cam-1) presets: Entrance, Reception; patterns: Sweep, Tour", manager.ListDataSources("lob\r\n"));
            // Monitor 1's state is saved before the alarm's subscription changes it.
            Assert.True(manager.SaveMonitorState(1));
            Send(15616, "set|lobby|Vape|50|72");
            // The subscription set layout 1x2 and put camera 4 in cell 2.
            Assert.True(TestSupport.WaitFor(() => manager.ListMonitors("Monitor 1").Contains("cell 2: 4 Loading Dock live")));
            // Restoring brings back the saved 1x1 layout, so cell 2 is gone.
            Assert.True(manager.RestoreMonitorState(1));
            Assert.Contains("layout 1x1", manager.ListMonitors("Monitor 1"));
            Assert.DoesNotContain("cell 2", manager.ListMonitors("Monitor 1"));
            // Monitor 2 was never saved, so there is nothing to restore.
            Assert.False(manager.RestoreMonitorState(2));

            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // PrintStatus writes to the console, so output is captured here and restored in
            // finally, even if the call throws.
            Console.SetOut(output);
            try
            {
                manager.PrintStatus();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Logged in to 127.0.0.1:443", output.ToString());
            // The Halo device has no IP, which leaves an empty field in the line.
            Assert.Contains("lobby (halo ): online", output.ToString());
        }

        /// <summary>
        /// Writes a configuration with XmlSerializer, the way the manager expects to read it.
        /// </summary>
        private static void Write<T>(string folder, string name, T configuration)
        {
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, name)))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, configuration);
            }
        }
    }
}
