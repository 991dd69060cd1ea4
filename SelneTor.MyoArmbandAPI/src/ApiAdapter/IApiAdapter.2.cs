/*
 * Commands the manager and armbands send to the device layer: scanning, shutdown, registering an
 * address, and per-device connection, battery, mode, resolution, vibration and sleep requests.
 * Each boolean says whether the request was accepted, and results come back through IApiListener.
 */
namespace SelneTor.MyoArmbandAPI.ApiAdapter
{
    public interface IApiAdapter
    {
        void Initialize(IApiListener listener);
        bool ScanForDevices(int duration);
        bool ShutDown();
        bool Create(ulong deviceAddress);
        bool Connect(string deviceId);
        bool Disconnect(string deviceId);
        bool UpdateBatteryLevel(string deviceId);
        bool SetModes(string deviceId, byte imuCode, byte emgCode, byte classifierCode);
        bool SetEmgResolution(string deviceId, byte channels);
        bool Vibrate(string deviceId, byte vibrationCode);
        bool SetSleepMode(string deviceId, byte sleepCode);
    }
}
