// Stand-in for the video system and its SDK, VxSdkNet: the objects of the system.
// They are also the shape of the XML file that VXSystem keeps the system in; each change made
// through them is written back to that file at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VxSdkNet.Enums;
using VxSdkNet.Results;

namespace VxSdkNet
{
    /// <summary>The whole system as stored in the file.</summary>
    [XmlRoot("VxSystem")]
    public class SystemState
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<DataSource> DataSources { get; set; } = new List<DataSource>();
        public List<Monitor> Monitors { get; set; } = new List<Monitor>();
        public List<AlarmInput> AlarmInputs { get; set; } = new List<AlarmInput>();
        public List<RelayOutput> RelayOutputs { get; set; } = new List<RelayOutput>();
        public List<DataStorage> DataStorages { get; set; } = new List<DataStorage>();
        public List<Situation> Situations { get; set; } = new List<Situation>();
        public List<Event> Events { get; set; } = new List<Event>();
        public List<Bookmark> Bookmarks { get; set; } = new List<Bookmark>();
    }

    /// <summary>A user who may log in, by name and password or by token.</summary>
    public class User
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DeviceType Type { get; set; }
    }

    /// <summary>Something of the system that a device hosts.</summary>
    public abstract class HostedResource
    {
        internal VXSystem Sys;

        public string Id { get; set; }
        public string Name { get; set; }
        public string HostDeviceId { get; set; }
        [XmlIgnore] public Device HostDevice { get; set; }
    }

    public class AlarmInput : HostedResource { }

    public class RelayOutput : HostedResource { }

    public class DataStorage : HostedResource { }

    public class DataSource : HostedResource
    {
        public enum Types
        {
            Camera
        }

        public int Number { get; set; }
        public Types Type { get; set; }
        public bool IsPTZ { get; set; }
        /// <summary>Null for a camera without PTZ.</summary>
        public PTZController PTZController { get; set; }
    }

    public class Preset
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Pattern
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class PTZController
    {
        internal DataSource Owner;

        public List<Preset> Presets { get; set; } = new List<Preset>();
        public List<Pattern> Patterns { get; set; } = new List<Pattern>();
        /// <summary>Name of the preset last gone to.</summary>
        public string LastPreset { get; set; }
        /// <summary>Name of the pattern last run.</summary>
        public string LastPattern { get; set; }

        public bool TriggerPreset(Preset preset) =>
            Owner.Sys.Change(s => Find(s, c => c.Presets.Any(p => p.Id == preset?.Id)), c => c.LastPreset = preset.Name, this) == Value.Success;

        public bool TriggerPattern(Pattern pattern) =>
            Owner.Sys.Change(s => Find(s, c => c.Patterns.Any(p => p.Id == pattern?.Id)), c => c.LastPattern = pattern.Name, this) == Value.Success;

        private PTZController Find(SystemState state, Func<PTZController, bool> has)
        {
            var controller = state.DataSources.FirstOrDefault(ds => ds.Id == Owner.Id)?.PTZController;
            return controller != null && has(controller) ? controller : null;
        }
    }

    public class Monitor : HostedResource
    {
        public int Number { get; set; }
        /// <summary>Rows by columns such as "2x2", or groups of cells such as "1+5" or "1+4 (tall)".</summary>
        public string Layout { get; set; }
        public List<MonitorCell> MonitorCells { get; set; } = new List<MonitorCell>();

        /// <summary>Sets the layout; the cell list grows or shrinks to the layout's cell count.</summary>
        public Value SetLayout(string layout)
        {
            var count = CellCount(layout);
            if (count < 1)
                return Value.InvalidParameter;

            return Sys.Change(s => s.Monitors.FirstOrDefault(m => m.Id == Id), m =>
            {
                m.Layout = layout;
                m.MonitorCells.RemoveAll(c => c.Index > count);
                for (var i = m.MonitorCells.Count + 1; i <= count; i++)
                    m.MonitorCells.Add(new MonitorCell { Index = i, Owner = m });
            }, this);
        }

        /// <summary>"AxB" has A*B cells, "A+B+C" has A+B+C; a "(...)" note is left out. 0 if unreadable.</summary>
        public static int CellCount(string layout)
        {
            var text = (layout ?? "").Split('(')[0].Trim().ToLowerInvariant();
            var isGrid = text.Contains('x');
            var total = isGrid ? 1 : 0;
            foreach (var part in text.Split(isGrid ? 'x' : '+'))
            {
                if (!int.TryParse(part.Trim(), out var n) || n < 1)
                    return 0;
                total = isGrid ? total * n : total + n;
            }
            return total;
        }
    }

    public class MonitorCell
    {
        internal Monitor Owner;

        /// <summary>1-based position in the monitor's layout.</summary>
        public int Index { get; set; }
        /// <summary>Null when the cell shows nothing.</summary>
        public string DataSourceId { get; set; }
        public bool IsLive { get; set; }
        public DateTime PlaybackTime { get; set; }

        /// <summary>Shows the data source live (playbackTime null) or from the playback time.</summary>
        public Value SetDataSource(DataSource dataSource, DateTime? playbackTime)
        {
            if (dataSource == null)
                return Value.InvalidParameter;

            return Owner.Sys.Change(s => s.DataSources.Any(ds => ds.Id == dataSource.Id) ? Find(s) : null, c =>
            {
                c.DataSourceId = dataSource.Id;
                c.IsLive = playbackTime == null;
                c.PlaybackTime = playbackTime ?? default(DateTime);
            }, this);
        }

        public Value Disconnect() => Owner.Sys.Change(Find, c =>
        {
            c.DataSourceId = null;
            c.IsLive = false;
            c.PlaybackTime = default(DateTime);
        }, this);

        private MonitorCell Find(SystemState state) =>
            state.Monitors.FirstOrDefault(m => m.Id == Owner.Id)?.MonitorCells.FirstOrDefault(c => c.Index == Index);
    }

    public class NewSituation
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string ServiceType { get; set; }
        public int Severity { get; set; }
        public bool Log { get; set; }
        public bool Notify { get; set; }
        public bool DisplayBanner { get; set; }
        public bool ExpandBanner { get; set; }
        public bool Audible { get; set; }
        public bool AckNeeded { get; set; }
        public int AutoAcknowledge { get; set; }
        public List<int> SnoozeIntervals { get; set; } = new List<int>();
    }

    public class Situation : NewSituation { }

    public class NewEvent
    {
        public string SituationType { get; set; }
        public string SourceDeviceId { get; set; }
        public string GeneratorDeviceId { get; set; }
        /// <summary>Null when the event needs no acknowledgement state.</summary>
        public string AckState { get; set; }
        public DateTime Time { get; set; }
        [XmlIgnore] public List<KeyValuePair<string, string>> Properties { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>Properties as the file stores them.</summary>
        [XmlArray("Properties"), XmlArrayItem("Property")]
        public EventProperty[] StoredProperties
        {
            get => Properties?.Select(p => new EventProperty { Key = p.Key, Value = p.Value }).ToArray();
            set => Properties = (value ?? new EventProperty[0]).Select(p => new KeyValuePair<string, string>(p.Key, p.Value)).ToList();
        }
    }

    public class EventProperty
    {
        [XmlAttribute] public string Key { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }

    public class Event : NewEvent
    {
        public string Id { get; set; }
    }

    public class NewEventArgs : EventArgs
    {
        public NewEventArgs(Event e) { Event = e; }

        public Event Event { get; }
    }

    public class NewBookmark
    {
        public string DataSourceId { get; set; }
        public string Description { get; set; }
        public DateTime Time { get; set; }
    }

    public class Bookmark : NewBookmark
    {
        public string Id { get; set; }
    }
}
