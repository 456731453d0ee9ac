/*
 * Loads the event server's XML configuration from the program's own folder, builds one
 * VxEventHandler from it, and then passes console and command requests through to that handler.
 * The single instance is created on first use of Instance, and Init must run before the other
 * methods do any work. Until then they return empty text or false, and PrintStatus reports the
 * missing handler. Init reads settings first, falling back to a default file and throwing if
 * neither loads, then reads custom situations, alarm configuration with its own default file, and
 * subscriptions, all into static fields.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using VxEvents;

namespace VxEventServer
{
    public class VxEventServerManager : IDisposable
    {
        /// <summary>
        /// File names only; GetFullPath places each one in the folder of the executing assembly.
        /// </summary>
        private static string customSituationsFileName = "CustomSituations.xml";
        private static string VxEventMonitorServiceSettingsFileName = "VxEventMonitorServiceSettings.xml";
        private static string defaultVxEventMonitorServiceSettingsFileName = "defaultVxEventMonitorServiceSettings.xml";
        private static string alarmConfigurationFileName = "AlarmConfiguration.xml";
        private static string defaultAlarmConfigurationFileName = "defaultAlarmConfiguration.xml";
        private static string subscriptionsFileName = "Subscriptions.xml";

        /// <summary>
        /// Static, so the single instance shares them, and in this class only Reload sets them.
        /// Every loader except the settings loader may leave its field null.
        /// </summary>
        private static CustomSituations _customSituations = null;
        private static VxEventMonitorServiceSettings _settings = null;
        private static AlarmConfiguration _alarmConfiguration = null;
        private static Subscriptions _subscriptions = null;

        private VxEventHandler _VxEventHandler = null;

        // thread safe singleton
        private class InstanceClass
        {
            /// <summary>
            /// The runtime runs a static constructor once, on first access to its class, so
            /// VxEventServerManager is built exactly once, when Instance is first read.
            /// </summary>
            static InstanceClass()
            {
                Instance = new VxEventServerManager();
            }
            public static readonly VxEventServerManager Instance;
        }

        public bool Initialized { get; private set; }
        public static VxEventServerManager Instance { get { return InstanceClass.Instance; } }
        /// <summary>
        /// Returns the same instance so calls can be chained, and a second call does nothing. If
        /// Reload throws, for example when no settings file loads, Initialized stays false and Init
        /// can be called again.
        /// </summary>
        public VxEventServerManager Init()
        {
            if (Initialized)
                return this;

            Reload();

            _VxEventHandler = new VxEventHandler(
                    _customSituations,
                    _settings,
                    _alarmConfiguration,
                    _subscriptions
            );

            Initialized = true;

            return this;
        }

        /// <summary>
        /// Settings come first because the other loaders read _settings.DebugLevel to decide
        /// whether to trace their failures.
        /// </summary>
        private static void Reload()
        {
            _settings = GetVxEventMonitorServiceSettings(GetFullPath(VxEventMonitorServiceSettingsFileName));
            if (_settings == null)
                _settings = GetVxEventMonitorServiceSettings(GetFullPath(defaultVxEventMonitorServiceSettingsFileName));

            if (_settings == null)
                throw new FileNotFoundException("Neither " + VxEventMonitorServiceSettingsFileName + " nor " + defaultVxEventMonitorServiceSettingsFileName + " could be loaded from " + GetCurrentPath());
            // Changed settings are written back under the primary name, so settings that came from
            // the default file are saved as the primary file.
            if (_settings.IsChanged())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VxEventMonitorServiceSettings));
                // Written where it is read from, the program folder.
                StreamWriter writer = new StreamWriter(GetFullPath(VxEventMonitorServiceSettingsFileName));
                serializer.Serialize(writer, _settings);
                writer.Close();

                _settings.SetChanged(false);
            }

            // Custom situations and subscriptions have no default file, so a missing or unreadable
            // file hands null to the handler.
            _customSituations = GetCustomSituationSettings(GetFullPath(customSituationsFileName));
            _alarmConfiguration = GetAlarmConfiguration(GetFullPath(alarmConfigurationFileName));
            if (_alarmConfiguration == null)
                _alarmConfiguration = GetAlarmConfiguration(GetFullPath(defaultAlarmConfigurationFileName));
            _subscriptions = GetSubscriptions(GetFullPath(subscriptionsFileName));
        }
        private static string GetFullPath(string filename)
        {
            // The folder and the file name are joined with a backslash.
            return GetCurrentPath() + "\\" + filename;
        }
        private static string GetCurrentPath()
        {
            // Uses the folder that holds the executing assembly, not the process's working
            // directory.
            return System.IO.Path.GetDirectoryName(new System.IO.DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName);
        }

        /// <summary>
        /// Like the other loaders, it traces any read or parse error and returns null instead of
        /// throwing.
        /// </summary>
        private static CustomSituations GetCustomSituationSettings(string path)
        {
            CustomSituations custSituations = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(CustomSituations));
                using (System.IO.Stream reader = System.IO.File.OpenRead(path))
                {
                    custSituations = (CustomSituations)deserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLineIf(_settings != null && _settings.DebugLevel > 0, "Failed to load custom situations: " + e.Message);
            }
            return custSituations;
        }

        private static VxEventMonitorServiceSettings GetVxEventMonitorServiceSettings(string path)
        {
            VxEventMonitorServiceSettings serviceSettings = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(VxEventMonitorServiceSettings));
                using (System.IO.Stream reader = System.IO.File.OpenRead(path))
                {
                    serviceSettings = (VxEventMonitorServiceSettings)deserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                // Traced without a debug-level check, because _settings may not be loaded yet when
                // this runs.
                System.Diagnostics.Trace.WriteLine("Failed to load VxEventMonitorServiceSettings: " + e.Message);
            }
            return serviceSettings;
        }

        private static AlarmConfiguration GetAlarmConfiguration(string path)
        {
            AlarmConfiguration alarmConfig = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(AlarmConfiguration));
                using (System.IO.Stream reader = System.IO.File.OpenRead(path))
                {
                    alarmConfig = (AlarmConfiguration)deserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLineIf(_settings != null && _settings.DebugLevel > 0, "Failed to load Alarm configuration: " + e.Message);
            }
            return alarmConfig;
        }


        private static Subscriptions GetSubscriptions(string path)
        {
            Subscriptions subscriptions = null;
            try

            {
                XmlSerializer deserializer = new XmlSerializer(typeof(Subscriptions));
                using (System.IO.Stream reader = System.IO.File.OpenRead(path))
                {
                    subscriptions = (Subscriptions)deserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLineIf(_settings != null && _settings.DebugLevel > 0, "Failed to load Subscriptions: " + e.Message);
            }
            return subscriptions;
        }

        /// <summary>
        /// Disposes the handler built by Init; Initialized stays true, so a later Init will not
        /// build a new handler.
        /// </summary>
        public void Dispose()
        { 
            _VxEventHandler?.Dispose();
        }

        /// <summary>
        /// Writes to the console; when there is no handler, it also skips the three device reports.
        /// </summary>
        public void PrintStatus()
        {
            System.Console.WriteLine("\nSTATUS:\n");
            if (_VxEventHandler != null)
            {
                System.Console.WriteLine(_VxEventHandler.GetStatus());
            }
            else
            {
                System.Console.WriteLine("VxEventHandler is NULL");
            }
            if (_VxEventHandler != null)
            {
                System.Console.WriteLine(_VxEventHandler.GetAlarmDeviceOffLineStatus());
                System.Console.WriteLine(_VxEventHandler.GetAlarmDeviceOutputData());
                System.Console.WriteLine(_VxEventHandler.GetAlarmDeviceInputData());
            }
        }

        /// <summary>
        /// Returns empty text without a handler; otherwise returns the handler's lookup result for
        /// the cleaned partial name.
        /// </summary>
        public string ListDataSources(string partialCameraName)
        {
            string data = string.Empty;
            if (_VxEventHandler != null)
            {
                // Strip new lines
                partialCameraName = partialCameraName.Replace("\n", "");
                partialCameraName = partialCameraName.Replace("\r", "");
                data = _VxEventHandler.GetDataSourceInfo(partialCameraName);
            }
            return data;
        }

        public string ListMonitors(string partialMonitorName)
        {
            string data = string.Empty;
            if (_VxEventHandler != null)
            {
                // Strip new lines
                partialMonitorName = partialMonitorName.Replace("\n", "");
                partialMonitorName = partialMonitorName.Replace("\r", "");
                data = _VxEventHandler.GetMonitorInfo(partialMonitorName);
            }
            return data;
        }

        /// <summary>
        /// A case-sensitive substring filter: a null or empty filter lists every situation, each
        /// followed by a newline. With filter "Door", "DoorOpen" matches but "doorOpen" does not.
        /// </summary>
        public string ListSituations(string partialSituation)
        {
            string data = string.Empty;
            if (_VxEventHandler != null)
            {
                string[] situations = _VxEventHandler.GetSituationTypes();
                if (situations != null)
                {
                    foreach (string situation in situations)
                    {
                        if (string.IsNullOrEmpty(partialSituation) || situation.Contains(partialSituation))
                            data += situation + "\n";
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// False without a handler; otherwise the handler's own result is returned, and the same
        /// pattern holds for the two monitor methods below.
        /// </summary>
        public bool SetRelayState(int relay, int state, string ipAddress = "")
        {

            return _VxEventHandler != null && _VxEventHandler.SetRelayState(relay, state, ipAddress);
        }

        public bool SaveMonitorState(int monitor)
        {

            return _VxEventHandler != null && _VxEventHandler.SaveMonitorState(monitor);
        }

        public bool RestoreMonitorState(int monitor)
        {

            return _VxEventHandler != null && _VxEventHandler.RestoreMonitorState(monitor);
        }
    }
}
