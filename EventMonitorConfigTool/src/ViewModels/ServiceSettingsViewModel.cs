/*
 * Backs a WPF settings screen for the event monitor service. It loads alarm, event-monitor and
 * local settings from the settings service into bindable properties and writes them back through
 * save commands. Events from the settings service keep the status text, the start/stop button
 * states and the Has* flags current. Editing a field clears that field's invalid flag, while the
 * save and test commands validate in a fixed order and raise the first failing flag instead of
 * proceeding. Connection tests go through the VX service, and their login result is turned into
 * license flags and a readable status message.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.Utils.Logging;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Components;
using Pelco.Phoenix.Common.Dialogs;
using Pelco.Phoenix.Common.ViewModel;
using Pelco.Phoenix.Common.Windows;
using Prism.Commands;
using VxSdkNet.Results;

namespace EventMonitorConfigTool.ViewModels
{
   internal class ServiceSettingsViewModel : CommonViewModelBase
   {
      private bool _hasAlarmConfiguration;
      private bool _hasCustomSituations;
      private bool _hasSubscriptions;
      private bool _hasVxEventMonitorServiceSettings;
      private bool _isStartButtonEnabled;
      private bool _isStopButtonEnabled;
      private bool _isConnectionSuccessful;
      private bool _isConnectionFailed;
      private bool _isTestConnectionInProgress;
      private bool _isVxCoreAddressInvalid;
      private bool _isVxUsernameInvalid;
      private bool _isVxPasswordInvalid;
      private bool _isHaloListenIpInvalid;
      private int _haloListenPort;
      private int _vxCorePort;
      private string _serviceStatus;
      private string _startServiceLabel;
      private LogLevels _debugLevel;
      /// <summary>
      /// Set only by SetLoginStatus, which clears both license flags before each evaluation so a
      /// previous result never lingers.
      /// </summary>
      private bool _isGracePeriodActive;
      private bool _isLicenseExpired;
      private string _haloListenIp = string.Empty;
      private string _vxCoreAddress = string.Empty;
      private string _vxUsername = string.Empty;
      private string _serviceVersion = string.Empty;
      /// <summary>
      /// Stays empty after a successful login or when the result has no enum name to display.
      /// </summary>
      private string _vxLoginStatus = string.Empty;

      /// <summary>
      /// Each access asks the service locator again and nothing is cached here, so the
      /// registrations must exist before the constructor runs.
      /// </summary>
      public static ISettingsService SettingsService
      {
         get { return ServiceLocator.Current.GetInstance<ISettingsService>(); }
      }

      public static IVxService VxService
      {
         get { return ServiceLocator.Current.GetInstance<IVxService>(); }
      }

      public static ICommonGlobalWindowManager WindowManager
      {
         get { return ServiceLocator.Current.GetInstance<ICommonGlobalWindowManager>(); }
      }

      /// <summary>
      /// The constructor subscribes to the settings service events before copying the current
      /// status and settings into the properties. After that, the command objects are created.
      /// </summary>
      public ServiceSettingsViewModel()
      {
         HasAlarmConfiguration = SettingsService.HasAlarmConfiguration;
         HasCustomSituations = SettingsService.HasCustomSituations;
         HasSubscriptions = SettingsService.HasSubscriptions;
         HasVxEventMonitorServiceSettings = SettingsService.HasVxEventMonitorServiceSettings;

         SettingsService.ServiceStatusChanged += ServiceControlOnServiceStatusChanged;
         SettingsService.ConfigFileUpdated += SettingsServiceOnConfigFileUpdated;

         ServiceStatus = SettingsService.ServiceStatus;
         ServiceVersion = SettingsService.ServiceVersion;

         // "Running" gives the label "Restart" with both buttons enabled, and "Stopped" gives
         // "Start" with only Start enabled. Any other status string disables both buttons. The
         // same mapping is repeated in ServiceControlOnServiceStatusChanged, so the two must
         // change together.
         StartServiceLabel = ServiceStatus == "Running" ? "Restart" : "Start";
         IsStartButtonEnabled = ServiceStatus == "Stopped" || ServiceStatus == "Running";
         IsStopButtonEnabled = ServiceStatus == "Running";

         if (!string.IsNullOrEmpty(SettingsService.AlarmConfig.HaloListenIp))
         {
            HaloListenIp = SettingsService.AlarmConfig.HaloListenIp;
         }

         // A missing or non-numeric stored port leaves HaloListenPort at 0, which the Halo save
         // writes back as null.
         if (Int32.TryParse(SettingsService.AlarmConfig.HaloListenPort, out int port))
         {
            HaloListenPort = port;
         }

         DebugLevel = SettingsService.EventMonitorSettings.DebugLevel;
         VxCorePort = SettingsService.EventMonitorSettings.VxCorePort;

         // A null or empty stored address leaves the field at its empty initial value.
         if (!string.IsNullOrEmpty(SettingsService.EventMonitorSettings.VxCoreAddress) && VxCoreAddress != "10.221.213.232")
         {
            VxCoreAddress = SettingsService.EventMonitorSettings.VxCoreAddress;
         }

         if (!string.IsNullOrEmpty(SettingsService.EventMonitorSettings.VxUsername))
         {
            VxUsername = SettingsService.EventMonitorSettings.VxUsername;
         }

         SaveDebugLevelCommand = new DelegateCommand(ExecuteSaveDebugLevelCommand);
         SaveHaloSettingsCommand = new DelegateCommand(ExecuteSaveHaloSettingsCommand);
         SaveLocalSettingsCommand = new DelegateCommand(ExecuteSaveLocalSettingsCommand);
         // Both VX commands receive the password box as their command parameter because the
         // password is not a bound property. They share one CanExecute method, which never blocks
         // execution.
         SaveVxSettingsCommand = new RelayCommand<IHaveMaskedText>(ExecuteSaveVxSettingsCommand, CanExecuteSaveVxSettingsCommand);
         StartServiceCommand = new DelegateCommand(ExecuteStartServiceCommand);
         StopServiceCommand = new DelegateCommand(ExecuteStopServiceCommand);
         TestVxSettingsCommand = new RelayCommand<IHaveMaskedText>(ExecuteTestVxSettingsCommand, CanExecuteSaveVxSettingsCommand);
      }

      public DelegateCommand SaveDebugLevelCommand { get; }

      public DelegateCommand SaveHaloSettingsCommand { get; }

      public DelegateCommand SaveLocalSettingsCommand { get; }

      public RelayCommand<IHaveMaskedText> SaveVxSettingsCommand { get; }

      public DelegateCommand StartServiceCommand { get; }

      public DelegateCommand StopServiceCommand { get; }

      public RelayCommand<IHaveMaskedText> TestVxSettingsCommand { get; }

      public bool HasAlarmConfiguration
      {
         get { return _hasAlarmConfiguration; }
         set { Set(ref _hasAlarmConfiguration, value); }
      }

      public bool HasCustomSituations
      {
         get { return _hasCustomSituations; }
         set { Set(ref _hasCustomSituations, value); }
      }

      public bool HasSubscriptions
      {
         get { return _hasSubscriptions; }
         set { Set(ref _hasSubscriptions, value); }
      }

      public bool HasVxEventMonitorServiceSettings
      {
         get { return _hasVxEventMonitorServiceSettings; }
         set { Set(ref _hasVxEventMonitorServiceSettings, value); }
      }

      public bool IsStartButtonEnabled
      {
         get { return _isStartButtonEnabled; }
         set { Set(ref _isStartButtonEnabled, value); }
      }

      public bool IsStopButtonEnabled
      {
         get { return _isStopButtonEnabled; }
         set { Set(ref _isStopButtonEnabled, value); }
      }

      public bool IsConnectionSuccessful
      {
         get { return _isConnectionSuccessful; }
         set { Set(ref _isConnectionSuccessful, value); }
      }

      public bool IsConnectionFailed
      {
         get { return _isConnectionFailed; }
         set { Set(ref _isConnectionFailed, value); }
      }

      public bool IsTestConnectionInProgress
      {
         get { return _isTestConnectionInProgress; }
         set { Set(ref _isTestConnectionInProgress, value); }
      }

      public bool IsVxCoreAddressInvalid
      {
         get { return _isVxCoreAddressInvalid; }
         set { Set(ref _isVxCoreAddressInvalid, value); }
      }

      public bool IsVxUsernameInvalid
      {
         get { return _isVxUsernameInvalid; }
         set { Set(ref _isVxUsernameInvalid, value); }
      }

      public bool IsVxPasswordInvalid
      {
         get { return _isVxPasswordInvalid; }
         set { Set(ref _isVxPasswordInvalid, value); }
      }

      public bool IsHaloListenIpInvalid
      {
         get { return _isHaloListenIpInvalid; }
         set { Set(ref _isHaloListenIpInvalid, value); }
      }

      public bool IsGracePeriodActive
      {
         get { return _isGracePeriodActive; }
         set { Set(ref _isGracePeriodActive, value); }
      }

      public bool IsLicenseExpired
      {
         get { return _isLicenseExpired; }
         set { Set(ref _isLicenseExpired, value); }
      }

      public string ServiceVersion
      {
         get { return _serviceVersion; }
         set { Set(ref _serviceVersion, value); }
      }

      public string VxLoginStatus
      {
         get { return _vxLoginStatus; }
         set { Set(ref _vxLoginStatus, value); }
      }

      public string ServiceStatus
      {
         get { return _serviceStatus; }
         set { Set(ref _serviceStatus, value); }
      }

      public string StartServiceLabel
      {
         get { return _startServiceLabel; }
         set { Set(ref _startServiceLabel, value); }
      }

      /// <summary>
      /// Typing a new address clears the invalid flag that a failed save or test raised. The flag
      /// is cleared even when Set sees an unchanged value.
      /// </summary>
      public string VxCoreAddress
      {
         get { return _vxCoreAddress; }
         set
         {
            Set(ref _vxCoreAddress, value);
            IsVxCoreAddressInvalid = false;
         }
      }

      public int HaloListenPort
      {
         get { return _haloListenPort; }
         set { Set(ref _haloListenPort, value); }
      }

      public int VxCorePort
      {
         get { return _vxCorePort; }
         set { Set(ref _vxCorePort, value); }
      }

      /// <summary>
      /// Same pattern as VxCoreAddress: any assignment clears IsHaloListenIpInvalid.
      /// </summary>
      public string HaloListenIp
      {
         get { return _haloListenIp; }
         set
         {
            Set(ref _haloListenIp, value);
            IsHaloListenIpInvalid = false;
         }
      }

      /// <summary>
      /// Any assignment clears IsVxUsernameInvalid, so the warning disappears as soon as the user
      /// edits the name.
      /// </summary>
      public string VxUsername
      {
         get { return _vxUsername; }
         set
         {
            Set(ref _vxUsername, value);
            IsVxUsernameInvalid = false;
         }
      }

      public LogLevels DebugLevel
      {
         get { return _debugLevel; }
         set { Set(ref _debugLevel, value); }
      }

      /// <summary>
      /// Applies the same status-to-button mapping as the constructor each time the settings
      /// service reports a new status.
      /// </summary>
      private void ServiceControlOnServiceStatusChanged(object sender, string status)
      {
         ServiceStatus = status;

         StartServiceLabel = ServiceStatus == "Running" ? "Restart" : "Start";
         IsStopButtonEnabled = ServiceStatus == "Running";
         IsStartButtonEnabled = ServiceStatus == "Stopped" || ServiceStatus == "Running";
      }

      /// <summary>
      /// Re-reads all four Has* flags after the configuration file changes, so the screen reflects
      /// what the file now contains.
      /// </summary>
      private void SettingsServiceOnConfigFileUpdated(object sender, EventArgs args)
      {
         HasVxEventMonitorServiceSettings = SettingsService.HasVxEventMonitorServiceSettings;
         HasAlarmConfiguration = SettingsService.HasAlarmConfiguration;
         HasSubscriptions = SettingsService.HasSubscriptions;
         HasCustomSituations = SettingsService.HasCustomSituations;
      }

      /// <summary>
      /// An empty IP clears the stored value. A non-empty IP must validate first, and a failure
      /// returns before anything is saved, port included.
      /// </summary>
      private async void ExecuteSaveHaloSettingsCommand()
      {
         if (!string.IsNullOrEmpty(HaloListenIp))
         {
            // The address must pass both Constants.ValidIpPattern and IPAddress.TryParse.
            // Short-circuiting guarantees that ip is assigned whenever execution reaches the
            // assignment below. The parsed address's ToString text is stored rather than the raw
            // input.
            if (!Constants.ValidIpPattern.IsMatch(HaloListenIp) || !IPAddress.TryParse(HaloListenIp, out IPAddress ip))
            {
               IsHaloListenIpInvalid = true;
               return;
            }
            SettingsService.AlarmConfig.HaloListenIp = ip.ToString();
         }
         else
         {
            SettingsService.AlarmConfig.HaloListenIp = null;
         }

         // A port of 5000 is stored as "5000", while 0 is stored as null, so zero means the port
         // is not configured.
         SettingsService.AlarmConfig.HaloListenPort = HaloListenPort == 0 ? null : HaloListenPort.ToString();

         await SettingsService.SaveAlarmConfiguration();
      }

      private async void ExecuteSaveLocalSettingsCommand()
      {
         // Strips slashes, turns spaces into underscores and lowercases the result before saving.
         // For example, "Site A/B" becomes "Site AB", then "Site_AB", then "site_ab".
         SettingsService.LocalSettings.DefaultSituationPrefix = SettingsService.LocalSettings.DefaultSituationPrefix
            .Replace("/", string.Empty).Replace(" ", "_").ToLowerInvariant();

         await SettingsService.SaveLocalSettings();
      }

      private async void ExecuteSaveDebugLevelCommand()
      {
         // The settings model holds the LogLevels; it is written to the file as its integer value.
         SettingsService.EventMonitorSettings.DebugLevel = DebugLevel;
         await SettingsService.SaveSettings();
      }

      /// <summary>
      /// The checks run in the order address, username, password and return at the first failure,
      /// so only one invalid flag is raised per attempt. The settings object changes only after all
      /// three checks pass, and ConnectToVx runs only when SaveSettings reports true.
      /// </summary>
      private async void ExecuteSaveVxSettingsCommand(IHaveMaskedText vxPasswordBox)
      {
         if (!Constants.ValidIpPattern.IsMatch(VxCoreAddress) || !IPAddress.TryParse(VxCoreAddress, out IPAddress ip))
         {
            IsVxCoreAddressInvalid = true;
            return;
         }
         if (string.IsNullOrEmpty(VxUsername))
         {
            IsVxUsernameInvalid = true;
            return;
         }
         if (string.IsNullOrEmpty(vxPasswordBox?.MaskedText))
         {
            IsVxPasswordInvalid = true;
            return;
         }

         SettingsService.EventMonitorSettings.VxCoreAddress = ip.ToString();
         SettingsService.EventMonitorSettings.VxCorePort = VxCorePort;
         SettingsService.EventMonitorSettings.VxUsername = VxUsername;
         SettingsService.EventMonitorSettings.VxPassword = vxPasswordBox.MaskedText;

         if (await SettingsService.SaveSettings())
         {
            await VxService.ConnectToVx(SettingsService.EventMonitorSettings);
         }
      }

      /// <summary>
      /// Validates like the save command but also checks for an empty address explicitly. It then
      /// runs a connection test without saving to the settings file.
      /// </summary>
      private async void ExecuteTestVxSettingsCommand(IHaveMaskedText vxPasswordBox)
      {
         try
         {
            if (string.IsNullOrEmpty(VxCoreAddress) ||
                !Constants.ValidIpPattern.IsMatch(VxCoreAddress) ||
                !IPAddress.TryParse(VxCoreAddress, out IPAddress ip))
            {
               IsVxCoreAddressInvalid = true;
               return;
            }
            if (string.IsNullOrEmpty(VxUsername))
            {
               IsVxUsernameInvalid = true;
               return;
            }
            if (string.IsNullOrEmpty(vxPasswordBox?.MaskedText))
            {
               IsVxPasswordInvalid = true;
               return;
            }

            // Replaces the typed text with the parsed address's canonical form; the setter also
            // clears IsVxCoreAddressInvalid.
            VxCoreAddress = ip.ToString();

            // Both result flags are cleared before the await, so while the test runs the view
            // shows only the in-progress state.
            IsTestConnectionInProgress = true;
            IsConnectionFailed = false;
            IsConnectionSuccessful = false;

            // These values go into the shared EventMonitorSettings object in memory. SaveSettings
            // is not called, so they stay there unsaved until a later save writes them out.
            SettingsService.EventMonitorSettings.VxCoreAddress = VxCoreAddress;
            SettingsService.EventMonitorSettings.VxCorePort = VxCorePort;
            SettingsService.EventMonitorSettings.VxUsername = VxUsername;
            SettingsService.EventMonitorSettings.VxPassword = vxPasswordBox.MaskedText;

            IsConnectionSuccessful = await VxService.TestVxConnection(SettingsService.EventMonitorSettings);

            // The failed flag is the inverse of the awaited result, so after a normal completion
            // exactly one of the two flags is true.
            IsConnectionFailed = !IsConnectionSuccessful;
         }
         catch (Exception)
         {
            // Any exception from validation or the test counts as a failed connection.
            IsConnectionFailed = true;
            IsConnectionSuccessful = false;
         }
         finally
         {
            // The finally block also runs after the early validation returns. In that case
            // SetLoginStatus reads whatever TestConnectionLoginResult currently holds, even though
            // no test ran this time.
            IsTestConnectionInProgress = false;
            SetLoginStatus(VxService.TestConnectionLoginResult);
         }
      }

      /// <summary>
      /// The only side effect is clearing the password flag once text is present. This runs
      /// whenever WPF re-queries CanExecute, which lets the password warning clear as the user
      /// types. It always returns true, so the commands stay enabled.
      /// </summary>
      private bool CanExecuteSaveVxSettingsCommand(IHaveMaskedText vxPasswordBox)
      {
         if (!string.IsNullOrEmpty(vxPasswordBox?.MaskedText))
         {
            IsVxPasswordInvalid = false;
         }

         return true;
      }

      /// <summary>
      /// When the service is not running, it is started without confirmation. When it is running,
      /// the user must confirm, and StartService is then called again to perform the restart.
      /// Because the method is async void, this catch is the only place its errors are handled.
      /// </summary>
      private async void ExecuteStartServiceCommand()
      {
         try
         {
            if (ServiceStatus != "Running")
            {
               await SettingsService.StartService();
               return;
            }

            var buttonDefaultCancel = new DialogButtonDefaultCancel("Cancel");
            var buttonOk = new DialogButtonModel("OK");

            var confirmationDialogViewModel = new ConfirmationDialogViewModel("Restart Service", "Are you sure want to restart the VideoXpert Event Monitor Service?", buttonDefaultCancel, buttonOk);
            var result = WindowManager.ShowConfirmationDialog(confirmationDialogViewModel);

            // Any result other than true, including null, cancels the restart.
            if (result != true)
               return;

            await SettingsService.StartService();
            Log.Info("VideoXpert Event Monitor Service was restarted by user");
         }
         catch (Exception ex)
         {
            // The exception message is passed to the error dialog, so service-control failures are
            // shown to the user rather than thrown.
            var errorDialogViewModel = new ErrorDialogViewModel("Service control failed", "An error occurred while attempting to start the VideoXpert Event Monitor Service:", ex.Message, 500d);
            WindowManager.ShowErrorDialog(errorDialogViewModel);
         }
      }

      /// <summary>
      /// Always asks for confirmation first. A cancelled dialog returns without calling StopService
      /// or logging anything.
      /// </summary>
      private async void ExecuteStopServiceCommand()
      {
         try
         {
            var buttonDefaultCancel = new DialogButtonDefaultCancel("Cancel");
            var buttonOk = new DialogButtonModel("OK");

            var confirmationDialogViewModel = new ConfirmationDialogViewModel("Stop Service", "Are you sure want to stop the VideoXpert Event Monitor Service?", buttonDefaultCancel, buttonOk);
            var result = WindowManager.ShowConfirmationDialog(confirmationDialogViewModel);

            if (result != true)
               return;

            await SettingsService.StopService();
            Log.Info("VideoXpert Event Monitor Service was stopped by user");
         }
         catch (Exception ex)
         {
            var errorDialogViewModel = new ErrorDialogViewModel("Service control failed", "An error occurred while attempting to stop the VideoXpert Event Monitor Service:", ex.Message, 500d);
            WindowManager.ShowErrorDialog(errorDialogViewModel);
         }
      }

      /// <summary>
      /// Resets the flags and the message first, then sets at most one license flag and a message
      /// based on the result; Success leaves everything cleared.
      /// </summary>
      private void SetLoginStatus(Value result)
      {
         IsGracePeriodActive = false;
         IsLicenseExpired = false;
         VxLoginStatus = string.Empty;

         if (result == Value.Success)
         {
            return;
         }

         // ClientLicenseExpired and ClientLicenseGracePeriodDone both set IsLicenseExpired and
         // differ only in their message.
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
            // The "u" format writes the expiration time in universal sortable form, such as
            // 2024-01-31 18:00:00Z; it does not convert the time zone of the value.
            VxLoginStatus = $"License grace period active. Expires: {VxService.TestConnectionGraceLicenseExpirationTime:u}";
         }
         else
         {
            // Enum.GetName returns null for a value with no defined name, and in that case the
            // message stays empty.
            var reason = Enum.GetName(typeof(Value), result);
            if (reason != null)
            {
               // The regex inserts a space before each capital that starts a new word in the enum
               // name. For example, a name such as "NoResponse" becomes "No Response", because the
               // R is not at a word boundary and is followed by a lowercase letter.
               VxLoginStatus = "Failed to connect to VideoXpert system: " + Regex.Replace(reason, "(\\B[A-Z]+?(?=[A-Z][^A-Z])|\\B[A-Z]+?(?=[^A-Z]))", " $1");
            }
         }
      }
   }
}
