/*
 * Bridges alarm hardware to the video system. The constructor builds a DeviceState for each
 * configured alarm device that has a matching driver and starts one-shot poll timers for polled
 * drivers. It also starts an optional Halo listener with a once-a-second heartbeat check, and a
 * login timer that retries until the video system accepts the login. Input changes, online and
 * offline transitions and Halo messages all become RaiseAlarm calls, which choose a situation by
 * alarm state and pass it to HandleSituation to inject and run its commands; events from the video
 * system run the commands of matching subscriptions. Shared state is guarded by _lock, and each
 * driver by a lock on the driver itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using VxEvents;
using VxEventServer.AlarmDrivers;
using VxEventServer.AlarmListeners;
using VxEventServer.Interfaces;
using VxSdkNet;
using VxSdkNet.Results;

namespace VxEventServer
{
    /// <summary>
    /// Runs the configured alarm devices and the Halo listener, logs in to the video system,
    /// injects the situations of alarm state changes there and runs the commands of those
    /// situations and of the subscriptions.
    /// </summary>
    internal class VxEventHandler : IDisposable
    {
        /// <summary>
        /// A source device id with this value is replaced by the configured IntegrationId.
        /// </summary>
        private const string UseIntegrationId = "USE_INTEGRATION_ID";
        private const string VxSdkKey = "VX_SDK_KEY_PLACEHOLDER";
        /// <summary>
        /// Milliseconds between polls when the device has no valid positive PollFrequency.
        /// </summary>
        private const int DefaultPollFrequency = 1000;
        private const int LoginRetryMilliseconds = 10000;
        /// <summary>
        /// Length of the recent list shown by GetStatus; older entries are dropped.
        /// </summary>
        private const int MaxRecentEvents = 20;

        /// <summary>
        /// One configured alarm device with its driver and what was last read from it.
        /// </summary>
        private class DeviceState
        {
            public AlarmDevice Device;
            public IAlarmDeviceDriver Driver;
            /// <summary>
            /// One-shot timer rearmed after each poll, so polls of one device never overlap and a
            /// slow poll only delays the next one.
            /// </summary>
            public Timer PollTimer;
            public int PollFrequency = DefaultPollFrequency;
            /// <summary>
            /// Null until the first successful poll; that first read is the baseline and raises no
            /// alarms.
            /// </summary>
            public List<int> Inputs;
            public List<int> Outputs;
            /// <summary>
            /// Starts true, so the first failed poll raises the offline alarm, while a device that
            /// answers from the start raises nothing.
            /// </summary>
            public bool Online = true;
            /// <summary>
            /// Starts at creation time, so a heartbeat device gets one full allowance before it is
            /// marked offline.
            /// </summary>
            public DateTime LastHeartbeat = DateTime.Now;
        }

        /// <summary>
        /// A monitor's layout and cells as SaveMonitorState kept them.
        /// </summary>
        private class MonitorState
        {
            public string Layout;
            public List<MonitorCell> Cells = new List<MonitorCell>();
        }

        /// <summary>
        /// Guards device readings, recent events, saved monitors and the login fields, which timer,
        /// listener and SDK callback threads all touch.
        /// </summary>
        private readonly object _lock = new object();
        private readonly CustomSituations _customSituations;
        private readonly VxEventMonitorServiceSettings _settings;
        private readonly AlarmConfiguration _alarmConfiguration;
        private readonly Subscriptions _subscriptions;
        private readonly List<DeviceState> _devices = new List<DeviceState>();
        private readonly Queue<string> _recentEvents = new Queue<string>();
        /// <summary>
        /// Keyed by monitor number; saving again replaces the earlier state. Held in memory only.
        /// </summary>
        private readonly Dictionary<int, MonitorState> _savedMonitors = new Dictionary<int, MonitorState>();
        private HaloListener _haloListener;
        private Timer _heartbeatTimer;
        private Timer _loginTimer;
        private VXSystem _system;
        private bool _connected;
        private string _loginStatus = "Not logged in";

        public VxEventHandler(CustomSituations customSituations, VxEventMonitorServiceSettings settings, AlarmConfiguration alarmConfiguration, Subscriptions subscriptions)
        {
            _customSituations = customSituations;
            _settings = settings;
            _alarmConfiguration = alarmConfiguration;
            _subscriptions = subscriptions;

            if (_alarmConfiguration != null && _alarmConfiguration.alarmDevices != null)
            {
                foreach (AlarmDevice device in _alarmConfiguration.alarmDevices)
                {
                    // Devices without a driver are skipped, so they are never polled or reported.
                    IAlarmDeviceDriver driver = CreateDriver(device.DeviceType);
                    if (driver == null)
                    {
                        Trace.WriteLine("No driver for alarm device type " + device.DeviceType);
                        continue;
                    }
                    driver.SetConfiguration(device);
                    DeviceState state = new DeviceState { Device = device, Driver = driver };
                    // A non-number, zero or negative value keeps the 1000 ms default.
                    if (int.TryParse(device.PollFrequency, out int pollFrequency) && pollFrequency > 0)
                        state.PollFrequency = pollFrequency;
                    _devices.Add(state);
                    if (driver.Polled)
                        state.PollTimer = new Timer(o => Poll(state), null, 0, Timeout.Infinite);
                }
            }

            // The listener exists only with a positive port, and the heartbeat check is created
            // with it, so heartbeat timeouts apply only while a Halo listener runs.
            if (_alarmConfiguration != null && int.TryParse(_alarmConfiguration.HaloListenPort, out int haloPort) && haloPort > 0)
            {
                _haloListener = new HaloListener(_alarmConfiguration.HaloListenIp, haloPort, OnHaloMessage);
                _heartbeatTimer = new Timer(o => CheckHeartbeats(), null, 1000, 1000);
            }

            // Login runs at once on a pool thread, so the constructor never waits for the video
            // system.
            _loginTimer = new Timer(o => Login(), null, 0, Timeout.Infinite);
        }

        private static IAlarmDeviceDriver CreateDriver(string deviceType)
        {
            // New instances on every call; the first driver whose supported types include
            // deviceType, compared without case, is returned and becomes that device's driver.
            IAlarmDeviceDriver[] drivers = { new MaxibusDriver(), new A6060Driver(), new HaloDriver() };
            return drivers.FirstOrDefault(d => d.GetSupportedDevices().Any(t => string.Equals(t, deviceType, StringComparison.OrdinalIgnoreCase)));
        }

        #region Alarm devices

        private void Poll(DeviceState state)
        {
            List<int> inputs = null, outputs = null;
            try
            {
                // The driver lock keeps a poll from interleaving with SetRelayState on the same
                // driver; it is taken outside _lock, so slow device I/O does not hold up the other
                // devices.
                lock (state.Driver)
                {
                    inputs = state.Driver.GetInputStates();
                    outputs = state.Driver.GetOutputStates();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Polling " + state.Device.DeviceName + " failed: " + e.Message);
            }
            lock (_lock)
            {
                // A throw leaves inputs null, which marks the device offline and keeps the last
                // readings.
                SetOnline(state, inputs != null);
                if (inputs != null)
                {
                    // Compares only indices present in both lists and skips everything on the
                    // first read; old 0 0 1 and new 0 1 1 call InputChanged for input 1 with state
                    // 1.
                    for (int i = 0; state.Inputs != null && i < inputs.Count && i < state.Inputs.Count; i++)
                    {
                        if (inputs[i] != state.Inputs[i])
                            InputChanged(state, i, inputs[i]);
                    }
                    state.Inputs = inputs;
                    state.Outputs = outputs;
                }
            }
            // Rearmed after the work, so the next poll comes PollFrequency after this one ended.
            Rearm(state.PollTimer, state.PollFrequency);
        }

        private void InputChanged(DeviceState state, int input, int alarmState)
        {
            // Input i maps to alarms[i]; inputs beyond the configured alarms are ignored.
            Alarm[] alarms = state.Device.alarms;
            if (alarms != null && input < alarms.Length)
                RaiseAlarm(state, alarms[input], alarmState, null);
        }

        /// <summary>
        /// The device's online/offline alarm gives its situation of state 1 online, 0 offline.
        /// </summary>
        private void SetOnline(DeviceState state, bool online)
        {
            if (state.Online == online)
                return;
            state.Online = online;
            Trace.WriteLine("Alarm device " + state.Device.DeviceName + (online ? " online" : " offline"));
            if (state.Device.OnlineOfflineAlarm != null)
                RaiseAlarm(state, state.Device.OnlineOfflineAlarm, online ? 1 : 0, null);
        }

        private void RaiseAlarm(DeviceState state, Alarm alarm, int alarmState, List<KeyValuePair<string, string>> properties)
        {
            // Any nonzero state picks the first situation whose AlarmState is nonzero, and zero
            // picks the first whose AlarmState is 0; an alarm with no such situation does nothing.
            vxSituation situation = alarm.Situations?.FirstOrDefault(s => (s.AlarmState != 0) == (alarmState != 0));
            if (situation == null)
                return;
            string generator = GeneratorOf(state, alarm);
            // The situation's own source device overrides the alarm's.
            string sourceDevice = !string.IsNullOrEmpty(situation.SourceDeviceId) ? situation.SourceDeviceId : alarm.SourceDeviceId;
            HandleSituation(situation, ResolveDeviceId(sourceDevice), generator, properties);
        }

        /// <summary>
        /// The device that raises an alarm: its GeneratorDeviceId, else the device's name.
        /// </summary>
        private static string GeneratorOf(DeviceState state, Alarm alarm)
        {
            return !string.IsNullOrEmpty(alarm.GeneratorDeviceId) ? alarm.GeneratorDeviceId : state.Device.DeviceName;
        }

        private void OnHaloMessage(HaloMessage message)
        {
            lock (_lock)
            {
                // Every Halo device is checked, so one message can reach several devices.
                foreach (DeviceState state in _devices.Where(d => d.Driver is HaloDriver))
                {
                    Alarm[] alarms = state.Device.alarms ?? new Alarm[0];
                    List<Alarm> matching = alarms.Where(a => GeneratorOf(state, a) == message.DeviceIdentifier).ToList();
                    // A device takes the message when one of its alarms has that generator or its
                    // name equals the identifier; a device matched only by name gets heartbeats
                    // but raises no alarm, since matching is empty.
                    if (matching.Count == 0 && state.Device.DeviceName != message.DeviceIdentifier)
                        continue;

                    // Heartbeats only refresh LastHeartbeat and bring the device back online.
                    if (message.Alive)
                    {
                        state.LastHeartbeat = DateTime.Now;
                        SetOnline(state, true);
                        continue;
                    }

                    List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
                    if (message.Threshold != null)
                        properties.Add(new KeyValuePair<string, string>("threshold", message.Threshold));
                    if (message.Value != null)
                        properties.Add(new KeyValuePair<string, string>("value", message.Value));
                    // A message without a description raises every matching alarm; with one, only
                    // the alarm of that name.
                    foreach (Alarm alarm in matching.Where(a => message.EventDescription == null || a.Name == message.EventDescription))
                        RaiseAlarm(state, alarm, message.Alarmed ? 1 : 0, properties);
                }
            }
        }

        /// <summary>
        /// A device that sends heartbeats is offline once it has been silent for HeartbeatGap
        /// heartbeat periods (one where no gap is set).
        /// </summary>
        private void CheckHeartbeats()
        {
            lock (_lock)
            {
                foreach (DeviceState state in _devices)
                {
                    // Devices without a positive HeartbeatFrequency are never timed out here.
                    if (!int.TryParse(state.Device.HeartbeatFrequency, out int frequency) || frequency <= 0)
                        continue;
                    if (!int.TryParse(state.Device.HeartbeatGap, out int gap) || gap <= 0)
                        gap = 1;
                    // Frequency is in seconds: with frequency 10 and gap 3 the device goes offline
                    // after more than 30 s without a heartbeat, and SetOnline raises the offline
                    // alarm only once.
                    if (DateTime.Now - state.LastHeartbeat > TimeSpan.FromSeconds(frequency * gap))
                        SetOnline(state, false);
                }
            }
        }

        /// <summary>
        /// An empty ipAddress picks the first polled device. A driver is used by one thread at a
        /// time, since its connection carries one request at a time.
        /// </summary>
        public bool SetRelayState(int relay, int state, string ipAddress)
        {
            // With an address, the first device whose driver has that IP is used, polled or not.
            DeviceState device = _devices.FirstOrDefault(d => string.IsNullOrEmpty(ipAddress) ? d.Driver.Polled : d.Driver.IpAddress == ipAddress);
            if (device == null)
                return false;
            lock (device.Driver)
            {
                return device.Driver.SetOutputState(relay, state);
            }
        }

        public string GetAlarmDeviceOffLineStatus()
        {
            return Report("Alarm devices:", d => d.Online ? "online" : "OFFLINE");
        }

        public string GetAlarmDeviceOutputData()
        {
            return Report("Outputs:", d => d.Outputs == null ? "none" : string.Join(" ", d.Outputs));
        }

        public string GetAlarmDeviceInputData()
        {
            return Report("Inputs:", d => d.Inputs == null ? "none" : string.Join(" ", d.Inputs));
        }

        /// <summary>
        /// One line per device, as "  Name (Type IP): text", under the title.
        /// </summary>
        private string Report(string title, Func<DeviceState, string> text)
        {
            StringBuilder report = new StringBuilder(title + "\n");
            lock (_lock)
            {
                foreach (DeviceState state in _devices)
                    report.AppendLine("  " + state.Device.DeviceName + " (" + state.Device.DeviceType + " " + state.Device.DeviceIP + "): " + text(state));
            }
            return report.ToString();
        }

        #endregion

        #region Video system

        private void Login()
        {
            VXSystem system = null;
            try
            {
                // A new SDK object is built for each attempt and disposed on failure, so a failed
                // attempt keeps no connection.
                system = new VXSystem(_settings.VxCoreAddress, _settings.VxCorePort, true, VxSdkKey);
                Value result = system.Login(_settings.GetUserName(), _settings.GetPassword());
                if (result == Value.Success)
                {
                    // Handlers are attached only after a successful login.
                    system.InternalEvent += OnInternalEvent;
                    system.EventNotification += OnEventNotification;
                    lock (_lock)
                    {
                        _system = system;
                        _connected = true;
                        _loginStatus = "Logged in to " + _settings.VxCoreAddress + ":" + _settings.VxCorePort;
                    }
                    // Called outside the first lock, since it takes _lock itself.
                    CreateCustomSituations();
                    return;
                }
                _loginStatus = "Login to " + _settings.VxCoreAddress + ":" + _settings.VxCorePort + " failed: " + result;
            }
            catch (Exception e)
            {
                _loginStatus = "Login to " + _settings.VxCoreAddress + ":" + _settings.VxCorePort + " failed: " + e.Message;
            }
            Trace.WriteLine(_loginStatus);
            system?.Dispose();
            // Retries every ten seconds; after a successful login the timer is not rearmed.
            Rearm(_loginTimer, LoginRetryMilliseconds);
        }

        /// <summary>
        /// A timer that Dispose stopped in the meantime stays stopped.
        /// </summary>
        private static void Rearm(Timer timer, int milliseconds)
        {
            try
            {
                // A timer that Dispose set to null is skipped by ?.; one disposed but still
                // referenced throws ObjectDisposedException, which is ignored.
                timer?.Change(milliseconds, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void OnInternalEvent(InternalEvent sdkEvent)
        {
            // Every event type other than Connected counts as disconnected, which GetStatus shows.
            _connected = sdkEvent.Type == InternalEvent.EventType.Connected;
            Trace.WriteLine("Video system connection: " + sdkEvent.Type);
        }

        /// <summary>
        /// Creates each configured custom situation whose type the system does not have yet.
        /// </summary>
        private void CreateCustomSituations()
        {
            if (_customSituations?.customSituations == null)
                return;
            lock (_lock)
            {
                List<Situation> existing = _system.Situations;
                foreach (CustomSituation custom in _customSituations.customSituations)
                {
                    // Matched by type only, so an existing situation of that type is left as it is
                    // even when the configured fields differ.
                    if (existing.Any(s => s.Type == custom.SituationType))
                        continue;
                    // Snooze intervals come from a comma list with non-number items dropped: "30,
                    // x,60" gives 30 and 60, since integer parsing accepts surrounding spaces.
                    Value result = _system.CreateSituation(new NewSituation
                    {
                        Type = custom.SituationType,
                        Name = custom.Name,
                        Severity = custom.Severity,
                        Log = custom.Log,
                        Notify = custom.Notify,
                        DisplayBanner = custom.DisplayBanner,
                        ExpandBanner = custom.ExpandBanner,
                        Audible = custom.Audible,
                        AckNeeded = custom.AckNeeded,
                        AutoAcknowledge = custom.AutoAcknowledge,
                        SnoozeIntervals = (custom.SnoozeIntervals ?? string.Empty).Split(',').Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList()
                    });
                    Trace.WriteLine("Create situation " + custom.SituationType + ": " + result);
                }
            }
        }

        private string ResolveDeviceId(string deviceId)
        {
            return deviceId == UseIntegrationId ? _settings.IntegrationId : deviceId;
        }

        /// <summary>
        /// Injects the situation as an event when its time filter admits the present time, then
        /// runs its commands.
        /// </summary>
        private void HandleSituation(vxSituation situation, string sourceDeviceId, string generatorDeviceId, List<KeyValuePair<string, string>> extraProperties)
        {
            // A situation outside its time filter is neither injected nor logged, and its commands
            // do not run.
            if (!IsValidTime(situation.ValidTimeFilter, DateTime.Now))
                return;

            // Configured properties come first, then the extra ones, such as a Halo message's
            // threshold and value.
            List<KeyValuePair<string, string>> properties = (situation.properties ?? new SituationProperty[0]).Select(p => new KeyValuePair<string, string>(p.Key, p.Value)).ToList();
            if (extraProperties != null)
                properties.AddRange(extraProperties);

            // Without a login the event is not injected, but it is still logged and its commands
            // still run.
            string result = "not logged in";
            if (_system != null)
            {
                result = _system.InjectEvent(new NewEvent
                {
                    SituationType = situation.Type,
                    SourceDeviceId = sourceDeviceId,
                    GeneratorDeviceId = generatorDeviceId,
                    AckState = situation.AckState,
                    Time = DateTime.UtcNow,
                    Properties = properties
                }).ToString();
            }
            AddRecentEvent(situation.Type + " from " + generatorDeviceId + " " + string.Join(" ", properties.Select(p => p.Key + "=" + p.Value)) + ": " + result);
            // Commands run on the calling thread, after the injection.
            RunCommands(situation.commands);
        }

        private void AddRecentEvent(string text)
        {
            Trace.WriteLine("Situation " + text);
            _recentEvents.Enqueue(DateTime.Now.ToString("HH:mm:ss") + " " + text);
            // Keeps at most 20 entries by dropping the oldest.
            while (_recentEvents.Count > MaxRecentEvents)
                _recentEvents.Dequeue();
        }

        /// <summary>
        /// Runs the commands of every subscription that matches the event's type, and its source
        /// device and ack state where the subscription names them.
        /// </summary>
        private void OnEventNotification(object sender, NewEventArgs args)
        {
            if (_subscriptions?.subscriptions == null)
                return;
            Event sdkEvent = args.Event;
            lock (_lock)
            {
                foreach (vxSituation subscription in _subscriptions.subscriptions)
                {
                    // Empty subscription fields act as wildcards; the source id is resolved
                    // through UseIntegrationId before the comparison.
                    if (subscription.Type == sdkEvent.SituationType
                        && (string.IsNullOrEmpty(subscription.SourceDeviceId) || ResolveDeviceId(subscription.SourceDeviceId) == sdkEvent.SourceDeviceId)
                        && (string.IsNullOrEmpty(subscription.AckState) || subscription.AckState == sdkEvent.AckState)
                        && IsValidTime(subscription.ValidTimeFilter, DateTime.Now))
                    {
                        AddRecentEvent("subscription " + subscription.Type + " matched");
                        RunCommands(subscription.commands);
                    }
                }
            }
        }

        /// <summary>
        /// Times are "HH:mm" (a start after the end spans midnight), weekdays English names and
        /// days of the month numbers, each list comma separated; a part left out admits any time.
        /// </summary>
        public static bool IsValidTime(ValidTimeFilter filter, DateTime now)
        {
            if (filter == null)
                return true;
            // Minutes since midnight: 22:00 to 06:00 gives start 1320 and end 360, and 23:30
            // (1410) passes because start > end selects the either-or test.
            int minute = now.Hour * 60 + now.Minute;
            int start = ParseMinutes(filter.StartTime) ?? 0;
            // A missing or unparsable bound defaults to 00:00 or 23:59, and both bounds are
            // inclusive.
            int end = ParseMinutes(filter.EndTime) ?? 24 * 60 - 1;
            bool timeOk = start <= end ? (minute >= start && minute <= end) : (minute >= start || minute <= end);
            // DayOfWeek.ToString gives English names such as Monday whatever the culture; the day
            // of month is compared as plain number text, so "05" never matches.
            return timeOk
                && InList(filter.DaysOfWeek, now.DayOfWeek.ToString())
                && InList(filter.DaysOfMonth, now.Day.ToString());
        }

        private static int? ParseMinutes(string time)
        {
            // Needs two-digit hours and minutes; "9:30" fails and counts as no bound.
            if (DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                return parsed.Hour * 60 + parsed.Minute;
            return null;
        }

        private static bool InList(string list, string item)
        {
            // Items are trimmed and compared without case; an empty list admits everything.
            return string.IsNullOrEmpty(list) || list.Split(',').Any(i => string.Equals(i.Trim(), item, StringComparison.OrdinalIgnoreCase));
        }

        private void RunCommands(Command[] commands)
        {
            if (commands == null)
                return;
            foreach (Command command in commands)
            {
                // A throwing command is logged and counted as failed, and later commands still
                // run.
                bool done = false;
                try
                {
                    done = RunCommand(command);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Command " + command.Name + " threw: " + e.Message);
                }
                AddRecentEvent("command " + command.Name + (done ? " done" : " failed"));
            }
        }

        private bool RunCommand(Command command)
        {
            // Unparsable numbers become 0.
            int.TryParse(command.Monitor, out int monitorNumber);
            int.TryParse(command.Camera, out int cameraNumber);
            int.TryParse(command.Cell, out int cellNumber);
            switch (command.Name)
            {
                case "SetRelayState":
                    // Relay and state must be numbers, or int.Parse throws into RunCommands'
                    // catch; relay and monitor-state commands run even without a login.
                    return SetRelayState(int.Parse(command.Relay), int.Parse(command.State), command.DeviceIP);
                case "SaveMonitorState":
                    return SaveMonitorState(monitorNumber);
                case "RestoreMonitorState":
                    return RestoreMonitorState(monitorNumber);
            }
            // The commands below need the video system.
            if (_system == null)
                return false;
            VxSdkNet.Monitor monitor = FindMonitor(monitorNumber);
            DataSource camera = _system.DataSources.FirstOrDefault(d => d.Number == cameraNumber);
            MonitorCell cell = monitor?.MonitorCells.FirstOrDefault(c => c.Index == cellNumber);
            switch (command.Name)
            {
                case "SetLayout":
                    return monitor != null && monitor.SetLayout(command.Layout) == Value.Success;
                case "DisplayCamera":
                    int.TryParse(command.PreviousSeconds, out int previousSeconds);
                    // A positive PreviousSeconds shows playback from that many seconds ago;
                    // otherwise the camera is shown live (null).
                    DateTime? playback = previousSeconds > 0 ? DateTime.UtcNow.AddSeconds(-previousSeconds) : (DateTime?)null;
                    return cell != null && camera != null && cell.SetDataSource(camera, playback) == Value.Success;
                case "DisconnectCamera":
                    return cell != null && cell.Disconnect() == Value.Success;
                case "GoToPreset":
                    // A preset is matched by name or by id.
                    Preset preset = camera?.PTZController?.Presets.FirstOrDefault(p => p.Name == command.Preset || p.Id == command.Preset);
                    return preset != null && camera.PTZController.TriggerPreset(preset);
                case "RunPattern":
                    Pattern pattern = camera?.PTZController?.Patterns.FirstOrDefault(p => p.Name == command.Pattern || p.Id == command.Pattern);
                    return pattern != null && camera.PTZController.TriggerPattern(pattern);
                case "BookMark":
                    return camera != null && _system.CreateBookmark(new NewBookmark { DataSourceId = camera.Id, Description = command.Description, Time = DateTime.UtcNow }) == Value.Success;
            }
            // Unknown command names fail.
            return false;
        }

        private VxSdkNet.Monitor FindMonitor(int monitorNumber)
        {
            return _system?.Monitors.FirstOrDefault(m => m.Number == monitorNumber);
        }

        public bool SaveMonitorState(int monitorNumber)
        {
            VxSdkNet.Monitor monitor = FindMonitor(monitorNumber);
            if (monitor == null)
                return false;
            lock (_lock)
            {
                // Keeps the layout and the current cell list; RestoreMonitorState later reads each
                // cell's DataSourceId, IsLive and PlaybackTime from it.
                _savedMonitors[monitorNumber] = new MonitorState { Layout = monitor.Layout, Cells = monitor.MonitorCells.ToList() };
            }
            return true;
        }

        public bool RestoreMonitorState(int monitorNumber)
        {
            VxSdkNet.Monitor monitor = FindMonitor(monitorNumber);
            if (monitor == null || !_savedMonitors.TryGetValue(monitorNumber, out MonitorState saved))
                return false;
            if (monitor.SetLayout(saved.Layout) != Value.Success)
                return false;
            List<DataSource> dataSources = _system.DataSources;
            foreach (MonitorCell cell in monitor.MonitorCells)
            {
                MonitorCell savedCell = saved.Cells.FirstOrDefault(c => c.Index == cell.Index);
                // A cell with no saved counterpart, or whose camera no longer exists, is
                // disconnected; the others get their camera back, live or at the saved playback
                // time.
                DataSource camera = dataSources.FirstOrDefault(d => d.Id == savedCell?.DataSourceId);
                if (camera == null)
                    cell.Disconnect();
                else
                    cell.SetDataSource(camera, savedCell.IsLive ? (DateTime?)null : savedCell.PlaybackTime);
            }
            return true;
        }

        public string GetDataSourceInfo(string partialName)
        {
            if (_system == null)
                return "Not logged in";
            StringBuilder info = new StringBuilder();
            // An empty partialName matches every camera, since IndexOf of an empty string returns
            // 0.
            foreach (DataSource camera in _system.DataSources.Where(d => d.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                info.Append(camera.Number + ": " + camera.Name + " (" + camera.Type + ", id " + camera.Id + ")");
                if (camera.IsPTZ && camera.PTZController != null)
                    info.Append(" presets: " + string.Join(", ", camera.PTZController.Presets.Select(p => p.Name)) + "; patterns: " + string.Join(", ", camera.PTZController.Patterns.Select(p => p.Name)));
                info.AppendLine();
            }
            return info.ToString();
        }

        public string GetMonitorInfo(string partialName)
        {
            if (_system == null)
                return "Not logged in";
            List<DataSource> dataSources = _system.DataSources;
            StringBuilder info = new StringBuilder();
            foreach (VxSdkNet.Monitor monitor in _system.Monitors.Where(m => m.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                info.AppendLine(monitor.Number + ": " + monitor.Name + " layout " + monitor.Layout);
                foreach (MonitorCell cell in monitor.MonitorCells)
                {
                    DataSource camera = dataSources.FirstOrDefault(d => d.Id == cell.DataSourceId);
                    info.AppendLine("  cell " + cell.Index + ": " + (camera == null ? "empty" : camera.Number + " " + camera.Name + (cell.IsLive ? " live" : " playback " + cell.PlaybackTime.ToString("u"))));
                }
            }
            return info.ToString();
        }

        public string[] GetSituationTypes()
        {
            // Null when not logged in.
            return _system?.Situations.Select(s => s.Type).ToArray();
        }

        public string GetStatus()
        {
            StringBuilder status = new StringBuilder();
            // Appends "(disconnected)" when a login succeeded but the SDK's last internal event
            // was not Connected.
            status.AppendLine("Video system: " + _loginStatus + (_system != null && !_connected ? " (disconnected)" : ""));
            status.AppendLine("Halo listener: " + (_haloListener == null ? "off" : _alarmConfiguration.HaloListenIp + ":" + _alarmConfiguration.HaloListenPort));
            status.AppendLine("Recent situations and commands:");
            lock (_lock)
            {
                foreach (string recent in _recentEvents)
                    status.AppendLine("  " + recent);
            }
            return status.ToString();
        }

        #endregion

        public void Dispose()
        {
            // The field is set to null, so a later Rearm call finds no timer and does nothing.
            _loginTimer?.Dispose();
            _loginTimer = null;
            _heartbeatTimer?.Dispose();
            foreach (DeviceState state in _devices)
            {
                state.PollTimer?.Dispose();
                state.PollTimer = null;
                // Shutdown is called for every device, polled or not.
                state.Driver.Shutdown();
            }
            _haloListener?.StopListening();
            _system?.Dispose();
        }
    }
}
