/*
 * Relays bridge callbacks to local subscribers. Because the class derives from MarshalByRefObject,
 * a remote caller holds a reference to it, and each On method runs in the process that created the
 * object, where it raises the matching event. Each On method's parameters match one delegate
 * declared beside the adapter interface, so these methods can be attached directly as handlers to
 * the adapter's events and forward them.
 */
using System;

namespace SelneTor.MyoArmbandAPI.Shared
{
    public class WinTCPAdapterProxy : MarshalByRefObject
    {
        public event DeviceFoundCallback DeciceFound;
        public event DeviceScanFinishedCallback DeviceScanFinished;
        public event ConnectionStateChangedCallback ConnectionStateChanged;
        public event BatteryLevelUpdatedCallback BatteryLevelUpdated;
        public event IMUDataReceivedCallback IMUDataReceived;
        public event EMGDataReceivedCallback EMGDataReceived;
        public event ClassifierEventReceivedCallback ClassifierEventReceived;

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the object stays reachable however
        /// long no call arrives; with the default lease, later remote calls could fail once it
        /// lapses.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void OnDeviceFound(string deviceName, ulong deviceAddress)
        {
            // The null-conditional invoke turns a call with no subscribers into a no-op instead of
            // a NullReferenceException; the other On methods follow the same pattern.
            DeciceFound?.Invoke(deviceName, deviceAddress);
        }

        public void OnDeviceScanFinished()
        {
            DeviceScanFinished?.Invoke();
        }

        public void OnConnectionStateChanged(string deviceId, int connectionState)
        {
            ConnectionStateChanged?.Invoke(deviceId, connectionState);
        }

        public void OnBatteryLevelUpdated(string deviceId, int batteryLevel)
        {
            BatteryLevelUpdated?.Invoke(deviceId, batteryLevel);
        }

        public void OnIMUDataReceived(string deviceId, int w, int x, int y, int z, int ax, int ay, int az, int gx,
            int gy, int gz)
        {
            IMUDataReceived?.Invoke(deviceId, w, x, y, z, ax, ay, az, gx, gy, gz);
        }

        public void OnEMGDataReceived(string deviceId, int channel, sbyte[] data)
        {
            EMGDataReceived?.Invoke(deviceId, channel, data);
        }

        public void OnClassifierEventReceived(string deviceId, int eventType, int pose)
        {
            ClassifierEventReceived?.Invoke(deviceId, eventType, pose);
        }
    }
}
