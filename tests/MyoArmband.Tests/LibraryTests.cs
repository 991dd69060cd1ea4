/*
 * xUnit tests drive MyoArmbandManager and MyoArmband against the simulated armbands that
 * Simulation sets up, or feed exact raw values by calling the manager's IApiListener methods
 * directly through Simulation.Listener. Initialisation and scan rules need a manager with no prior
 * state, so they run as static methods in a fresh AppDomain. The other tests share the
 * process-wide manager that Simulation initialised, and each uses its own armband number. Test
 * parallelisation is off for the assembly, so events and devices from one test do not interleave
 * with another.
 */
using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using SelneTor.MyoArmbandAPI.Manager;
using SelneTor.MyoArmbandAPI.UWP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MyoArmbandTests
{
    public class LibraryTests
    {
        // Runs in a fresh application domain, where the manager has not been initialised yet.
        private static void InitializeRules()
        {
            Assert.False(MyoArmbandManager.isInitialized());
            // Assert.Throws<Exception> matches only the exact Exception type, so these calls must
            // throw a plain Exception and not a subclass.
            Assert.Throws<Exception>(() => MyoArmbandManager.getDevices());
            Assert.Throws<Exception>(() => MyoArmbandManager.scanForDevices(1, result => { }));
            MyoArmbandManager.initialize(new UWPAdapter());
            Assert.True(MyoArmbandManager.isInitialized());
            // A fresh manager starts with no armbands, although the adapter has been given.
            Assert.Empty(MyoArmbandManager.getDevices());
            // A second initialize is refused even with a new adapter.
            Assert.Throws<Exception>(() => MyoArmbandManager.initialize(new UWPAdapter()));
        }

        [Fact]
        public void InitializeOnceAndRefuseCallsBefore()
        {
            // Static fields are per AppDomain, so the manager in the new domain is uninitialised
            // even after Simulation initialised it in the test domain. Reusing the current
            // SetupInformation lets the new domain load the same assemblies.
            AppDomain domain = AppDomain.CreateDomain("initialize", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack is given a static method with no captured variables, so nothing from
                // this domain needs to cross the boundary.
                domain.DoCallBack(InitializeRules);
            }
            finally
            {
                // Unloading in finally discards the domain's manager even when an assertion inside
                // it fails.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// An adapter that accepts scans only when told to and hands the rules its listener.
        /// </summary>
        private sealed class ScanAdapter : IApiAdapter
        {
            /// <summary>
            /// Initialize stores the manager's listener here, so ScanRules can raise device-found
            /// and scan-finished callbacks as the adapter would.
            /// </summary>
            public IApiListener Listener;
            public bool AcceptScans;
            public void Initialize(IApiListener listener) { Listener = listener; }
            /// <summary>
            /// Returning false makes the adapter refuse the scan, and the manager then returns
            /// false from scanForDevices.
            /// </summary>
            public bool ScanForDevices(int duration) { return AcceptScans; }
            public bool ShutDown() { return true; }
            public bool Create(ulong deviceAddress) { return true; }
            public bool Connect(string deviceId) { return true; }
            public bool Disconnect(string deviceId) { return true; }
            public bool UpdateBatteryLevel(string deviceId) { return true; }
            public bool SetModes(string deviceId, byte imuCode, byte emgCode, byte classifierCode) { return true; }
            public bool SetEmgResolution(string deviceId, byte channels) { return true; }
            public bool Vibrate(string deviceId, byte vibrationCode) { return true; }
            public bool SetSleepMode(string deviceId, byte sleepCode) { return true; }
        }

        // Runs in a fresh application domain, where the manager can take the adapter above.
        private static void ScanRules()
        {
            var adapter = new ScanAdapter();
            MyoArmbandManager.initialize(adapter);
            // This scan is refused while AcceptScans is still false.
            Assert.False(MyoArmbandManager.scanForDevices(1, result => { }));
            // Once scans are accepted, the next scan must succeed, so a refused scan must not
            // leave the manager treating a scan as running.
            adapter.AcceptScans = true;
            var found = new List<string>();
            bool nextStarted = false, nextFinished = false;
            // The first scan's finished callback starts a second scan, so the manager must already
            // accept a new scan when that callback runs.
            Assert.True(MyoArmbandManager.scanForDevices(1, result => { }, () =>
                nextStarted = MyoArmbandManager.scanForDevices(1, result => found.Add(result.DeviceId), () => nextFinished = true)));
            // Finishing the first scan runs its finished callback, which starts the second scan.
            adapter.Listener.OnDeviceScanFinished();
            // This device is reported during the second scan, so only that scan's result callback
            // records it. Address 0xa1b2 becomes DeviceId "a1b2": lowercase hex with no leading
            // zeros.
            adapter.Listener.OnDeviceFound("Myo", 0xa1b2UL);
            adapter.Listener.OnDeviceScanFinished();
            Assert.True(nextStarted);
            Assert.Equal(new[] { "a1b2" }, found);
            Assert.True(nextFinished);
        }

        [Fact]
        public void ScansRunAfterARefusedScanAndFromAFinishedCallback()
        {
            AppDomain domain = AppDomain.CreateDomain("scan", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(ScanRules);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ScanFindsEachArmbandAndRefusesASecondScan()
        {
            var found = new List<DeviceScanResult>();
            bool finished = false;
            // WaitUntil retries until the manager accepts the scan, within its 30-second limit.
            // The lock is needed because result callbacks may run on another thread.
            Simulation.WaitUntil(() => MyoArmbandManager.scanForDevices(1, result => { lock (found) found.Add(result); }, () => finished = true));
            // A second scan is refused while the first is still running.
            Assert.False(MyoArmbandManager.scanForDevices(1, result => { }));
            Simulation.WaitUntil(() => finished);
            lock (found)
            {
                DeviceScanResult result = found.First(r => r.DeviceName == "Myo 3");
                // Address(3) is 0xa00000000000 + 3, so the id is "a00000000003".
                Assert.Equal("a00000000003", result.DeviceId);
                // Only distinct addresses are counted, so a device reported twice still counts
                // once, and all 10 simulated armbands must appear.
                Assert.Equal(Simulation.ArmbandCount, found.Select(r => r.DeviceAddress).Distinct().Count());
            }
            // Creating an armband from a scan result and from its name and id returns the same
            // cached instance.
            Assert.Same(MyoArmbandManager.createArmband(found[0]), MyoArmbandManager.createArmband(found[0].DeviceName, found[0].DeviceId));
        }

        [Fact]
        public void CreateArmbandsByHexIdAndAddress()
        {
            MyoArmband byAddress = MyoArmbandManager.createArmband("Hex", 0xa1b2UL);
            Assert.Equal("a1b2", byAddress.DeviceId);
            // Upper-case hex resolves to the same armband, so id parsing ignores case.
            Assert.Same(byAddress, MyoArmbandManager.createArmband("Hex", "A1B2"));
            // A created armband is registered in the manager's device list without connecting.
            Assert.Contains(byAddress, MyoArmbandManager.getDevices());
            // An id that is not hex is rejected with FormatException.
            Assert.Throws<FormatException>(() => MyoArmbandManager.createArmband("Hex", "not hex"));
        }

        [Fact]
        public void ConnectAndDisconnectReportEachState()
        {
            MyoArmband armband = Simulation.Create(1);
            var states = new List<EConnectionState>();
            // State events can arrive on another thread, hence the lock.
            armband.OnConnectionStateChanged += state => { lock (states) states.Add(state); };
            Assert.True(armband.Connect());
            // Connect is refused while the armband is already connecting or connected.
            Assert.False(armband.Connect());
            Simulation.WaitUntil(() => armband.ConnectionState == EConnectionState.Connected);
            Assert.True(armband.Disconnect());
            // Distinct keeps the first-seen order and allows a state to be reported more than
            // once.
            Assert.Equal("Connecting,Connected,Disconnected", string.Join(",", states.Distinct()));
            // Disconnect must reach the simulated device, not only change the armband's state.
            Assert.False(Simulation.Device(1).IsConnected);

            // The armband drops the link itself.
            Simulation.Connected(1);
            // A link dropped by the device side must also be reported as Disconnected.
            Simulation.Device(1).DropConnection();
            Simulation.WaitUntil(() => armband.ConnectionState == EConnectionState.Disconnected);

            // 0xbad0 is not one of the simulated addresses 0xa00000000001 to 0xa0000000000a, so
            // connecting ends in Failed.
            MyoArmband absent = MyoArmbandManager.createArmband("Absent", 0xbad0UL);
            absent.Connect();
            Simulation.WaitUntil(() => absent.ConnectionState == EConnectionState.Failed);
        }

        [Fact]
        public void ModesReachTheDevice()
        {
            MyoArmband armband = Simulation.Connected(2);
            armband.ImuMode = EImuMode.Raw;
            armband.EmgMode = EEmgMode.Filtered;
            armband.ClassifierMode = EClassifierMode.Enabled;
            // Only the classifier mode, set last, is waited for. The device's IMU and EMG modes
            // are then checked directly.
            Simulation.WaitUntil(() => Simulation.Device(2).ClassifierMode == 1);
            // The expected device codes are 4 for EImuMode.Raw and 2 for EEmgMode.Filtered.
            Assert.Equal(4, Simulation.Device(2).ImuMode);
            Assert.Equal(2, Simulation.Device(2).EmgMode);
            armband.EmgResolution = EEmgResolution.x6;
            Assert.Equal(EEmgResolution.x6, armband.EmgResolution);
            EmgDataSample[] set = null;
            armband.OnEmgDataReceived += samples => set = samples;
            // At x6 resolution, each emitted EMG set holds six samples.
            Simulation.WaitUntil(() => set != null && set.Length == 6);
            armband.Disconnect();
        }

        [Fact]
        public void CommandsAreRefusedWhenNotConnected()
        {
            MyoArmband armband = MyoArmbandManager.createArmband("Refused", 0xdeadUL);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Refusals are reported on the console, so output is captured to check for the
            // message.
            Console.SetOut(log);
            try
            {
                // Setting a mode while disconnected is refused, and the property stays Disabled,
                // as checked below.
                armband.EmgMode = EEmgMode.Raw;
                Assert.False(armband.Vibrate(EVibrationMode.Long));
                Assert.False(armband.SetSleepMode(ESleepMode.NeverSleep));
                Assert.False(armband.UpdateBatteryLevel());
                Assert.False(armband.Disconnect());
            }
            finally
            {
                // Restoring the console in finally keeps later tests writing to the real output.
                Console.SetOut(console);
            }
            Assert.Equal(EEmgMode.Disabled, armband.EmgMode);
            Assert.Contains("Not Connected!", log.ToString());
        }

        [Fact]
        public void ImuDataArrivesScaled()
        {
            MyoArmband armband = Simulation.Connected(4);
            UnityEngine.Vector3? accelerometer = null;
            armband.OnImuDataReceived += (orientation, accel, gyro) => accelerometer = accel;
            armband.ImuMode = EImuMode.Filtered;
            Simulation.WaitUntil(() => accelerometer != null);
            Assert.Equal(1f, accelerometer.Value.z);
            Assert.Equal(57.25f, armband.ImuData.Gyroscope.z);
            UnityEngine.Quaternion turn = armband.ImuData.Orientation;
            // For a unit quaternion, w² + z² near 1 means x and y are near 0, so the simulated
            // orientation is a turn about z only.
            Assert.InRange(turn.w * turn.w + turn.z * turn.z, 0.99f, 1.01f);
            armband.Disconnect();

            // Raw counts: orientation by 16384 with w last, accelerometer by 2048, gyroscope by 16.
            MyoArmband rules = MyoArmbandManager.createArmband("Imu", 0x1a1UL);
            // The arguments after the id are w=8192, x=16384, y=0, z=-4096, then acceleration
            // 4096, 0, -2048, then gyro 160, 0, 8. The armband is never connected, so listener
            // data updates ImuData directly.
            Simulation.Listener.OnIMUDataReceived(rules.DeviceId, 8192, 16384, 0, -4096, 4096, 0, -2048, 160, 0, 8);
            // Each value is divided by 16384: x=1, y=0, z=-0.25, w=0.5.
            Assert.Equal(new UnityEngine.Quaternion(1f, 0f, -0.25f, 0.5f), rules.ImuData.Orientation);
            // Each value is divided by 2048: 2, 0, -1.
            Assert.Equal(new UnityEngine.Vector3(2f, 0f, -1f), rules.ImuData.Accelerometer);
            // Each value is divided by 16: 10, 0, 0.5.
            Assert.Equal(new UnityEngine.Vector3(10f, 0f, 0.5f), rules.ImuData.Gyroscope);
        }

        [Fact]
        public void EmgDataArrivesInSetsOfTheStreamedSamples()
        {
            MyoArmband armband = Simulation.Connected(5);
            var sets = new List<EmgDataSample[]>();
            armband.OnEmgDataReceived += samples => { lock (sets) sets.Add(samples); };
            armband.EmgMode = EEmgMode.Raw;
            // The lock is needed because sets arrive on another thread.
            Simulation.WaitUntil(() => sets.Count >= 3);
            armband.Disconnect();
            lock (sets)
            {
                sbyte[][] samples = sets.SelectMany(set => set.Select(sample => sample.get())).ToArray();
                // At the default resolution, each set holds two samples.
                Assert.All(sets, set => Assert.Equal(2, set.Length));
                for (int i = 1; i < samples.Length; i++)
                {
                    // Each sample is one file line, so its channels count up by one from the
                    // channel 0 value.
                    Assert.Equal(new sbyte[] { 0, 1, 2, 3, 4, 5, 6, 7 }, samples[i].Select(v => (sbyte)(v - samples[i][0])));
                    // Samples follow the file lines in order and wrap around. For example, -50
                    // gives (1)%100-50 = -49, and 49 gives 100%100-50 = -50. Since the value is at
                    // least -50, the left side of % is never negative.
                    Assert.Equal((samples[i - 1][0] + 51) % Simulation.EmgFileLines - 50, samples[i][0]);
                }
            }
        }

        [Fact]
        public void EmgBufferingFollowsTheResolution()
        {
            MyoArmband armband = Simulation.Connected(6);
            var sets = new List<EmgDataSample[]>();
            armband.OnEmgDataReceived += samples => { lock (sets) sets.Add(samples); };
            // first holds 0..15 and second holds -16..-1, so each packet holds two 8-channel
            // samples.
            sbyte[] first = Enumerable.Range(0, 16).Select(v => (sbyte)v).ToArray();
            sbyte[] second = Enumerable.Range(-16, 16).Select(v => (sbyte)v).ToArray();

            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 1, first);
            // At the default resolution, a packet on channel 1 produces no set.
            Assert.Empty(sets);
            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 0, first);
            // A channel 0 packet produces one set, split into two samples of 8.
            Assert.Equal(new[] { first.Take(8), first.Skip(8) }, sets[0].Select(s => s.get()));

            armband.EmgResolution = EEmgResolution.x4;
            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 0, second);
            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 0, first);
            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 2, second);
            // Under x4, the two channel 0 packets and the channel 2 packet have not yet produced a
            // set.
            Assert.Single(sets);
            Simulation.Listener.OnEMGDataReceived(armband.DeviceId, 1, second);
            // The channel 1 packet completes the x4 set, which follows the latest channel 0 packet
            // (first) with second.
            Assert.Equal(new[] { first.Take(8), first.Skip(8), second.Take(8), second.Skip(8) }, sets[1].Select(s => s.get()));
            // EmgData holds the last emitted set instance itself.
            Assert.Same(sets[1], armband.EmgData);

            // Streamed x4 sets come from channel 1, so they show that the device took the change.
            armband.EmgMode = EEmgMode.Raw;
            Simulation.WaitUntil(() => { lock (sets) return sets.Count > 2; });
            armband.Disconnect();
        }

        [Fact]
        public void ClassifierEventsAndPosesArrive()
        {
            MyoArmband armband = Simulation.Connected(7);
            var events = new List<ClassifierEvent>();
            armband.OnClassifierEventReceived += evt => { lock (events) events.Add(evt); };
            armband.ClassifierMode = EClassifierMode.Enabled;
            // The lock is needed because events arrive on another thread. The first two events
            // must be ArmSynced and then Pose.
            Simulation.WaitUntil(() => events.Count >= 2);
            armband.Disconnect();
            Assert.Equal(EClassifierEventType.ArmSynced, events[0].EventType);
            Assert.Equal(EClassifierEventType.Pose, events[1].EventType);
            // ClassifierPose follows the pose of the latest event.
            Assert.Equal(events.Last().Pose, armband.ClassifierPose);
        }

        /// <summary>
        /// Event code 1 means ArmSynced, 3 means Pose and 6 means SyncFailed, and other codes are
        /// Unknown. Pose 0 means Rest and 4 means FingersSpread, and an out-of-range value such as
        /// 0xffff is Unknown. The pose code is ignored for events other than Pose.
        /// </summary>
        [Theory]
        [InlineData(1, 0, EClassifierEventType.ArmSynced, EClassifierPose.Unknown)]
        [InlineData(3, 0, EClassifierEventType.Pose, EClassifierPose.Rest)]
        [InlineData(3, 4, EClassifierEventType.Pose, EClassifierPose.FingersSpread)]
        [InlineData(3, 0xffff, EClassifierEventType.Pose, EClassifierPose.Unknown)]
        [InlineData(6, 2, EClassifierEventType.SyncFailed, EClassifierPose.Unknown)]
        [InlineData(0, 1, EClassifierEventType.Unknown, EClassifierPose.Unknown)]
        public void ClassifierCodesMapToEventsAndPoses(int eventType, int pose, EClassifierEventType expectedType, EClassifierPose expectedPose)
        {
            MyoArmband armband = MyoArmbandManager.createArmband("Classifier", 0xc1UL);
            ClassifierEvent received = null;
            var poses = new List<EClassifierPose>();
            armband.OnClassifierEventReceived += evt => received = evt;
            armband.OnClassifierPoseChanged += p => poses.Add(p);
            // The listener call is handled synchronously, so the results are checked right after
            // it.
            Simulation.Listener.OnClassifierEventReceived(armband.DeviceId, eventType, pose);
            Assert.Equal(expectedType, received.EventType);
            Assert.Equal(expectedPose, received.Pose);
            // OnClassifierPoseChanged fires once, and only for Pose events.
            Assert.Equal(expectedType == EClassifierEventType.Pose ? expectedPose.ToString() : "", string.Join(",", poses));
        }

        [Fact]
        public void VibrateSleepAndBatteryReachTheDevice()
        {
            MyoArmband armband = Simulation.Connected(8);
            // The simulated battery level is set before the update request, so the reported value
            // can be matched.
            Simulation.Device(8).BatteryLevel = 57;
            int reported = -1;
            armband.OnBatteryLevelUpdated += level => reported = level;
            Assert.True(armband.Vibrate(EVibrationMode.Medium));
            Assert.True(armband.SetSleepMode(ESleepMode.NeverSleep));
            Assert.True(armband.UpdateBatteryLevel());
            Simulation.WaitUntil(() => reported == 57 && Simulation.Device(8).SleepMode == 1);
            Assert.Equal(57, armband.BatteryLevel);
            // EVibrationMode.Medium reaches the device as code 2, and ESleepMode.NeverSleep was
            // checked above as code 1.
            Assert.Equal(2, Simulation.Device(8).LastVibration);
        }

        [Fact]
        public void ShutDownDisconnectsConnectedArmbands()
        {
            // Armband 8 is reused, and Connected skips connecting if it is still connected.
            MyoArmband armband = Simulation.Connected(8);
            Assert.True(MyoArmbandManager.shutDown());
            // Shutdown sets Disconnected before it returns, since the state is checked at once.
            Assert.Equal(EConnectionState.Disconnected, armband.ConnectionState);
            Assert.False(Simulation.Device(8).IsConnected);
        }

        [Fact]
        public void ListenerCallsForUnknownArmbandsThrow()
        {
            // A listener call for an id the manager has never created throws a plain Exception.
            Assert.Throws<Exception>(() => Simulation.Listener.OnBatteryLevelUpdated("ffff0000", 50));
        }
    }
}
