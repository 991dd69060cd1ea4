/*
 * Callbacks the adapter makes into the manager; every deviceId must be the armband's lowercase hex
 * DeviceId, and motion values arrive as unscaled integers with w first.
 */
namespace SelneTor.MyoArmbandAPI.ApiAdapter
{
    public interface IApiListener
    {
        void OnDeviceFound(string deviceName, ulong deviceAddress);
        void OnDeviceScanFinished();

        void OnBatteryLevelUpdated(string deviceId, int batteryLevel);
        void OnConnectionStateChanged(string deviceId, int connectionState);
        void OnIMUDataReceived(string deviceId, int w, int x, int y, int z, int ax, int ay, int az, int gx, int gy, int gz);
        void OnEMGDataReceived(string deviceId, int channel, sbyte[] data);
        void OnClassifierEventReceived(string deviceId, int eventType, int pose);
    }
}
