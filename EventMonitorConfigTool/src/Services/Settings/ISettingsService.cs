/*
 * Declares the settings service the view models share: alarm configuration, subscriptions, custom
 * situations, service and local settings, status and version text, and flags for which of these
 * exist. It also declares async saves and service start and stop, and reports changes through
 * ServiceStatusChanged, which carries a string, and ConfigFileUpdated.
 */
using EventMonitorConfigTool.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace EventMonitorConfigTool.Services.Settings
{
    public interface ISettingsService
    {
        AlarmConfigModel AlarmConfig { get; set; }
        ObservableCollection<SituationModel> SubscriptionList { get; }
        ServiceSettingsModel EventMonitorSettings { get; set; }
        ObservableCollection<CustomSituationModel> CustomSituationList { get; }
        LocalSettingsModel LocalSettings { get; set; }

        string ServiceStatus { get; set; }
        string ServiceVersion { get; set; }
        string ToolVersion { get; set; }

        bool HasVxEventMonitorServiceSettings { get; set; }
        bool HasAlarmConfiguration { get; set; }
        bool HasSubscriptions { get; set; }
        bool HasCustomSituations { get; set; }

        event EventHandler<string> ServiceStatusChanged;
        event EventHandler ConfigFileUpdated;

        Task StartService();
        Task StopService();
        Task SaveLocalSettings();
        /// <summary>
        /// This is the only save whose task returns a result, a bool.
        /// </summary>
        Task<bool> SaveSettings();
        Task SaveSubscriptions();
        Task SaveCustomSituations();
        Task SaveAlarmConfiguration();
    }
}
