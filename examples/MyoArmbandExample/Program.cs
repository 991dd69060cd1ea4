/*
 * Scans for two seconds through the UWP adapter and connects the first armband reported. It turns
 * on filtered IMU, raw EMG and the pose classifier, and prints a sample of what arrives for three
 * seconds before disconnecting and shutting the manager down. Afterwards it publishes a
 * WinTCPAdapterProxy on a loopback TCP channel and gets a remoting reference to it by URL. It
 * calls that reference once, so the relayed state is printed by the handler attached in this
 * process.
 */
using SelneTor.MyoArmbandAPI.Armband;
using SelneTor.MyoArmbandAPI.Manager;
using SelneTor.MyoArmbandAPI.Shared;
using SelneTor.MyoArmbandAPI.UWP;
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace MyoArmbandExample
{
    /// <summary>
    /// Connects the first armband found, streams its data for a few seconds, then relays one
    /// callback through a WinTCPAdapterProxy over a remoting channel on the loopback address.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            MyoArmbandManager.initialize(new UWPAdapter());

            DeviceScanResult found = null;
            bool finished = false;
            // The first callback keeps only the first result found. The other callback sets
            // finished, which the loop below polls every 100 ms.
            MyoArmbandManager.scanForDevices(2, result => found = found ?? result, () => finished = true);
            while (!finished)
                Thread.Sleep(100);
            if (found == null)
            {
                Console.WriteLine("No armband found.");
                return;
            }

            MyoArmband armband = MyoArmbandManager.createArmband(found);
            int imuCount = 0, emgCount = 0;
            armband.OnConnectionStateChanged += state => Console.WriteLine("Connection: " + state);
            armband.OnBatteryLevelUpdated += level => Console.WriteLine("Battery: " + level + "%");
            armband.OnImuDataReceived += (orientation, accelerometer, gyroscope) =>
            {
                // Prints the first frame and then every 25th one, at counts 0, 25, 50 and so on.
                if (imuCount++ % 25 == 0)
                    Console.WriteLine("IMU: orientation " + orientation + " accelerometer " + accelerometer + " gyroscope " + gyroscope);
            };
            armband.OnEmgDataReceived += samples =>
            {
                if (emgCount++ % 25 == 0)
                    Console.WriteLine("EMG: " + string.Join(" | ", samples.Select(sample => string.Join(";", sample.get()))));
            };
            armband.OnClassifierEventReceived += evt => Console.WriteLine("Classifier: " + evt.EventType + " " + evt.Pose);

            armband.Connect();
            while (armband.ConnectionState == EConnectionState.Connecting)
                Thread.Sleep(100);
            // If the state is anything other than Connected once Connecting ends, as after a
            // failed attempt, the program ends here.
            if (armband.ConnectionState != EConnectionState.Connected)
                return;

            armband.ImuMode = EImuMode.Filtered;
            armband.EmgMode = EEmgMode.Raw;
            armband.ClassifierMode = EClassifierMode.Enabled;
            armband.Vibrate(EVibrationMode.Short);
            armband.UpdateBatteryLevel();
            Thread.Sleep(3000);

            armband.Disconnect();
            MyoArmbandManager.shutDown();

            // The subscriber's proxy is published on a loopback channel; the bridge side calls it
            // through a remoting reference.
            var channel = new TcpChannel(new Hashtable { ["port"] = 0, ["bindTo"] = "127.0.0.1", ["machineName"] = "127.0.0.1" }, null, null);
            ChannelServices.RegisterChannel(channel, false);
            var proxy = new WinTCPAdapterProxy();
            proxy.ConnectionStateChanged += (deviceId, connectionState) => Console.WriteLine("Relayed: device " + deviceId + " state " + connectionState);
            RemotingServices.Marshal(proxy, "proxy");
            var remote = (WinTCPAdapterProxy)Activator.GetObject(typeof(WinTCPAdapterProxy), channel.GetUrlsForUri("proxy")[0]);
            // The call goes through the channel to the published proxy and passes the state after
            // Disconnect as an int.
            remote.OnConnectionStateChanged(armband.DeviceId, (int)armband.ConnectionState);
            ChannelServices.UnregisterChannel(channel);
        }
    }
}
