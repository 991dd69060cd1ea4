/*
 * Acts as a process-wide singleton between the caller and a hardware adapter. The caller
 * initializes it once with an IApiAdapter, which receives this object as its listener; the other
 * static calls throw until then. Scans pass hits to per-scan callbacks. createArmband registers
 * armbands in a dictionary keyed by lowercase hex id. The adapter's listener callbacks look up
 * that dictionary, scale raw motion values, and forward motion, muscle-signal, battery, connection
 * and gesture updates to the matching MyoArmband.
 */
using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelneTor.MyoArmbandAPI.Manager
{
    public class MyoArmbandManager : IApiListener
    {
        /// <summary>
        /// Raw integer readings are divided by these to get floats; for example an orientation
        /// component of 8192 becomes 0.5 and a gyroscope reading of 160 becomes 10.
        /// </summary>
        private const float MYOHW_ORIENTATION_SCALE = 16384.0f;
        private const float MYOHW_ACCELEROMETER_SCALE = 2048.0f;
        private const float MYOHW_GYROSCOPE_SCALE = 16.0f;

        /// <summary>
        /// Assigned only in initialize; shutDown leaves it set, so a later initialize still throws.
        /// </summary>
        private static MyoArmbandManager instance = null;
        private static System.Object lockObject = new System.Object();


        private IApiAdapter apiAdapter;
        /// <summary>
        /// True from a started scan until the adapter reports OnDeviceScanFinished; it blocks
        /// overlapping scans.
        /// </summary>
        private bool scanning;

        private DeviceFoundCallback deviceFoundCallback;
        private DeviceScanFinishedCallback deviceScanFinishedCallback;

        /// <summary>
        /// Keyed by DeviceId, the lowercase hex address; listener callbacks need the adapter's
        /// deviceId in this exact form, since lookups are case-sensitive.
        /// </summary>
        private Dictionary<string, Armband.MyoArmband> armbands = new Dictionary<string, Armband.MyoArmband>();

        private MyoArmbandManager(IApiAdapter apiAdapter)
        {
            this.apiAdapter = apiAdapter;
            // The adapter gets this listener before any scan or armband call can reach it.
            this.apiAdapter.Initialize(this);
        }

        #region Public Static Methods
        /// <summary>
        /// All public calls except initialize and isInitialized go through this and throw if
        /// initialize hasn't run.
        /// </summary>
        private static MyoArmbandManager getInstance()
        {
            if (instance == null)
            {
                throw new Exception("MYOArmbandManager not initialized!");
            }
            return instance;
        }

        public static void initialize(IApiAdapter apiAdapter)
        {
            // The lock makes the null check and the assignment one step, so two threads can't both
            // create an instance.
            lock (lockObject)
            {
                if (instance != null)
                {
                    throw new Exception("MYOArmbandManager already initialized!");
                }
                instance = new MyoArmbandManager(apiAdapter);
            }
        }

        public static bool isInitialized()
        {
            lock (lockObject)
            {
                return instance != null;
            }
        }

        public static bool scanForDevices(int durationInSeconds, DeviceFoundCallback foundCallback)
        {
            return scanForDevices(durationInSeconds, foundCallback, null);
        }

        public static bool scanForDevices(int durationInSeconds, DeviceFoundCallback foundCallback, DeviceScanFinishedCallback finishedCallback)
        {
            MyoArmbandManager instance = getInstance();

            // A second scan while one runs is refused with a warning, and its callbacks are not
            // installed.
            if(instance.scanning)
            {
                MessageLogHandler.warn("Scan alreay started!");
                return false;
            }
            // Callbacks are stored before the adapter call so that hits reported through the
            // listener during the scan reach them.
            instance.scanning = true;
            instance.deviceFoundCallback = foundCallback;
            instance.deviceScanFinishedCallback = finishedCallback;
            // A scan the adapter refuses reports no finish, so the flag is cleared here.
            bool started = instance.apiAdapter.ScanForDevices(durationInSeconds);
            if (!started)
            {
                instance.scanning = false;
            }
            return started;
        }

        public static MyoArmband createArmband(DeviceScanResult scanResult)
        {
            return createArmband(scanResult.DeviceName, scanResult.DeviceAddress);
        }

        public static MyoArmband createArmband(string deviceName, string deviceId)
        {
            // Parses the id as hex, so "a1b2" becomes 0xA1B2 and round-trips with DeviceId; text
            // that isn't hex throws FormatException.
            var deviceAddress = ulong.Parse(deviceId, NumberStyles.HexNumber);
            return createArmband(deviceName, deviceAddress);
        }

        public static MyoArmband createArmband(string deviceName, ulong deviceAddress)
        {
            MyoArmbandManager instance = getInstance();

            string deviceId = deviceAddress.ToString("x").Replace("\0", string.Empty);

            // Asking twice for the same address returns the first armband, so the adapter's Create
            // runs once per address.
            if(instance.armbands.ContainsKey(deviceId))
            {
                MessageLogHandler.warn("Armband for address '" + deviceId + "' already exists. Returning existing armband instead of creating a new one!");
                return instance.armbands[deviceId];
            }

            var newArmband = new MyoArmband(instance, deviceName, deviceAddress);
            instance.armbands.Add(newArmband.DeviceId, newArmband);
            return newArmband;
        }

        public static MyoArmband[] getDevices()
        {
            MyoArmbandManager instance = getInstance();

            // Returns a snapshot array; later createArmband calls don't change it.
            MyoArmband[] devices = new MyoArmband[instance.armbands.Count];
            instance.armbands.Values.CopyTo(devices, 0);

            return devices;
        }

        public static bool shutDown()
        {
            MyoArmbandManager instance = getInstance();

            // Only Connected or Connecting armbands are disconnected; exceptions are swallowed so
            // one failure doesn't stop the rest or the adapter shutdown.
            foreach (var val in instance.armbands.Values)
            {
                if (val.ConnectionState == EConnectionState.Connected || val.ConnectionState == EConnectionState.Connecting)
                {
                    try
                    {
                        val.Disconnect();
                    }
                    catch (System.Exception)
                    {

                    }
                }
            }

            instance.apiAdapter.ShutDown();

            return true;
        }
        #endregion


        #region Internal Methods
        /// <summary>
        /// Lets MyoArmband send its commands through the same adapter.
        /// </summary>
        public IApiAdapter GetApiAdapter()
        {
            return this.apiAdapter;
        }
        #endregion

        #region IApiListener implementation for C#
        void IApiListener.OnDeviceFound(string deviceName, ulong deviceAddress)
        {
            try
            {
                // Null characters are stripped from the name before the caller sees it; exceptions
                // from the callback are logged rather than passed back to the adapter.
                deviceName = deviceName.Replace("\0", string.Empty);
                this.deviceFoundCallback?.Invoke(new DeviceScanResult(deviceName, deviceAddress));
            } 
            catch (Exception ex)
            {
                MessageLogHandler.error(ex);
            }
        }

        void IApiListener.OnDeviceScanFinished()
        {
            // The flag and callbacks are cleared before invoking, so the finished callback can
            // start the next scan with its own callbacks and a late hit from this scan goes nowhere.
            this.scanning = false;
            DeviceScanFinishedCallback finishedCallback = this.deviceScanFinishedCallback;
            this.deviceFoundCallback = null;
            this.deviceScanFinishedCallback = null;
            finishedCallback?.Invoke();
        }

        void IApiListener.OnBatteryLevelUpdated(string deviceId, int batteryLevel)
        {
            MyoArmband targetArmband = null;
            if (!this.armbands.TryGetValue(deviceId, out targetArmband))
            {
                // An id with no armband made through createArmband throws back into the adapter.
                throw new Exception("Invalid deviceId");
            }
            targetArmband.UpdateBatteryLevel(batteryLevel);
        }

        void IApiListener.OnConnectionStateChanged(string deviceId, int connectionState)
        {
            MyoArmband targetArmband = null;
            if (!this.armbands.TryGetValue(deviceId, out targetArmband))
            {
                throw new Exception("Invalid deviceId");
            }
            // The integer is cast straight to EConnectionState, so the adapter must use its order:
            // 0 Disconnected, 1 Connecting, 2 Connected, 3 Failed.
            targetArmband.UpdateConnectionState((EConnectionState)connectionState);
        }

        void IApiListener.OnIMUDataReceived(string deviceId, int w, int x, int y, int z, int ax, int ay, int az, int gx, int gy, int gz)
        {
            MyoArmband targetArmband = null;
            if (!this.armbands.TryGetValue(deviceId, out targetArmband))
            {
                throw new Exception("Invalid deviceId");
            }

            // Unity's Quaternion takes w last while the adapter passes it first; each part is
            // scaled, so 16384 maps to 1.0.
            var orientation = new UnityEngine.Quaternion(x / MYOHW_ORIENTATION_SCALE,
                                                        y / MYOHW_ORIENTATION_SCALE,
                                                        z / MYOHW_ORIENTATION_SCALE,
                                                        w / MYOHW_ORIENTATION_SCALE);
            // Accelerometer counts divide by 2048, so 4096 yields 2.0; gyroscope counts divide by
            // 16.
            var accel = new UnityEngine.Vector3(ax / MYOHW_ACCELEROMETER_SCALE,
                                                ay / MYOHW_ACCELEROMETER_SCALE,
                                                az / MYOHW_ACCELEROMETER_SCALE);
            var gyro = new UnityEngine.Vector3(gx / MYOHW_GYROSCOPE_SCALE,
                                                gy / MYOHW_GYROSCOPE_SCALE,
                                                gz / MYOHW_GYROSCOPE_SCALE);

            targetArmband.ReceiveImuData(orientation, accel, gyro);
        }

        void IApiListener.OnEMGDataReceived(string deviceId, int channel, sbyte[] data)
        {
            MyoArmband targetArmband = null;
            if (!this.armbands.TryGetValue(deviceId, out targetArmband))
            {
                throw new Exception("Invalid deviceId");
            }
            targetArmband.ReceiveEmgData(channel, data);
        }

        void IApiListener.OnClassifierEventReceived(string deviceId, int eventType, int pose)
        {
            MyoArmband targetArmband = null;
            if (!this.armbands.TryGetValue(deviceId, out targetArmband))
            {
                throw new Exception("Invalid deviceId");
            }

            // Codes 1 to 6 map to the named types; any other code, including 0, gives Unknown.
            EClassifierEventType type = EClassifierEventType.Unknown;
            switch (eventType)
            {
                case 1: type = EClassifierEventType.ArmSynced; break;
                case 2: type = EClassifierEventType.ArmUnsynced; break;
                case 3: type = EClassifierEventType.Pose; break;
                case 4: type = EClassifierEventType.Unlocked; break;
                case 5: type = EClassifierEventType.Locked; break;
                case 6: type = EClassifierEventType.SyncFailed; break;
            }

            EClassifierPose classifierPose = EClassifierPose.Unknown;
            // A pose is only read for Pose events and stays Unknown for others; pose codes 0 to 5
            // map to Rest through DoubleTap, anything else to Unknown.
            if (type == EClassifierEventType.Pose)
            {
                switch (pose)
                {
                    case 0: classifierPose = EClassifierPose.Rest; break;
                    case 1: classifierPose = EClassifierPose.Fist; break;
                    case 2: classifierPose = EClassifierPose.WaveIn; break;
                    case 3: classifierPose = EClassifierPose.WaveOut; break;
                    case 4: classifierPose = EClassifierPose.FingersSpread; break;
                    case 5: classifierPose = EClassifierPose.DoubleTap; break;
                }
            }

            targetArmband.ReceiveClassifierEvent(new ClassifierEvent(type, classifierPose));
        }
        #endregion
    }

}
