using EventMonitorConfigTool.Utils;
using Pelco.Phoenix.Common.ViewModel;
using System;
using System.Text;

namespace EventMonitorConfigTool.Models
{
    /// <summary>
    /// Connection settings the service uses to reach the video system.
    /// </summary>
    public class ServiceSettingsModel : SeObservableObject
    {
        #region Properties & Fields

        private LogLevels _debugLevel;
        private string _integrationId, _vxCoreAddress, _vxPassword, _vxUsername;
        private int _integrationPort, _vxCorePort;

        /// <summary>
        /// Set up initial settings with some default properties.
        /// </summary>
        public ServiceSettingsModel()
        {
            DebugLevel = LogLevels.Off;
            VxCoreAddress = String.Empty;
            VxCorePort = 443;
            VxUsername = String.Empty;
            VxPassword = String.Empty;
            // An all-zero id is the starting value until one is set.
            IntegrationId = "00000000-0000-0000-0000-000000000000";
            // The integration port defaults to 9998 and the video system port to 443.
            IntegrationPort = 9998;
        }

        /// <summary>
        /// Create service settings based off a Vx settings object.
        /// </summary>
        /// <param name="settings"></param>
        public ServiceSettingsModel(VxEvents.VxEventMonitorServiceSettings settings)
        {
            DebugLevel = (LogLevels)settings.DebugLevel;
            VxCoreAddress = settings.VxCoreAddress;
            VxCorePort = settings.VxCorePort;
            // The credentials are read back through settings accessors, which mirror the Base64
            // encoding done in GetVxEventMonitorServiceSettings.
            VxUsername = settings.GetUserName();
            VxPassword = settings.GetPassword();
            IntegrationId = settings.IntegrationId;
            IntegrationPort = settings.IntegrationPort;
        }

        public LogLevels DebugLevel { get => _debugLevel; set => Set(ref _debugLevel, value); }
        public string VxCoreAddress { get => _vxCoreAddress; set => Set(ref _vxCoreAddress, value); }
        public int VxCorePort { get => _vxCorePort; set => Set(ref _vxCorePort, value); }
        public string VxUsername { get => _vxUsername; set => Set(ref _vxUsername, value); }
        public string VxPassword { get => _vxPassword; set => Set(ref _vxPassword, value); }
        public string IntegrationId { get => _integrationId; set => Set(ref _integrationId, value); }
        public int IntegrationPort { get => _integrationPort; set => Set(ref _integrationPort, value); }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a Vx service settings object for the current settings model.
        /// </summary>
        /// <returns>a Vx formatted service settings object</returns>
        public VxEvents.VxEventMonitorServiceSettings GetVxEventMonitorServiceSettings()
        {
            VxEvents.VxEventMonitorServiceSettings serviceSettings = new VxEvents.VxEventMonitorServiceSettings()
            {
                DebugLevel = (int)DebugLevel,
                VxCoreAddress = VxCoreAddress,
                VxCorePort = VxCorePort,
                IntegrationId = IntegrationId,
                IntegrationPort = IntegrationPort,
            };

            // Encode username and save to data contract object as a base64 string
            byte[] usernameBytes = Encoding.ASCII.GetBytes(VxUsername);
            serviceSettings.VxUsername = System.Convert.ToBase64String(usernameBytes);

            // Encode password and save to data contract object as a base64 string
            byte[] passwordBytes = Encoding.ASCII.GetBytes(VxPassword);
            serviceSettings.VxPassword = System.Convert.ToBase64String(passwordBytes);

            return serviceSettings;
        }
        
        #endregion
    }
}
