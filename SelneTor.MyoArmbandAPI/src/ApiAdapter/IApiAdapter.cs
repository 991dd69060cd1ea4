/*
 * Commands the library sends to a hardware backend; each bool says whether the request was
 * accepted, and scan, battery, connection and stream updates come back through the IApiListener
 * passed to Initialize.
 */
using SelneTor.MyoArmbandAPI.Armband;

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
