/*
 * Loads the service's configuration files from the service's folder into editable models, falling
 * back to the default files or to empty lists, and writes each model back with XmlSerializer when
 * asked. Load must run first: it fills the models and the Has flags, reads the two versions and
 * starts a two-second timer that polls the Windows service status. That timer raises
 * ServiceStatusChanged only when the status text changes. Every save of a service file goes
 * through Write, which sets the matching Has flag and raises ConfigFileUpdated only after the file
 * was written. StartService and StopService drive the service controller on a worker thread and
 * report status through the same change check.
 */
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Utils.Logging;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using VxEvents;

namespace EventMonitorConfigTool.Services.Settings
{
    /// <summary>
    /// Reads and writes the service's four configuration files in the service's folder with the
    /// same XmlSerializer classes the service loads them with, keeps the tool's own settings in a
    /// file of its own, and controls the Windows service.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Shared with the service's own program, so the controller, the registry key and the
        /// program file name all use the name the service registers under.
        /// </summary>
        public const string ServiceName = VxEventServer.Program.ServiceName;

        private const string ServiceSettingsFileName = "VxEventMonitorServiceSettings.xml";
        private const string DefaultServiceSettingsFileName = "defaultVxEventMonitorServiceSettings.xml";
        private const string CustomSituationsFileName = "CustomSituations.xml";
        private const string AlarmConfigurationFileName = "AlarmConfiguration.xml";
        private const string DefaultAlarmConfigurationFileName = "defaultAlarmConfiguration.xml";
        private const string SubscriptionsFileName = "Subscriptions.xml";
        /// <summary>
        /// Longest wait for the service to reach Stopped or Running; past it WaitForStatus throws
        /// System.ServiceProcess.TimeoutException, which faults the returned task.
        /// </summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        private readonly string _serviceFolder;
        private readonly string _localSettingsFile;
        /// <summary>
        /// Kept in a field so the timer stays referenced; its callback runs on a thread-pool
        /// thread, so ServiceStatusChanged can be raised off the UI thread.
        /// </summary>
        private Timer _statusTimer;

        /// <summary>
        /// Uses the installed service's folder and a local settings file in the user's application
        /// data folder.
        /// </summary>
        public SettingsService() : this(GetServiceFolder(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EventMonitorConfigTool", "LocalSettings.xml"))
        {
        }

        /// <summary>
        /// The folder and file are taken as given, so the class works on any folder of
        /// configuration files; nothing is read until Load.
        /// </summary>
        public SettingsService(string serviceFolder, string localSettingsFile)
        {
            _serviceFolder = serviceFolder;
            _localSettingsFile = localSettingsFile;
        }

        public AlarmConfigModel AlarmConfig { get; set; } = new AlarmConfigModel();
        public ObservableCollection<SituationModel> SubscriptionList { get; } = new ObservableCollection<SituationModel>();
        public ServiceSettingsModel EventMonitorSettings { get; set; } = new ServiceSettingsModel();
        public ObservableCollection<CustomSituationModel> CustomSituationList { get; } = new ObservableCollection<CustomSituationModel>();
        /// <summary>
        /// Used until Load finds a local settings file with a prefix set; a loaded file whose
        /// prefix is null is ignored, so the prefix never becomes null.
        /// </summary>
        public LocalSettingsModel LocalSettings { get; set; } = new LocalSettingsModel { DefaultSituationPrefix = "ems" };

        public string ServiceStatus { get; set; }
        public string ServiceVersion { get; set; }
        public string ToolVersion { get; set; }

        /// <summary>
        /// Each flag is true only when the service's own file existed and loaded, or after that
        /// file was saved; it stays false while the model holds default or empty content.
        /// </summary>
        public bool HasVxEventMonitorServiceSettings { get; set; }
        public bool HasAlarmConfiguration { get; set; }
        public bool HasSubscriptions { get; set; }
        public bool HasCustomSituations { get; set; }

        public event EventHandler<string> ServiceStatusChanged;
        public event EventHandler ConfigFileUpdated;

        /// <summary>
        /// Loads every file into the models (the default files, or empty lists, where a file is
        /// missing), reads the service's status and version, and starts watching the status.
        /// </summary>
        public void Load()
        {
            // A missing or unreadable file counts as absent: the flag stays false and the default
            // file supplies the content; with neither file, the model starts empty.
            var settings = Read<VxEventMonitorServiceSettings>(ServiceSettingsFileName);
            HasVxEventMonitorServiceSettings = settings != null;
            settings = settings ?? Read<VxEventMonitorServiceSettings>(DefaultServiceSettingsFileName);
            EventMonitorSettings = settings != null ? new ServiceSettingsModel(settings) : new ServiceSettingsModel();

            var alarmConfiguration = Read<AlarmConfiguration>(AlarmConfigurationFileName);
            HasAlarmConfiguration = alarmConfiguration != null;
            alarmConfiguration = alarmConfiguration ?? Read<AlarmConfiguration>(DefaultAlarmConfigurationFileName);
            AlarmConfig = alarmConfiguration != null ? new AlarmConfigModel(alarmConfiguration) : new AlarmConfigModel();

            var customSituations = Read<CustomSituations>(CustomSituationsFileName);
            HasCustomSituations = customSituations != null;
            // The collections are get-only, so they are cleared and refilled, and anyone holding
            // them sees the new content.
            CustomSituationList.Clear();
            foreach (var situation in customSituations?.customSituations ?? new CustomSituation[0])
            {
                CustomSituationList.Add(new CustomSituationModel(situation));
            }

            var subscriptions = Read<Subscriptions>(SubscriptionsFileName);
            HasSubscriptions = subscriptions != null;
            SubscriptionList.Clear();
            foreach (var subscription in subscriptions?.subscriptions ?? new vxSituation[0])
            {
                SubscriptionList.Add(new SituationModel(subscription));
            }

            // Read from the full local path, not from the service folder.
            var localSettings = ReadFile<LocalSettingsModel>(_localSettingsFile);
            if (localSettings?.DefaultSituationPrefix != null)
            {
                LocalSettings = localSettings;
            }

            ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var serviceProgram = Path.Combine(_serviceFolder, ServiceName + ".exe");
            // Empty when the service program is not in the folder, as happens when the folder fell
            // back to this program's own.
            ServiceVersion = File.Exists(serviceProgram) ? FileVersionInfo.GetVersionInfo(serviceProgram).FileVersion : string.Empty;
            ServiceStatus = GetServiceStatus();
            // The first tick comes two seconds after Load, then one every two seconds.
            _statusTimer = new Timer(state => UpdateServiceStatus(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Only this save reports success to the caller; the other saves return a completed task
        /// whatever Write returned.
        /// </summary>
        public Task<bool> SaveSettings()
        {
            // The lambda runs only after a successful write, so the flag stays false when saving
            // fails.
            var saved = Write(ServiceSettingsFileName, EventMonitorSettings.GetVxEventMonitorServiceSettings(), () => HasVxEventMonitorServiceSettings = true);
            return Task.FromResult(saved);
        }

        public Task SaveSubscriptions()
        {
            // Converts the models back to the service's types, keeping list order.
            var subscriptions = new Subscriptions { subscriptions = SubscriptionList.Select(subscription => subscription.GetVxSituation()).ToArray() };
            Write(SubscriptionsFileName, subscriptions, () => HasSubscriptions = true);
            return Task.CompletedTask;
        }

        public Task SaveCustomSituations()
        {
            var customSituations = new CustomSituations { customSituations = CustomSituationList.Select(situation => situation.GetVxCustomSituation()).ToArray() };
            Write(CustomSituationsFileName, customSituations, () => HasCustomSituations = true);
            return Task.CompletedTask;
        }

        public Task SaveAlarmConfiguration()
        {
            Write(AlarmConfigurationFileName, AlarmConfig.GetVxAlarmConfiguration(), () => HasAlarmConfiguration = true);
            return Task.CompletedTask;
        }

        public Task SaveLocalSettings()
        {
            try
            {
                // The application-data subfolder may not exist before the first save;
                // CreateDirectory does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_localSettingsFile));
                WriteFile(_localSettingsFile, LocalSettings);
            }
            catch (Exception e)
            {
                // Errors are logged, not thrown, so the returned task always completes.
                Log.Exception(e, "Failed to save " + _localSettingsFile);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the service, or restarts it when it is running, and waits until it runs; the
        /// statuses it passes through are reported too.
        /// </summary>
        public Task StartService()
        {
            return Task.Run(() =>
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    // Start on a running service throws, so a running service is stopped and
                    // waited for first.
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                        UpdateServiceStatus();
                    }

                    controller.Start();
                    // Reports the intermediate status, usually StartPending, before the wait.
                    UpdateServiceStatus();
                    controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
                // Reached only when the wait succeeded; a timeout throws and faults the task
                // before this point.
                UpdateServiceStatus();
            });
        }

        public Task StopService()
        {
            return Task.Run(() =>
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    // Stop throws when the service is not running or not installed, which faults
                    // the task.
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
                UpdateServiceStatus();
            });
        }

        /// <summary>
        /// The folder of the installed service's program; without one, this program's folder,
        /// where the build puts the service too.
        /// </summary>
        private static string GetServiceFolder()
        {
            try
            {
                // The service control manager keeps each service's settings under this key;
                // OpenSubKey returns null when the service is not installed, and the
                // null-conditional read then gives null.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                {
                    // ImagePath is the program's path, quoted when it holds spaces.
                    var imagePath = key?.GetValue("ImagePath") as string;
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        // For "C:\Program Files\Events\VxEventServer.exe" -x the text between the
                        // first two quotes is taken; for C:\Events\VxEventServer.exe -x the part
                        // before the first space is taken.
                        var program = imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath.Split(' ')[0];
                        return Path.GetDirectoryName(program);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to find the service's folder");
            }
            // Also reached when the key exists but has no ImagePath.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string GetServiceStatus()
        {
            try
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    // The texts are the enum names, such as Running or StopPending.
                    return controller.Status.ToString();
                }
            }
            catch (Exception)
            {
                // Querying a service that does not exist throws, so any failure shows as this
                // text.
                return "Not Installed";
            }
        }

        private void UpdateServiceStatus()
        {
            var status = GetServiceStatus();
            // Raising only on change keeps the two-second timer from notifying listeners on every
            // tick.
            if (status == ServiceStatus)
            {
                return;
            }

            ServiceStatus = status;
            // Raised on the calling thread, which is the timer's thread or the start and stop
            // task's thread.
            ServiceStatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// Null when the file is missing or does not load.
        /// </summary>
        private T Read<T>(string fileName) where T : class
        {
            return ReadFile<T>(Path.Combine(_serviceFolder, fileName));
        }

        private static T ReadFile<T>(string path) where T : class
        {
            // A missing file is not logged; only a file that exists but fails to open or
            // deserialize is.
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var reader = File.OpenRead(path))
                {
                    // Deserialize wraps format errors in InvalidOperationException, which the
                    // catch turns into null.
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to load " + path);
                return null;
            }
        }

        /// <summary>
        /// Writes one configuration file, marks it present with written and then raises
        /// ConfigFileUpdated; false when it fails.
        /// </summary>
        private bool Write<T>(string fileName, T data, Action written)
        {
            var path = Path.Combine(_serviceFolder, fileName);
            try
            {
                // Exceptions from opening or serializing, such as having no write access to the
                // service folder, are logged and reported as false.
                WriteFile(path, data);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to save " + path);
                return false;
            }

            // The flag is set before the event, so ConfigFileUpdated handlers already see it
            // updated.
            written();
            ConfigFileUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        private static void WriteFile<T>(string path, T data)
        {
            // StreamWriter creates the file or overwrites an existing one and writes UTF-8.
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, data);
            }
        }
    }
}
