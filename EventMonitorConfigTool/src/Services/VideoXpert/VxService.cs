/*
 * Keeps one VideoXpert session. It builds a VXSystem from settings, logs in with retries every ten
 * seconds in the background, copies the system's situations and device lists into public lists,
 * and tears the session down on logout. SDK calls wrapped by Run are serialized on a one-slot
 * semaphore and skipped unless logged in or forced. IsLoggedIn needs _system, Info and _isOnline
 * together, and SDK events can flip _isOnline on their own. ConnectToVx is the usual entry: it
 * logs out, then starts LoginForever and waits on IsLoggedIn. TestVxConnection logs in on a
 * separate VXSystem and leaves the live session alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.VideoXpert.Types;
using EventMonitorConfigTool.Utils;
using EventMonitorConfigTool.Utils.Logging;
using VxSdkNet;
using VxSdkNet.Results;

namespace EventMonitorConfigTool.Services.VideoXpert
{
    public class VxService : IVxService
    {
        /// <summary>
        /// Passed as the last constructor argument to every VXSystem built here, in Login and in
        /// TestVxConnection.
        /// </summary>
        private const string VxSdkKey = "VX_SDK_KEY_PLACEHOLDER";
        /// <summary>
        /// One slot, so at most one call passed to Run executes at a time, including the logout
        /// teardown and test logins.
        /// </summary>
        private readonly SemaphoreSlim _vxSdkSem;
        /// <summary>
        /// Written by Login, Logout and SystemInternalEvent; it can go false while _system is still
        /// held, which makes IsLoggedIn false without a logout.
        /// </summary>
        private bool _isOnline;

        /// <summary>
        /// Non-null only while a LoginForever loop runs; it doubles as the "already trying" flag,
        /// and the loop sets it back to null when it exits.
        /// </summary>
        private CancellationTokenSource _loginForeverCts;
        /// <summary>
        /// Kept so Logout can await the retry loop after cancelling it.
        /// </summary>
        private Task _loginForeverTask;
        /// <summary>
        /// The live session, published at the end of Login and cleared by Logout.
        /// </summary>
        private VXSystem _system;

        public event EventHandler<bool> ConnectionChanged;
        public event EventHandler DeviceListUpdated;

        /// <summary>
        /// These lists are cleared and refilled in place, never replaced, so callers holding a
        /// reference see each refresh.
        /// </summary>
        public IList<CustomSituationModel> AllSituations { get; } = new List<CustomSituationModel>();
        public IList<Device> AllDevices { get; } = new List<Device>();
        public IList<VxSdkNet.Monitor> AllMonitors { get; } = new List<VxSdkNet.Monitor>();
        public IList<DataSource> AllDataSources { get; } = new List<DataSource>();
        public IList<AlarmInput> AllAlarmInputs { get; } = new List<AlarmInput>();
        public IList<DataStorage> AllDataStorages { get; } = new List<DataStorage>();
        public IList<RelayOutput> AllRelayOutputs { get; } = new List<RelayOutput>();

        public VxService()
        {
            _vxSdkSem = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// After a dropped connection _system and Info stay set but _isOnline is false, so this
        /// stays false until the SDK reports Connected again.
        /// </summary>
        public bool IsLoggedIn => _system != null && Info != null && _isOnline;
        public VxInfo Info { get; private set; }
        /// <summary>
        /// Reset to Unknown at the start of each Login attempt that gets past its early returns.
        /// </summary>
        public Value LoginResult { get; private set; }
        public Value TestConnectionLoginResult { get; private set; }
        /// <summary>
        /// Set only when login returns ClientLicenseIsGrace; otherwise DateTime.MinValue.
        /// </summary>
        public DateTime GraceLicenseExpirationTime { get; private set; }
        public DateTime TestConnectionGraceLicenseExpirationTime { get; private set; }

        /// <summary>
        /// Copies name, type and service type of each SDK situation into a new
        /// CustomSituationModel; with no system or no situations the list ends up empty. It does
        /// not go through Run, so the semaphore is not taken.
        /// </summary>
        public void GetSituations()
        {
            AllSituations.Clear();

            if (_system?.Situations != null && _system.Situations.Count > 0)
            {
                foreach (var situation in _system.Situations)
                {
                    AllSituations.Add(new CustomSituationModel(situation.Name, situation.Type, situation.ServiceType));
                }
            }
        }

        public bool DeleteSituation(CustomSituationModel situation)
        {
            var sdkSituations = _system?.Situations;

            if (sdkSituations == null || sdkSituations.Count <= 0)
            {
                return false;
            }

            // Matches on situation type only and takes the first SDK situation with that type.
            var sdkSituation = sdkSituations.FirstOrDefault(sit => sit.Type == situation.SituationType);

            if (sdkSituation == null)
            {
                return false;
            }

            // Any result other than Success leaves AllSituations unchanged and returns false.
            if (_system.DeleteSituation(sdkSituation) != Value.Success)
            {
                return false;
            }

            // The local list changes only after the SDK delete succeeded.
            AllSituations.Remove(situation);
            return true;
        }

        /// <summary>
        /// Logout runs first, so any earlier session and retry loop are gone before the new
        /// settings are used.
        /// </summary>
        public async Task ConnectToVx(ServiceSettingsModel eventMonitorSettings)
        {
            var loginTask = Task.Run(async () =>
            {
                await Logout();


                var info = new VxInfo
                {
                    Host = eventMonitorSettings.VxCoreAddress,
                    Port = (ushort)eventMonitorSettings.VxCorePort,
                    Username = eventMonitorSettings.VxUsername,
                    Password = eventMonitorSettings.VxPassword,
                    UseSsl = true
                };

                // With invalid settings nothing is started after the logout, and the method
                // returns.
                if (info.IsValid)
                {
                    await LoginForever(info);
                    // LoginForever only starts its loop and returns, so this line is what makes
                    // ConnectToVx wait, with a ten-second TimeSpan given to WaitForTruth.
                    await new Func<bool>(() => IsLoggedIn).WaitForTruth(TimeSpan.FromSeconds(10));
                }
            });

            await Task.WhenAll(loginTask);
        }

        /// <summary>
        /// One-off login on a private VXSystem that reports through the TestConnection properties
        /// and the return value. _system and Info are left alone, but the login still queues on the
        /// shared semaphore through Run.
        /// </summary>
        public async Task<bool> TestVxConnection(ServiceSettingsModel eventMonitorSettings)
        {
            VXSystem system = null;
            var canConnect = false;
            // Reset first, so an invalid or failed attempt never shows the previous test's result.
            TestConnectionLoginResult = Value.Unknown;
            TestConnectionGraceLicenseExpirationTime = DateTime.MinValue;
            try
            {
                var info = new VxInfo
                {
                    Host = eventMonitorSettings.VxCoreAddress,
                    Port = (ushort)eventMonitorSettings.VxCorePort,
                    Username = eventMonitorSettings.VxUsername,
                    Password = eventMonitorSettings.VxPassword,
                    UseSsl = true
                };

                if (info.IsValid)
                {
                    system = new VXSystem(info.Host, info.Port, info.UseSsl, VxSdkKey);

                    if (!string.IsNullOrEmpty(info.AuthToken))
                    {
                        // Forced, because this test session is not the logged-in one and
                        // IsLoggedIn must not gate it.
                        TestConnectionLoginResult = await Run(() => system.Login(info.AuthToken), true);
                    }
                    else
                    {
                        TestConnectionLoginResult = await Run(() => system.Login(info.Username, info.Password), true);
                    }

                    // ClientLicenseIsGrace counts as a successful login, and only then is an expiration
                    // time recorded.
                    if (TestConnectionLoginResult != Value.Success && TestConnectionLoginResult != Value.ClientLicenseIsGrace)
                    {
                        Log.Error($"{TestConnectionLoginResult}: Unable to Login to VideoXpert");
                    }
                    else
                    {
                        if (TestConnectionLoginResult == Value.ClientLicenseIsGrace)
                        {
                            TestConnectionGraceLicenseExpirationTime = system.GraceLicenseExpirationTime;
                        }

                        Log.Debug($"{TestConnectionLoginResult}: Successfully logged in to VX");
                        canConnect = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, for example from the VXSystem constructor, makes the test return
                // false with an Unknown result.
                Log.Exception("Threw while Login", ex);
                TestConnectionLoginResult = Value.Unknown;
            }

            // The test system is disposed whether or not login succeeded; if construction never
            // happened it is null and skipped.
            system?.Dispose();

            return canConnect;
        }

        /// <summary>
        /// Copies one SDK collection into its list, then raises DeviceListUpdated. Each of the six
        /// Get methods below does the same, so a full refresh in Login raises the event six times.
        /// </summary>
        private void GetMonitors()
        {
            AllMonitors.Clear();

            if (_system?.Monitors != null && _system.Monitors.Count > 0)
            {
                foreach (var monitor in _system.Monitors)
                {
                    AllMonitors.Add(monitor);
                }
            }

            // Raised even when the list came out empty, such as when _system is null.
            DeviceListUpdated?.Invoke(this, null);
        }

        private void GetDataSources()
        {
            AllDataSources.Clear();

            if (_system?.DataSources != null && _system.DataSources.Count > 0)
            {
                foreach (var dataSource in _system.DataSources)
                {
                    AllDataSources.Add(dataSource);
                }
            }

            DeviceListUpdated?.Invoke(this, null);
        }

        private void GetAlarmInputs()
        {
            AllAlarmInputs.Clear();

            if (_system?.AlarmInputs != null && _system.AlarmInputs.Count > 0)
            {
                foreach (var alarmInput in _system.AlarmInputs)
                {
                    AllAlarmInputs.Add(alarmInput);
                }
            }

            DeviceListUpdated?.Invoke(this, null);
        }

        private void GetDataStorages()
        {
            AllDataStorages.Clear();

            if (_system?.DataStorages != null && _system.DataStorages.Count > 0)
            {
                foreach (var dataStorage in _system.DataStorages)
                {
                    AllDataStorages.Add(dataStorage);
                }
            }

            DeviceListUpdated?.Invoke(this, null);
        }

        private void GetRelayOutputs()
        {
            AllRelayOutputs.Clear();

            if (_system?.RelayOutputs != null && _system.RelayOutputs.Count > 0)
            {
                foreach (var relayOutput in _system.RelayOutputs)
                {
                    AllRelayOutputs.Add(relayOutput);
                }
            }

            DeviceListUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Same pattern for the general device list; Login calls it before the monitor and other
        /// lists.
        /// </summary>
        private void GetDevices()
        {
            AllDevices.Clear();

            if (_system?.Devices != null && _system.Devices.Count > 0)
            {
                foreach (var device in _system.Devices)
                {
                    AllDevices.Add(device);
                }
            }

            DeviceListUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// One login attempt. The early returns leave all state unchanged. Otherwise it logs in
        /// with the token when one is set, or else with username and password, and publishes Info
        /// and _system together after the attempt.
        /// </summary>
        private async Task Login(VxInfo info)
        {
            if (IsLoggedIn)
            {
                Log.Debug("Unable to Login, already logged in");
                return;
            }

            if (info == null || !info.IsValid)
            {
                Log.Warn("Unable to Login, info is not valid");
                return;
            }

            LoginResult = Value.Unknown;
            GraceLicenseExpirationTime = DateTime.MinValue;
            VXSystem system = null;

            try
            {
                system = new VXSystem(info.Host, info.Port, info.UseSsl, VxSdkKey);

                if (!string.IsNullOrEmpty(info.AuthToken))
                {
                    LoginResult = await Run(() => system.Login(info.AuthToken), true);
                }
                else
                {
                    LoginResult = await Run(() => system.Login(info.Username, info.Password), true);
                }

                // ClientLicenseIsGrace counts as success, as in TestVxConnection.
                if (LoginResult != Value.Success && LoginResult != Value.ClientLicenseIsGrace)
                {
                    Log.Error($"{LoginResult}: Unable to Login to VideoXpert");
                    system.Dispose();
                    system = null;
                    // Nulling the local makes the assignment below clear Info, so a failed attempt
                    // leaves IsLoggedIn false.
                    info = null;
                    _isOnline = false;
                    ConnectionChanged?.Invoke(this, _isOnline);
                }
                else
                {
                    if (LoginResult == Value.ClientLicenseIsGrace)
                    {
                        GraceLicenseExpirationTime = system.GraceLicenseExpirationTime;
                    }

                    Log.Debug($"{LoginResult}: Successfully logged in to VX");
                    // The handler is attached only on success; Logout detaches it before
                    // disposing.
                    system.InternalEvent += SystemInternalEvent;
                    _isOnline = true;
                    ConnectionChanged?.Invoke(this, _isOnline);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Threw while Login", ex);
                system?.Dispose();
                system = null;
                info = null;
                _isOnline = false;
                ConnectionChanged?.Invoke(this, _isOnline);
            }


            // Written after the attempt whether it succeeded, failed or threw.
            Info = info;
            _system = system;


            // The lists are refreshed only on a successful login; a failed attempt leaves them as
            // they were.
            if (IsLoggedIn)
            {
                GetSituations();
                GetDevices();
                GetMonitors();
                GetDataSources();
                GetAlarmInputs();
                GetDataStorages();
                GetRelayOutputs();
            }
        }

        /// <summary>
        /// Starts a background loop that calls Login until it succeeds or is cancelled, and returns
        /// a completed task at once rather than the loop. Callers learn the outcome from IsLoggedIn
        /// or ConnectionChanged.
        /// </summary>
        public Task LoginForever(VxInfo info)
        {
            if (IsLoggedIn)
            {
                Log.Debug("Unable to LoginForever, already logged in");
                return Task.CompletedTask;
            }

            if (info == null || !info.IsValid)
            {
                Log.Warn("Unable to LoginForever, info is not valid");
                return Task.CompletedTask;
            }

            // A live token source means a loop is already running, so a second call does nothing.
            if (_loginForeverCts != null)
            {
                Log.Warn("Unable to LoginForever, already trying");
                return Task.CompletedTask;
            }

            _loginForeverCts = new CancellationTokenSource();
            _loginForeverTask = Task.Run(async () =>
            {
                while (!IsLoggedIn && !_loginForeverCts.IsCancellationRequested)
                {
                    await Login(info);

                    // Waits ten seconds between failed attempts. This is skipped, or cut short, once
                    // cancellation is requested, so Logout does not wait out the delay.
                    if (!IsLoggedIn && !_loginForeverCts.IsCancellationRequested)
                    {
                        // The empty ContinueWith absorbs the cancellation of the delay, so the
                        // loop just rechecks its condition and exits.
                        await Task.Delay(TimeSpan.FromSeconds(10), _loginForeverCts.Token).ContinueWith(delay => { });
                    }
                }

                // Clearing the source lets a later LoginForever start a new loop.
                _loginForeverCts = null;
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels and awaits any retry loop before touching _system, so a login still in progress
        /// has finished publishing before the teardown runs.
        /// </summary>
        public async Task Logout()
        {
            // Read into a local because the loop sets the field to null when it exits.
            var loginForeverCts = _loginForeverCts;
            if (loginForeverCts != null)
            {
                loginForeverCts.Cancel();
                await _loginForeverTask;
            }

            // A session whose connection dropped is torn down too.
            if (_system == null)
            {
                Log.Debug("Unable to Logout, not logged in");
                return;
            }

            // Goes through Run with force, so it runs also while the connection is down.
            await Run(() =>
            {
                _isOnline = false;
                // The handler is detached before Dispose. Then _system, Info and _isOnline are all
                // cleared, so IsLoggedIn is false, and ConnectionChanged reports false.
                _system.InternalEvent -= SystemInternalEvent;
                _system.Dispose();
                _system = null;
                Info = null;
                _isOnline = false;
                ConnectionChanged?.Invoke(this, _isOnline);
            }, true);
        }

        /// <summary>
        /// Adapts an Action to the generic Run by returning true, which is discarded.
        /// </summary>
        private async Task Run(Action action, bool force = false)
        {
            await Run(() => { action(); return true; }, force);
        }

        /// <summary>
        /// Runs func on the thread pool while holding _vxSdkSem, so these SDK calls never overlap.
        /// Without force, func runs only while logged in. A skipped call and a logged exception
        /// both yield default(T), such as null for a reference type.
        /// </summary>
        private async Task<T> Run<T>(Func<T> func, bool force = false)
        {
            var result = default(T);

            await Task.Run(async () =>
            {
                try
                {
                    await _vxSdkSem.WaitAsync();

                    if (force || IsLoggedIn)
                    {
                        result = func();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception("Threw while executing a VxSDK call", ex);
                }
                finally
                {
                    _vxSdkSem.Release();
                }
            });

            return result;
        }

        /// <summary>
        /// Maps SDK connection events onto _isOnline. Connected sets it; Disconnected, Unauthorized
        /// and Retry clear it; any other type is logged and leaves it as it was.
        /// </summary>
        private void SystemInternalEvent(InternalEvent sdkEvent)
        {
            Log.Debug($"Received {sdkEvent.Type} SDK event");

            switch (sdkEvent.Type)
            {
                case InternalEvent.EventType.Connected:
                    _isOnline = true;
                    break;
                case InternalEvent.EventType.Disconnected:
                case InternalEvent.EventType.Unauthorized:
                case InternalEvent.EventType.Retry:
                    _isOnline = false;
                    break;
                default:
                    Log.Info($"{sdkEvent.Type}: Received unknown SDK event");
                    break;
            }

            // Raised for every event, even when _isOnline did not change.
            ConnectionChanged?.Invoke(this, _isOnline);
        }
    }
}
