/*
 * Defines the callback shapes and the command surface of the bridge service. The bool-returning
 * methods carry commands from the app, and the seven events carry scan results, connection state,
 * battery level, motion, muscle-signal and gesture data back.
 */
using System.Net.Sockets;

namespace SelneTor.MyoArmbandAPI.Shared
{
    public delegate void DeviceFoundCallback(string deviceName, ulong deviceAddress);
    public delegate void DeviceScanFinishedCallback();
    public delegate void ConnectionStateChangedCallback(string deviceId, int connectionState);
    public delegate void BatteryLevelUpdatedCallback(string deviceId, int batteryLevel);
    /// <summary>
    /// The four w, x, y, z values and the ax/ay/az and gx/gy/gz triples travel as separate ints, so
    /// a handler receives one sample as plain values with no wrapper type.
    /// </summary>
    public delegate void IMUDataReceivedCallback(string deviceId, int w, int x, int y, int z, int ax, int ay, int az, int gx, int gy, int gz);
    /// <summary>
    /// Unlike the other callbacks, samples arrive as an sbyte array, so each value is a signed byte
    /// in the range -128 to 127.
    /// </summary>
    public delegate void EMGDataReceivedCallback(string deviceId, int channel, sbyte[] data);
    public delegate void ClassifierEventReceivedCallback(string deviceId, int eventType, int pose);

    public interface IWinTCPAdapter
    {
        //client events
        bool clientConnected();
        bool clientDisconnected();

        //methods
        bool ScanForDevices(int duration);

        /// <summary>
        /// create is the only command keyed by the ulong address that DeviceFound reports; connect
        /// and every later command take a string deviceId, the same key the events carry.
        /// </summary>
        bool create(ulong deviceAddress);

        bool connect(string deviceId);

        bool disconnect(string deviceId);

        bool updateBatteryLevel(string deviceId);

        /// <summary>
        /// The three mode codes are raw bytes with no range check in this contract, so callers must
        /// pass values the bridge accepts.
        /// </summary>
        bool setModes(string deviceId, byte imuCode, byte emgCode, byte classifierCode);

        bool setEmgResolution(string deviceId, byte channels);

        bool vibrate(string deviceId, byte vibrationCode);

        bool setSleepMode(string deviceId, byte sleepCode);

        //api events
        event DeviceFoundCallback DeviceFound;
        event DeviceScanFinishedCallback DeviceScanFinished;
        event ConnectionStateChangedCallback ConnectionStateChanged;
        event BatteryLevelUpdatedCallback BatteryLevelUpdated;
        event IMUDataReceivedCallback IMUDataReceived;
        event EMGDataReceivedCallback EMGDataReceived;
        event ClassifierEventReceivedCallback ClassifierEventReceived;

    }

}
