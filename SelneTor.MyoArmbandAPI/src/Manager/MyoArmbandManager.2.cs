/*
 * Process-wide singleton that owns the adapter, acts as its listener and keeps one armband per hex
 * device id. initialize must run first; every other static method throws until then. Scans pass
 * results to the caller's callbacks, createArmband registers armbands, and adapter callbacks are
 * routed by device id to that armband after raw integers become enums and scaled floats.
 */
using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SelneTor.MyoArmbandAPI.Manager
{
    public delegate void DeviceFoundCallback(DeviceScanResult scanResult);

    public delegate void DeviceScanFinishedCallback();

    public class MyoArmbandManager : IApiListener
    {
        /// <summary>
        /// Set once by initialize and never cleared, not even by shutDown.
        /// </summary>
        private static MyoArmbandManager instance = null;
        /// <summary>
        /// Guards initialize and isInitialized.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Divisors for raw IMU integers: raw 16384 on an orientation component, 2048 on an
        /// accelerometer axis or 16 on a gyroscope axis each become 1.0.
        /// </summary>
        private const float MYOHW_ORIENTATION_SCALE = 16384.0f;
        private const float MYOHW_ACCELEROMETER_SCALE = 2048.0f;
        private const float MYOHW_GYROSCOPE_SCALE = 16.0f;

        private IApiAdapter apiAdapter = null;

        /// <summary>
        /// Keyed by the same lowercase hex string as MyoArmband.DeviceId.
        /// </summary>
        private Dictionary<string, MyoArmband> armbands = new Dictionary<string, MyoArmband>();
        private bool scanning = false;

        /// <summary>
        /// Callbacks of the current scan, set by scanForDevices and cleared when it finishes.
        /// </summary>
        private DeviceFoundCallback deviceFoundCallback = null;
        private DeviceScanFinishedCallback deviceScanFinishedCallback = null;

        /// <summary>
        /// Hands itself to the adapter as listener; armbands reach the same adapter through
        /// GetApiAdapter.
        /// </summary>
        private MyoArmbandManager(IApiAdapter apiAdapter)
        {
            this.apiAdapter = apiAdapter;
            this.apiAdapter.Initialize(this);
        }

        static MyoArmbandManager getInstance()
        {
            if (instance == null)
            {
                throw new Exception("MYOArmbandManager not initialized!");
            }
            return instance;
        }

        /// <summary>
        /// Allowed once per process; a second call throws even after shutDown.
        /// </summary>
        public static void initialize(IApiAdapter apiAdapter)
        {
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
            bool result;
            lock (lockObject)
            {
                result = (instance != null);
            }
            return result;
        }

        /// <summary>
        /// Same as the three-argument overload with no finished callback.
        /// </summary>
        public static bool scanForDevices(int durationInSeconds, DeviceFoundCallback foundCallback)
        {
            return scanForDevices(durationInSeconds, foundCallback, null);
        }

        /// <summary>
        /// Only one scan at a time; a second call returns false and leaves the first scan's
        /// callbacks in place. The scanning flag is cleared by OnDeviceScanFinished, or here if the
        /// adapter reports failure.
        /// </summary>
        public static bool scanForDevices(int durationInSeconds, DeviceFoundCallback foundCallback, DeviceScanFinishedCallback finishedCallback)
        {
            MyoArmbandManager mgr = getInstance();
            if (mgr.scanning)
            {
                Debug.LogWarning("Scan alreay started!");
                return false;
            }

            mgr.scanning = true;
            mgr.deviceFoundCallback = foundCallback;
            mgr.deviceScanFinishedCallback = finishedCallback;
            bool started = mgr.apiAdapter.ScanForDevices(durationInSeconds);
            if (!started)
            {
                mgr.scanning = false;
            }
            return started;
        }

        public static MyoArmband createArmband(DeviceScanResult scanResult)
        {
            return createArmband(scanResult.DeviceName, scanResult.DeviceAddress);
        }

        /// <summary>
        /// deviceId must be bare hex digits as DeviceId produces; HexNumber parsing throws on a 0x
        /// prefix or other text.
        /// </summary>
        public static MyoArmband createArmband(string deviceName, string deviceId)
        {
            ulong deviceAddress = ulong.Parse(deviceId, NumberStyles.HexNumber);
            return createArmband(deviceName, deviceAddress);
        }

        /// <summary>
        /// A known address returns the existing armband and ignores the new name, so adapter Create
        /// runs once per address.
        /// </summary>
        public static MyoArmband createArmband(string deviceName, ulong deviceAddress)
        {
            MyoArmbandManager mgr = getInstance();
            string deviceId = deviceAddress.ToString("x").Replace("\0", string.Empty);
            if (mgr.armbands.ContainsKey(deviceId))
            {
                Debug.LogWarning("Armband for address '" + deviceId + "' already exists. Returning existing armband instead of creating a new one!");
                return mgr.armbands[deviceId];
            }

            MyoArmband armband = new MyoArmband(mgr, deviceName, deviceAddress);

            mgr.armbands.Add(armband.DeviceId, armband);

            return armband;
        }

        /// <summary>
        /// Returns a copy, so later createArmband calls do not change an array already handed out.
        /// </summary>
        public static MyoArmband[] getDevices()
        {
            MyoArmbandManager mgr = getInstance();

            MyoArmband[] result = new MyoArmband[mgr.armbands.Count];
            mgr.armbands.Values.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Disconnect exceptions are swallowed so the adapter shutdown still runs; armbands stay
        /// registered and the result is true whatever the adapter returns.
        /// </summary>
        public static bool shutDown()
        {
            MyoArmbandManager mgr = getInstance();

            foreach (MyoArmband armband in mgr.armbands.Values)
            {
                if(armband.ConnectionState == EConnectionState.Connected || armband.ConnectionState == EConnectionState.Connecting)
                {
                    try
                    {
                        armband.Disconnect();
                    }
                    catch (Exception)
                    { }
                }
            }

            mgr.apiAdapter.ShutDown();
            return true;
        }

        public IApiAdapter GetApiAdapter()
        {
            return apiAdapter;
        }

        /// <summary>
        /// Results arriving with no scan callback are dropped; any exception, including one from
        /// the caller's callback, is logged by message only.
        /// </summary>
        void IApiListener.OnDeviceFound(string deviceName, ulong deviceAddress)
        {
            try
            {
                deviceName = deviceName.Replace("\0", string.Empty);
                
                if (deviceFoundCallback != null)
                {
                    deviceFoundCallback(new DeviceScanResult(deviceName, deviceAddress));
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
        }

        void IApiListener.OnDeviceScanFinished()
        {
            // The flag and callbacks are cleared before the finished callback runs, so that
            // callback may start a new scan with its own callbacks.
            scanning = false;
            DeviceScanFinishedCallback finishedCallback = deviceScanFinishedCallback;
            deviceFoundCallback = null;
            deviceScanFinishedCallback = null;
            if (finishedCallback != null)
            {
                finishedCallback();
            }
        }

        /// <summary>
        /// These listener methods throw for an id with no armband, such as one never passed to
        /// createArmband.
        /// </summary>
        void IApiListener.OnBatteryLevelUpdated(string deviceId, int batteryLevel)
        {
            MyoArmband armband;
            if (!armbands.TryGetValue(deviceId, out armband))
            {
                throw new Exception("Invalid deviceId");
            }
            armband.updateBatteryLevel(batteryLevel);
        }

        void IApiListener.OnConnectionStateChanged(string deviceId, int connectionState)
        {
            MyoArmband armband;
            if (!armbands.TryGetValue(deviceId, out armband))
            {
                throw new Exception("Invalid deviceId");
            }
            // An integer outside 0 to 3 becomes an unnamed EConnectionState value.
            armband.updateConnectionState((EConnectionState)connectionState);
        }
       
        void IApiListener.OnIMUDataReceived(string deviceId, int w, int x, int y, int z, int ax, int ay, int az, int gx, int gy, int gz)
        {
            MyoArmband armband;
            if (!armbands.TryGetValue(deviceId, out armband))
            {
                throw new Exception("Invalid deviceId");
            }

            // Unity's Quaternion takes x, y, z, w while the adapter sends w first; w = 16384 with
            // the others 0 gives the identity. Dividing by a float keeps the fraction.
            Quaternion orientation = new Quaternion(x / MYOHW_ORIENTATION_SCALE, y / MYOHW_ORIENTATION_SCALE, z / MYOHW_ORIENTATION_SCALE, w / MYOHW_ORIENTATION_SCALE);
            Vector3 accelerometer = new Vector3(ax / MYOHW_ACCELEROMETER_SCALE, ay / MYOHW_ACCELEROMETER_SCALE, az / MYOHW_ACCELEROMETER_SCALE);
            Vector3 gyroscope = new Vector3(gx / MYOHW_GYROSCOPE_SCALE, gy / MYOHW_GYROSCOPE_SCALE, gz / MYOHW_GYROSCOPE_SCALE);

            armband.receiveImuData(orientation, accelerometer, gyroscope);
        }

        void IApiListener.OnEMGDataReceived(string deviceId, int channel, sbyte[] data)
        {
            MyoArmband armband;
            if (!armbands.TryGetValue(deviceId, out armband))
            {
                throw new Exception("Invalid deviceId");
            }
            armband.receiveEmgData(channel, data);
        }

        void IApiListener.OnClassifierEventReceived(string deviceId, int eventType, int pose)
        {
            MyoArmband armband;
            if (!armbands.TryGetValue(deviceId, out armband))
            {
                throw new Exception("Invalid deviceId");
            }

            // Codes 1 to 6 map to named types; 0 and any other code become Unknown.
            EClassifierEventType type = EClassifierEventType.Unknown;
            switch (eventType)
            {
                case 1:
                    type = EClassifierEventType.ArmSynced;
                    break;
                case 2:
                    type = EClassifierEventType.ArmUnsynced;
                    break;
                case 3:
                    type = EClassifierEventType.Pose;
                    break;
                case 4:
                    type = EClassifierEventType.Unlocked;
                    break;
                case 5:
                    type = EClassifierEventType.Locked;
                    break;
                case 6:
                    type = EClassifierEventType.SyncFailed;
                    break;
                default:
                    break;
            }

            EClassifierPose classifierPose = EClassifierPose.Unknown;
            // The pose is decoded only for Pose events, codes 0 to 5; otherwise it stays Unknown.
            if (type == EClassifierEventType.Pose)
            {
                switch (pose)
                {
                    case 0:
                        classifierPose = EClassifierPose.Rest;
                        break;
                    case 1:
                        classifierPose = EClassifierPose.Fist;
                        break;
                    case 2:
                        classifierPose = EClassifierPose.WaveIn;
                        break;
                    case 3:
                        classifierPose = EClassifierPose.WaveOut;
                        break;
                    case 4:
                        classifierPose = EClassifierPose.FingersSpread;
                        break;
                    case 5:
                        classifierPose = EClassifierPose.DoubleTap;
                        break;
                    default:
                        break;
                }
            }
            
            armband.receiveClassifierEvent(new ClassifierEvent(type, classifierPose));
        }
    }
}
