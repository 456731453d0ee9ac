/*
 * Checks VxService against a VXSystem whose state comes from a copied system file. A situation is
 * created directly on the system, then the service fails a test connection, connects, waits for
 * its background list loading, and deletes that situation. The deletion must remove it both from
 * the service's list and from the system. Logout ends the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.Utils;
using VxSdkNet;
using VxSdkNet.Results;
using Xunit;

namespace EventMonitorConfigTool.Tests
{
    public class VxServiceTests
    {
        [Fact]
        public async Task LogsInListsAndDeletesASituationOnTheStandIn()
        {
            // Each run gets its own copy of the system file in a fresh folder.
            var systemFile = Path.Combine(TestSupport.NewFolder(), "vxsystem.xml");
            File.Copy(Path.Combine(TestSupport.RepoRoot, "stubs", "VxSdkNet", "vxsystem.xml"), systemFile);
            // The variable is set before any VXSystem is built, so both the direct system and the
            // service use the copy.
            Environment.SetEnvironmentVariable("VXSYSTEM_FILE", systemFile);
            var system = new VXSystem("127.0.0.1", 443, true, null);
            Assert.Equal(Value.Success, system.Login("admin", "admin"));
            // Created directly on the system before the service connects, so it must appear in the
            // service's situation list.
            Assert.Equal(Value.Success, system.CreateSituation(new NewSituation { Name = "Door Open", Type = "external/ems/door_open", ServiceType = "Device" }));

            var service = new VxService();
            var listsLoaded = 0;
            // Interlocked, because the event may fire on a background thread while WaitForTruth
            // reads the count.
            service.DeviceListUpdated += (sender, args) => Interlocked.Increment(ref listsLoaded);
            var settings = new ServiceSettingsModel { VxCoreAddress = "127.0.0.1", VxCorePort = 443, VxUsername = "admin", VxPassword = "admin" };
            // A wrong password fails TestVxConnection, and the result is kept in
            // TestConnectionLoginResult, apart from LoginResult.
            Assert.False(await service.TestVxConnection(new ServiceSettingsModel { VxCoreAddress = "127.0.0.1", VxCorePort = 443, VxUsername = "admin", VxPassword = "wrong" }));
            Assert.Equal(Value.InvalidCredentials, service.TestConnectionLoginResult);
            await service.ConnectToVx(settings);

            Assert.True(service.IsLoggedIn);
            Assert.Equal(Value.Success, service.LoginResult);
            // the lists are loaded after IsLoggedIn holds, situations first, each other list announced
            Assert.True(await new Func<bool>(() => listsLoaded == 6).WaitForTruth(TimeSpan.FromSeconds(60)));
            Assert.Equal(2, service.AllDevices.Count);
            // The count is saved first, so the check after deletion shows that exactly one
            // situation was removed.
            var situations = service.AllSituations.Count;
            var situation = Assert.Single(service.AllSituations, sit => sit.SituationType == "external/ems/door_open");
            Assert.Equal("Door Open", situation.Name);

            // DeleteSituation runs synchronously and returns whether the system accepted the
            // delete.
            Assert.True(service.DeleteSituation(situation));
            Assert.Equal(situations - 1, service.AllSituations.Count);
            Assert.DoesNotContain(service.AllSituations, sit => sit.SituationType == "external/ems/door_open");
            // The system's own list is read again, so the situation must have been removed from
            // the system as well.
            Assert.DoesNotContain(system.Situations, sit => sit.Type == "external/ems/door_open");
            await service.Logout();
            Assert.False(service.IsLoggedIn);
        }
    }
}
