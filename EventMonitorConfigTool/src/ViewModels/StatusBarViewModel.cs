/*
 * Exposes status-bar text and flags for the VideoXpert connection, the login and licence state,
 * and the monitored service's state. The constructor first fills the values from the current state
 * of both services and then subscribes to their change events so later updates arrive through the
 * handlers. Each login result is mapped by SetLoginStatus onto a readable message plus
 * grace-period and expiry flags. A config file update raises IsUpdateNeeded, which is cleared once
 * the service reports any state other than running.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils.Logging;
using CommonServiceLocator;
using Pelco.Phoenix.Common.ViewModel;
using VxSdkNet.Results;

namespace EventMonitorConfigTool.ViewModels
{
    class StatusBarViewModel : CommonViewModelBase
    {
        #region Accessors

        public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();
        public static IVxService VxService => ServiceLocator.Current.GetInstance<IVxService>();

        public string VxOnlineStatus
        {
            get => _vxOnlineStatus;
            set => Set(ref _vxOnlineStatus, value);
        }

        public string ServiceStatus
        {
            get => _serviceStatus;
            set => Set(ref _serviceStatus, value);
        }

        public bool IsGracePeriodActive
        {
            get => _isGracePeriodActive;
            set => Set(ref _isGracePeriodActive, value);
        }

        public bool IsLicenseExpired
        {
            get => _isLicenseExpired;
            set => Set(ref _isLicenseExpired, value);
        }

        public string VxLoginStatus
        {
            get => _vxLoginStatus;
            set => Set(ref _vxLoginStatus, value);
        }

        public bool IsUpdateNeeded
        {
            get => _isUpdateNeeded;
            set => Set(ref _isUpdateNeeded, value);
        }

        #endregion

        /// <summary>
        /// Raised when the config file is updated, so the UI can show that an update is pending; it
        /// stays set until the service leaves the running state.
        /// </summary>
        private void SettingsServiceOnConfigFileUpdated(object sender, EventArgs e)
        {
            IsUpdateNeeded = true;
        }

        private void VxServiceOnConnectionChanged(object sender, bool isOnline)
        {
            // Each connection change also re-reads the login result, because it can change along
            // with the connection.
            VxOnlineStatus = isOnline ? "Connected" : "Disconnected";
            SetLoginStatus(VxService.LoginResult);
        }

        private bool _isGracePeriodActive;
        private bool _isLicenseExpired;
        private bool _isUpdateNeeded;
        private string _serviceStatus;
        private string _vxLoginStatus;
        private string _vxOnlineStatus;

        public StatusBarViewModel()
        {
            // The initial status is taken from IsLoggedIn, while later changes come from the
            // connection event's flag.
            VxOnlineStatus = VxService.IsLoggedIn ? "Connected" : "Disconnected";
            SetLoginStatus(VxService.LoginResult);

            // The subscriptions follow the initial reads, so state is set from the service values
            // first and then kept current by events.
            VxService.ConnectionChanged += VxServiceOnConnectionChanged;
            SettingsService.ServiceStatusChanged += ServiceControlOnServiceStatusChanged;
            SettingsService.ConfigFileUpdated += SettingsServiceOnConfigFileUpdated;
            ServiceStatus = SettingsService.ServiceStatus;

        }

        private void ServiceControlOnServiceStatusChanged(object sender, string status)
        {
            ServiceStatus = status;
            // Compared as text with the enum name "Running"; any other reported state, such as a
            // stopped service, clears the pending-update flag.
            if (IsUpdateNeeded && status != ServiceControllerStatus.Running.ToString())
            {
                IsUpdateNeeded = false;
            }
        }

        private void SetLoginStatus(Value result)
        {
            // All three outputs are reset first, so a success result leaves an empty message and
            // both flags false.
            IsGracePeriodActive = false;
            IsLicenseExpired = false;
            VxLoginStatus = string.Empty;

            if (result == Value.Success)
                return;

            // Check for License expiration and set the error message accordingly to make the status bar message a bit more informative.
            if (result == Value.ClientLicenseExpired)
            {
                IsLicenseExpired = true;
                VxLoginStatus = "Failed to connect to VideoXpert system: License Expired";
            }
            else if (result == Value.ClientLicenseGracePeriodDone)
            {
                IsLicenseExpired = true;
                VxLoginStatus = "Failed to connect to VideoXpert system: License Grace Period Expired";
            }
            else if (result == Value.ClientLicenseIsGrace)
            {
                IsGracePeriodActive = true;
                VxLoginStatus = $"License grace period active. Expires: {VxService.GraceLicenseExpirationTime:u}";
            }
            else
            {
                // GetName returns null for a value that is not defined in the enum, and in that
                // case the message stays empty.
                var reason = Enum.GetName(typeof(Value), result);
                if (reason != null)
                    VxLoginStatus =
                        $"Failed to connect to VideoXpert system: {Regex.Replace(reason, "(\\B[A-Z]+?(?=[A-Z][^A-Z])|\\B[A-Z]+?(?=[^A-Z]))", " $1")}";
            }
        }
    }
}
