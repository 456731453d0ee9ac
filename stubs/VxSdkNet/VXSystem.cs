// Stand-in for the video system and its SDK, VxSdkNet. The whole system lives in one
// XML file, named by the environment variable VXSYSTEM_FILE (default: vxsystem.xml in the working
// folder). Every read loads the file again and every change is written back at once, so two
// processes share one system. No licence is modelled and no SDK key is checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VxSdkNet.Results;

namespace VxSdkNet
{
    public class VXSystem : IDisposable
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SystemState));
        private static readonly object FileGate = new object();

        private readonly string _host;
        private readonly int _port;
        private readonly string _path;
        private bool _loggedIn;

        /// <summary>The SDK key is taken and not checked.</summary>
        public VXSystem(string host, int port, bool useSsl, string sdkKey)
        {
            _host = host;
            _port = port;
            _path = Path.GetFullPath(Environment.GetEnvironmentVariable("VXSYSTEM_FILE") ?? "vxsystem.xml");
        }

        public event InternalEventHandler InternalEvent;
        /// <summary>Raised for each event injected through this instance.</summary>
        public event EventHandler<NewEventArgs> EventNotification;

        /// <summary>No licence is modelled, so there is never a grace period.</summary>
        public DateTime GraceLicenseExpirationTime => DateTime.MinValue;

        public List<Situation> Situations => Read(s => s.Situations);
        public List<Device> Devices => Read(s => s.Devices);
        public List<DataSource> DataSources => Read(s => s.DataSources);
        public List<Monitor> Monitors => Read(s => s.Monitors);
        public List<AlarmInput> AlarmInputs => Read(s => s.AlarmInputs);
        public List<RelayOutput> RelayOutputs => Read(s => s.RelayOutputs);
        public List<DataStorage> DataStorages => Read(s => s.DataStorages);
        public List<Event> Events => Read(s => s.Events);
        public List<Bookmark> Bookmarks => Read(s => s.Bookmarks);

        public Value Login(string username, string password) =>
            Login(u => u.Name == username && u.Password == password);

        public Value Login(string authToken) =>
            Login(u => !string.IsNullOrEmpty(u.Token) && u.Token == authToken);

        public Value CreateSituation(NewSituation situation)
        {
            if (string.IsNullOrEmpty(situation?.Type))
                return Value.InvalidParameter;

            return Update(s =>
            {
                if (s.Situations.Any(x => x.Type == situation.Type))
                    return Value.Conflict;
                s.Situations.Add(new Situation
                {
                    Name = situation.Name, Type = situation.Type, ServiceType = situation.ServiceType,
                    Severity = situation.Severity, Log = situation.Log, Notify = situation.Notify,
                    DisplayBanner = situation.DisplayBanner, ExpandBanner = situation.ExpandBanner,
                    Audible = situation.Audible, AckNeeded = situation.AckNeeded,
                    AutoAcknowledge = situation.AutoAcknowledge,
                    SnoozeIntervals = new List<int>(situation.SnoozeIntervals ?? new List<int>())
                });
                return Value.Success;
            });
        }

        public Value DeleteSituation(Situation situation) =>
            Update(s => s.Situations.RemoveAll(x => x.Type == situation?.Type) > 0 ? Value.Success : Value.NotFound);

        /// <summary>Stores the event and raises it to this instance's EventNotification subscribers.</summary>
        public Value InjectEvent(NewEvent newEvent)
        {
            if (string.IsNullOrEmpty(newEvent?.SituationType))
                return Value.InvalidParameter;

            var stored = new Event
            {
                Id = Guid.NewGuid().ToString(),
                SituationType = newEvent.SituationType,
                SourceDeviceId = newEvent.SourceDeviceId,
                GeneratorDeviceId = newEvent.GeneratorDeviceId,
                AckState = newEvent.AckState,
                Time = newEvent.Time,
                Properties = new List<KeyValuePair<string, string>>(newEvent.Properties ?? new List<KeyValuePair<string, string>>())
            };
            var result = Update(s => { s.Events.Add(stored); return Value.Success; });
            if (result == Value.Success)
                EventNotification?.Invoke(this, new NewEventArgs(stored));
            return result;
        }

        public Value CreateBookmark(NewBookmark bookmark)
        {
            if (bookmark == null)
                return Value.InvalidParameter;

            return Update(s =>
            {
                if (!s.DataSources.Any(ds => ds.Id == bookmark.DataSourceId))
                    return Value.NotFound;
                s.Bookmarks.Add(new Bookmark
                {
                    Id = Guid.NewGuid().ToString(),
                    DataSourceId = bookmark.DataSourceId,
                    Description = bookmark.Description,
                    Time = bookmark.Time
                });
                return Value.Success;
            });
        }

        public void Dispose()
        {
            if (!_loggedIn)
                return;
            _loggedIn = false;
            InternalEvent?.Invoke(new InternalEvent(VxSdkNet.InternalEvent.EventType.Disconnected));
        }

        /// <summary>
        /// Finds an object in a fresh copy of the file, changes it and writes the file back; on
        /// success the same change is made to the caller's own copy.
        /// </summary>
        internal Value Change<T>(Func<SystemState, T> find, Action<T> apply, T local) where T : class
        {
            var result = Update(s =>
            {
                var target = find(s);
                if (target == null)
                    return Value.NotFound;
                apply(target);
                return Value.Success;
            });
            if (result == Value.Success)
                apply(local);
            return result;
        }

        private Value Login(Func<User, bool> isUser)
        {
            SystemState state;
            try
            {
                lock (FileGate)
                    state = Load();
            }
            catch (Exception)
            {
                return Value.Unreachable;
            }

            if (!string.Equals(state.Host, _host, StringComparison.OrdinalIgnoreCase) || state.Port != _port)
                return Value.Unreachable;
            if (!state.Users.Any(isUser))
                return Value.InvalidCredentials;

            _loggedIn = true;
            InternalEvent?.Invoke(new InternalEvent(VxSdkNet.InternalEvent.EventType.Connected));
            return Value.Success;
        }

        /// <summary>Empty before login.</summary>
        private List<T> Read<T>(Func<SystemState, List<T>> pick)
        {
            if (!_loggedIn)
                return new List<T>();
            lock (FileGate)
                return pick(Load());
        }

        /// <summary>Loads the file, lets change edit it, and writes it back if change returns Success.</summary>
        private Value Update(Func<SystemState, Value> change)
        {
            if (!_loggedIn)
                return Value.Unauthorized;

            lock (FileGate)
            {
                var state = Load();
                var result = change(state);
                if (result == Value.Success)
                {
                    // Written in one go, so a reader in the other process rarely sees half a file.
                    var buffer = new MemoryStream();
                    Serializer.Serialize(buffer, state);
                    File.WriteAllBytes(_path, buffer.ToArray());
                }
                return result;
            }
        }

        private SystemState Load()
        {
            SystemState state;
            using (var stream = File.OpenRead(_path))
                state = (SystemState)Serializer.Deserialize(stream);

            Device HostOf(HostedResource r) => state.Devices.FirstOrDefault(d => d.Id == r.HostDeviceId);
            foreach (var r in state.DataSources.Cast<HostedResource>().Concat(state.Monitors).Concat(state.AlarmInputs)
                         .Concat(state.RelayOutputs).Concat(state.DataStorages))
            {
                r.Sys = this;
                r.HostDevice = HostOf(r);
            }
            foreach (var ds in state.DataSources.Where(ds => ds.PTZController != null))
                ds.PTZController.Owner = ds;
            foreach (var m in state.Monitors)
                m.MonitorCells.ForEach(c => c.Owner = m);
            return state;
        }
    }
}
