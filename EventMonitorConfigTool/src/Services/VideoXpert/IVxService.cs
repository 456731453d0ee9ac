/*
 * Describes the VideoXpert connection the tool relies on: cached lists of situations, devices,
 * monitors, data sources, alarm inputs, storages and relay outputs, login state and results, and
 * events for connection and device-list changes. Test-connection login results and grace license
 * expiry are held apart from those of the live login.
 */
using EventMonitorConfigTool.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VxSdkNet;
using VxSdkNet.Results;

namespace EventMonitorConfigTool.Services.VideoXpert
{
    public interface IVxService
    {
        IList<CustomSituationModel> AllSituations { get; }
        IList<Device> AllDevices { get; }
        IList<Monitor> AllMonitors { get; }
        IList<DataSource> AllDataSources { get; }
        IList<AlarmInput> AllAlarmInputs { get; }
        IList<DataStorage> AllDataStorages { get; }
        IList<RelayOutput> AllRelayOutputs { get; }
        DateTime GraceLicenseExpirationTime { get; }
        DateTime TestConnectionGraceLicenseExpirationTime { get; }
        bool IsLoggedIn { get; }
        Value LoginResult { get; }
        Value TestConnectionLoginResult { get; }

        event EventHandler<bool> ConnectionChanged;
        event EventHandler DeviceListUpdated;

        void GetSituations();
        bool DeleteSituation(CustomSituationModel situation);
        Task ConnectToVx(ServiceSettingsModel eventMonitorSettings);
        Task<bool> TestVxConnection(ServiceSettingsModel eventMonitorSettings);
    }
}
