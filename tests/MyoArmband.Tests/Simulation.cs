using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using SelneTor.MyoArmbandAPI.Manager;
using SelneTor.MyoArmbandAPI.UWP;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Windows.Devices.Bluetooth.Simulation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyoArmbandTests
{
    /// <summary>
    /// Sets the simulated armbands up once per process and initialises the manager with the real
    /// UWPAdapter, as the visualizer's Program does. Each test takes its own armband.
    /// </summary>
    static class Simulation
    {
        public const int ArmbandCount = 10;
        public const int EmgFileLines = 100;

        static Simulation()
        {
            Environment.SetEnvironmentVariable("MYO_SIM_ARMBANDS",
                string.Join(";", Enumerable.Range(1, ArmbandCount).Select(i => "Myo " + i + "=" + Address(i).ToString("x"))));
            // Line k holds k-50 on channel 0 and one more on each following channel.
            string emgFile = Path.Combine(Path.GetTempPath(), "myo-tests-emg.txt");
            File.WriteAllLines(emgFile, Enumerable.Range(0, EmgFileLines).Select(k => string.Join(";", Enumerable.Range(k - 50, 8))));
            Environment.SetEnvironmentVariable("MYO_SIM_EMG_FILE", emgFile);
            if (!MyoArmbandManager.isInitialized())
            {
                MyoArmbandManager.initialize(new UWPAdapter());
            }
        }

        public static ulong Address(int armband)
        {
            return 0xa00000000000UL + (ulong)armband;
        }

        public static SimulatedArmband Device(int armband)
        {
            return SimulatedArmband.Find(Address(armband));
        }

        public static MyoArmband Create(int armband)
        {
            return MyoArmbandManager.createArmband("Myo " + armband, Address(armband));
        }

        public static MyoArmband Connected(int armband)
        {
            MyoArmband myoArmband = Create(armband);
            if (myoArmband.ConnectionState != EConnectionState.Connected)
            {
                Assert.True(myoArmband.Connect());
                WaitUntil(() => myoArmband.ConnectionState == EConnectionState.Connected);
            }
            return myoArmband;
        }

        /// <summary>
        /// The manager as the adapter sees it, to hand the rules exact listener calls.
        /// </summary>
        public static IApiListener Listener
        {
            get { return (IApiListener)typeof(MyoArmbandManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting");
                Thread.Sleep(20);
            }
        }
    }
}
