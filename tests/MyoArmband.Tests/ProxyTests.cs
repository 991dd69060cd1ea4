/*
 * Checks that WinTCPAdapterProxy turns each of its On… listener calls into the matching event with
 * the same arguments. It also checks that a call made from another AppDomain runs the handler in
 * the domain that created the proxy. Each handler appends its arguments to one string, so a single
 * comparison checks both the order of calls and their values.
 */
using SelneTor.MyoArmbandAPI.Shared;
using System;
using Xunit;

namespace MyoArmbandTests
{
    public class ProxyTests
    {
        [Fact]
        public void EachOnCallRaisesItsEvent()
        {
            var proxy = new WinTCPAdapterProxy();
            string calls = "";
            // The event is named DeciceFound, as the proxy declares it.
            proxy.DeciceFound += (name, address) => calls += name + address;
            proxy.DeviceScanFinished += () => calls += ";finished";
            proxy.ConnectionStateChanged += (id, state) => calls += ";" + id + state;
            proxy.BatteryLevelUpdated += (id, level) => calls += ";" + id + level;
            proxy.IMUDataReceived += (id, w, x, y, z, ax, ay, az, gx, gy, gz) => calls += ";" + id + w + x + y + z + ax + ay + az + gx + gy + gz;
            proxy.EMGDataReceived += (id, channel, data) => calls += ";" + id + channel + data[1];
            proxy.ClassifierEventReceived += (id, type, pose) => calls += ";" + id + type + pose;
            proxy.OnDeviceFound("Myo", 10);
            proxy.OnDeviceScanFinished();
            proxy.OnConnectionStateChanged("a", 2);
            proxy.OnBatteryLevelUpdated("b", 80);
            proxy.OnIMUDataReceived("c", 0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
            proxy.OnEMGDataReceived("d", 3, new sbyte[] { 0, -7 });
            proxy.OnClassifierEventReceived("e", 3, 1);
            // Each part matches one call in order. For example, "d3-7" is the id, channel 3 and
            // data[1] = -7.
            Assert.Equal("Myo10;finished;a2;b80;c0123456789;d3-7;e31", calls);
        }

        // Runs in another application domain and calls the proxy through its remoting reference.
        private static void CallFromOtherDomain()
        {
            // The proxy comes from the creating domain's SetData, so this call goes through its
            // remoting reference.
            var proxy = (WinTCPAdapterProxy)AppDomain.CurrentDomain.GetData("proxy");
            proxy.OnEMGDataReceived("a1b2", 2, new sbyte[] { -5, 9 });
        }

        [Fact]
        public void RelaysCallsAcrossARemotingBoundary()
        {
            var proxy = new WinTCPAdapterProxy();
            string received = null;
            int domain = 0;
            proxy.EMGDataReceived += (id, channel, data) =>
            {
                received = id + ";" + channel + ";" + string.Join(",", data);
                domain = AppDomain.CurrentDomain.Id;
            };
            AppDomain other = AppDomain.CreateDomain("bridge", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The proxy is handed to the other domain before the callback runs.
                other.SetData("proxy", proxy);
                other.DoCallBack(CallFromOtherDomain);
            }
            finally
            {
                AppDomain.Unload(other);
            }
            Assert.Equal("a1b2;2;-5,9", received);
            // The handler recorded the test domain's id, so the call reached the original proxy
            // and not a copy.
            Assert.Equal(AppDomain.CurrentDomain.Id, domain);
        }
    }
}
