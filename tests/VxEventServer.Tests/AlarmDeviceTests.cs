/*
 * Covers VxEventHandler's alarm device side. Modbus devices (maxibus, adam-6060) are polled for
 * input changes that raise an alarm's on or off situation, relays are set through the handler, and
 * a device that stops answering is marked offline. Halo devices send TCP text messages of the form
 * "set|device|alarm|threshold|value", "reset|…" and "heartbeat|device". The helpers build
 * settings, alarms with an on/off situation pair, and configurations. Polling and listening run in
 * the background, so checks go through TestSupport.WaitFor, and most tests start from
 * TestSupport.NewVideoSystem. The last test calls MaxibusDriver directly to check mask and
 * register parsing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VxEvents;
using VxEventServer.AlarmDrivers;
using VxEventServer.AlarmListeners;
using Xunit;

namespace VxEventServer.Tests
{
    public class AlarmDeviceTests
    {
        /// <summary>
        /// The user name and password are passed in encoded form, unlike the tool's plain model;
        /// callers pass another password to make login fail.
        /// </summary>
        internal static VxEventMonitorServiceSettings Settings(string password = "YWRtaW4=")
        {
            // IntegrationId replaces USE_INTEGRATION_ID as the source of injected events.
            return new VxEventMonitorServiceSettings { VxCoreAddress = "127.0.0.1", VxCorePort = 443, VxUsername = "YWRtaW4=", VxPassword = password, IntegrationId = "integration-1" };
        }

        /// <summary>
        /// For NewAlarm("door", "panel_door") the situations are panel_door_on with AlarmState 1
        /// and panel_door_off with AlarmState 0.
        /// </summary>
        internal static Alarm NewAlarm(string name, string type, string generator = null)
        {
            // A non-null generator ties the alarm to another device name, so a message from a
            // different device must not raise it.
            return new Alarm
            {
                Name = name,
                GeneratorDeviceId = generator,
                Situations = new[]
                {
                    new vxSituation { Type = type + "_on", AlarmState = 1, SourceDeviceId = "USE_INTEGRATION_ID" },
                    new vxSituation { Type = type + "_off", AlarmState = 0, SourceDeviceId = "USE_INTEGRATION_ID" },
                }
            };
        }

        internal static AlarmConfiguration Devices(params AlarmDevice[] devices)
        {
            return new AlarmConfiguration { alarmDevices = devices };
        }

        [Fact]
        public void MaxibusInputChangeRaisesTheSituationOfItsAlarm()
        {
            TestSupport.NewVideoSystem();
            // The alarms follow input order, so door is input 0 and window is input 1.
            AlarmDevice panel = new AlarmDevice { DeviceType = "maxibus", DeviceName = "panel", DeviceIP = "127.0.0.2", NumberInputs = "2", NumberOutputs = "0", PollFrequency = "100", alarms = new[] { NewAlarm("door", "panel_door"), NewAlarm("window", "panel_window") } };
            // The handler is disposed before the device, because the inner using closes first.
            using (ModbusDevice device = new ModbusDevice("127.0.0.2"))
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Devices(panel), null))
            {
                // "0 0" is printed only after a first poll reads both inputs.
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceInputData().Contains("panel (maxibus 127.0.0.2): 0 0")));
                // input 1 is the first register of its block of six: 36966 + 6
                device.Set("hr", 36972, 0x80);
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("panel_window_on")));
                Assert.Contains("panel (maxibus 127.0.0.2): 0 1", handler.GetAlarmDeviceInputData());
                // Only the changed input raises a situation; door stays silent.
                Assert.DoesNotContain("panel_door", handler.GetStatus());
                // Clearing the register must raise the off situation of the same alarm.
                device.Set("hr", 36972, 0);
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("panel_window_off")));
            }
        }

        [Fact]
        public void Adam6060InputChangeAndRelay()
        {
            TestSupport.NewVideoSystem();
            // Six inputs but only three alarms; inputs without an alarm are still polled and
            // shown.
            AlarmDevice adam = new AlarmDevice { DeviceType = "adam-6060", DeviceName = "adam", DeviceIP = "127.0.0.3", NumberInputs = "6", NumberOutputs = "6", PollFrequency = "100", alarms = new[] { NewAlarm("a0", "adam_0"), NewAlarm("a1", "adam_1"), NewAlarm("a2", "adam_2") } };
            using (ModbusDevice device = new ModbusDevice("127.0.0.3"))
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Devices(adam), null))
            {
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceInputData().Contains("0 0 0 0 0 0")));
                // Discrete input 2 maps to the third alarm, adam_2.
                device.Set("di", 2, 1);
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("adam_2_on")));

                // relay 1 is coil 00018 (DO start 17 + 1), 17 on the wire
                Assert.True(handler.SetRelayState(1, 1, "127.0.0.3"));
                // A relay set to 1 writes 1 to that coil on the device.
                Assert.Equal(1, device.Get("co", 17));
                // The output list is zero-based, so relay 1 is the second value.
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceOutputData().Contains("0 1 0 0 0 0")));
                // An IP with no configured device returns false.
                Assert.False(handler.SetRelayState(1, 1, "127.0.0.99"));
            }
        }

        [Fact]
        public void DeviceThatStopsAnsweringIsOfflineAndRaisesItsOfflineSituation()
        {
            TestSupport.NewVideoSystem();
            // Only an online/offline alarm; it has no input alarms.
            AlarmDevice panel = new AlarmDevice { DeviceType = "maxibus", DeviceName = "panel", DeviceIP = "127.0.0.4", NumberInputs = "1", NumberOutputs = "1", PollFrequency = "100", OnlineOfflineAlarm = NewAlarm("status", "panel_online") };
            // Not in a using block, because it is disposed halfway through so the device stops
            // answering.
            ModbusDevice device = new ModbusDevice("127.0.0.4");
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), Devices(panel), null))
            {
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceInputData().Contains("panel (maxibus 127.0.0.4): 0")));
                // A device that answers its polls is reported as online.
                Assert.Contains("panel (maxibus 127.0.0.4): online", handler.GetAlarmDeviceOffLineStatus());
                device.Dispose();
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceOffLineStatus().Contains("OFFLINE")));
                // Going offline raises the off situation of the online/offline alarm.
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("panel_online_off")));
                using (new ModbusDevice("127.0.0.4"))
                {
                    // A device answering again on the same IP brings the device back and raises
                    // the on situation.
                    Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("panel_online_on")));
                }
            }
        }

        [Fact]
        public void HaloSetAndResetGiveTheOnAndOffSituationsWithThresholdAndValue()
        {
            TestSupport.NewVideoSystem();
            // A Halo device has no IP and is matched by DeviceName against the device field of
            // each message.
            AlarmDevice halo = new AlarmDevice { DeviceType = "halo", DeviceName = "lobby", alarms = new[] { NewAlarm("Vape", "halo_vape"), NewAlarm("Noise", "halo_noise"), NewAlarm("Vape", "other_vape", "hall") } };
            AlarmConfiguration configuration = Devices(halo);
            configuration.HaloListenIp = "127.0.0.1";
            configuration.HaloListenPort = "15601";
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), configuration, null))
            {
                // The send is retried until the listener accepts connections, because it starts in
                // the background.
                Assert.True(TestSupport.WaitFor(() => { try { TestSupport.SendHalo(15601, "set|lobby|Vape|50|72"); return true; } catch { return false; } }));
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("halo_vape_on from lobby threshold=50 value=72")));
                // A reset message for the same device and alarm raises the off situation, again
                // with its threshold and value.
                TestSupport.SendHalo(15601, "reset|lobby|Vape|50|10");
                Assert.True(TestSupport.WaitFor(() => handler.GetStatus().Contains("halo_vape_off from lobby threshold=50 value=10")));
                string status = handler.GetStatus();
                Assert.DoesNotContain("halo_noise", status);
                // Noise got no message, and the second Vape alarm is bound to generator "hall", so
                // neither appears.
                Assert.DoesNotContain("other_vape", status);
            }
        }

        [Fact]
        public void HaloDeviceSilentPastItsHeartbeatIsOfflineUntilTheNextHeartbeat()
        {
            // A heartbeat every second with a gap of 3 means three missed periods before OFFLINE.
            AlarmDevice halo = new AlarmDevice { DeviceType = "halo", DeviceName = "lobby", HeartbeatFrequency = "1", HeartbeatGap = "3" };
            AlarmConfiguration configuration = Devices(halo);
            configuration.HaloListenIp = "127.0.0.1";
            configuration.HaloListenPort = "15602";
            // Started before the handler, so the elapsed time covers all the silence since the
            // device was created.
            Stopwatch silence = Stopwatch.StartNew();
            using (VxEventHandler handler = new VxEventHandler(null, Settings(), configuration, null))
            {
                // A Halo device counts as online from the start, before any heartbeat arrives.
                Assert.Contains("online", handler.GetAlarmDeviceOffLineStatus());
                Assert.True(TestSupport.WaitFor(() => handler.GetAlarmDeviceOffLineStatus().Contains("OFFLINE")));
                // three silent periods, not one
                Assert.True(silence.ElapsedMilliseconds >= 3000, silence.ElapsedMilliseconds + " ms");
                // A single heartbeat brings the device back online.
                TestSupport.SendHalo(15602, "heartbeat|lobby");
                Assert.True(TestSupport.WaitFor(() => !handler.GetAlarmDeviceOffLineStatus().Contains("OFFLINE")));
            }
        }

        [Fact]
        public void HaloListenerDropsAMessageWithoutDeviceId()
        {
            // Locked, because the callback runs on the listener's thread while the test reads the
            // list.
            List<HaloMessage> received = new List<HaloMessage>();
            HaloListener listener = new HaloListener("127.0.0.1", 15603, m => { lock (received) received.Add(m); });
            try
            {
                // "set" with no device field is dropped; it also serves as the probe that the port
                // is open.
                Assert.True(TestSupport.WaitFor(() => { try { TestSupport.SendHalo(15603, "set"); return true; } catch { return false; } }));
                // The trailing CR LF must not end up in the device identifier.
                TestSupport.SendHalo(15603, "heartbeat|lobby\r\n");
                Assert.True(TestSupport.WaitFor(() => { lock (received) return received.Count > 0; }));
                // The pause gives a wrongly accepted first message time to arrive, so
                // Assert.Single can catch it.
                Thread.Sleep(200);
                HaloMessage message = Assert.Single(received);
                Assert.True(message.Alive);
                Assert.Equal("lobby", message.DeviceIdentifier);
                // A heartbeat sets Alive and carries no event description.
                Assert.Null(message.EventDescription);
            }
            finally
            {
                // In finally, so the port is freed even when an assertion fails.
                listener.StopListening();
            }
        }

        [Fact]
        public void HaloListenerClosesEachConnectionAndDropsASilentPeer()
        {
            List<HaloMessage> received = new List<HaloMessage>();
            HaloListener listener = new HaloListener("127.0.0.1", 15604, m => { lock (received) received.Add(m); });
            // This client connects and never sends; the sensor below must still be served while it
            // stays open.
            TcpClient silent = null;
            try
            {
                Assert.True(TestSupport.WaitFor(() => { try { silent = new TcpClient("127.0.0.1", 15604); return true; } catch { return false; } }));
                using (TcpClient sensor = new TcpClient("127.0.0.1", 15604))
                {
                    byte[] data = Encoding.ASCII.GetBytes("heartbeat|lobby");
                    sensor.GetStream().Write(data, 0, data.Length);
                    // Shutting down the send side ends the message, and the listener can then pass
                    // it on.
                    sensor.Client.Shutdown(SocketShutdown.Send);
                    // Bounds the read, so a listener that never closes fails the test after 60
                    // seconds.
                    sensor.ReceiveTimeout = 60000;
                    // the listener closes the connection once it has passed the message on
                    Assert.Equal(0, sensor.GetStream().Read(data, 0, data.Length));
                }
                lock (received)
                    Assert.Equal("lobby", Assert.Single(received).DeviceIdentifier);
            }
            finally
            {
                silent?.Close();
                listener.StopListening();
            }
        }

        [Fact]
        public void MaxibusMasksAndRegisterBlocks()
        {
            // StartHolding is given in hex; the last alarm has no BitMask, and its input reads
            // register 0x64 instead of its block.
            AlarmDevice panel = new AlarmDevice { DeviceType = "maxibus", DeviceIP = "127.0.0.5", NumberInputs = "3", StartHolding = "0x9066", UnitId = "48", alarms = new[] { new Alarm { BitMask = "0x81" }, new Alarm { BitMask = "1" }, new Alarm { RegisterAddress = "0x64" } } };
            MaxibusDriver driver = new MaxibusDriver();
            driver.SetConfiguration(panel);
            // 0x9066 is parsed as hex to 36966.
            Assert.Equal(36966, driver.StartHolding);
            // Missing masks default to 0x80, and masks are parsed whether written in hex or
            // decimal.
            Assert.Equal(new byte[] { 0x81, 1, 0x80 }, driver.BitMasks);
            // -1 means the input reads its own block of six at StartHolding + 6 × index; 0x64
            // becomes 100.
            Assert.Equal(new[] { -1, -1, 100 }, driver.RegisterAddresses);
            using (ModbusDevice device = new ModbusDevice("127.0.0.5"))
            {
                // An input is 1 only when all of its mask bits are set: 0x80 & 0x81 is 0x80, not
                // 0x81, so input 0 reads 0.
                device.Set("hr", 36966, 0x80);      // mask 0x81 needs both bits
                // Only the first register of each block is read, so 0xFF here has no effect.
                device.Set("hr", 36967, 0xFF);      // second register of block 0 is not read
                device.Set("hr", 36972, 0x01);      // mask 1
                // Input 2's block register at 36978 is ignored; register 100 still holds 0, so the
                // input reads 0.
                device.Set("hr", 36978, 0x80);      // input 2 reads its own register, 100
                Assert.Equal(new List<int> { 0, 1, 0 }, driver.GetInputStates());
                device.Set("hr", 36966, 0x81);
                device.Set("hr", 100, 0x80);
                Assert.Equal(new List<int> { 1, 1, 1 }, driver.GetInputStates());
                // GetInputState reports success and gives the single input's state through out.
                Assert.True(driver.GetInputState(2, out int state));
                Assert.Equal(1, state);
                // After Shutdown the driver no longer reads the device, and GetInputStates returns
                // null.
                driver.Shutdown();
            }
            Assert.Null(driver.GetInputStates());
        }
    }
}
