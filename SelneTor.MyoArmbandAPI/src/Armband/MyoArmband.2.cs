/*
 * Represents one armband: the manager creates it, it registers its address with the adapter, and
 * its commands are checked against the connection state and forwarded using the hex device id.
 * Results flow back as the manager's listener calls the internal receive and update methods, which
 * store the latest value and then raise the matching event. After construction only
 * updateConnectionState changes the connection state. EMG packets are buffered per channel until a
 * full set arrives, then split into 8-value samples.
 */
using SelneTor.MyoArmbandAPI.Manager;
using System;
using System.Linq;
using UnityEngine;

namespace SelneTor.MyoArmbandAPI.Armband
{
    /// <summary>
    /// IMU values reach subscribers already scaled by the manager; EMG arrives as the assembled
    /// sample array.
    /// </summary>
    public delegate void ConnectionStateChangedCallback(EConnectionState connectionState);

    public delegate void BatteryLevelUpdatedCallback(int batteryLevel);

    public delegate void ImuDataEventCallback(Quaternion orientation, Vector3 accelerometer, Vector3 gyroscope);

    public delegate void EmgDataEventCallback(EmgDataSample[] samples);

    public delegate void ClassifierEventCallback(ClassifierEvent evt);

    public delegate void ClassifierPoseChangedCallback(EClassifierPose pose);

    public class MyoArmband
    {
        public event ConnectionStateChangedCallback OnConnectionStateChanged;
        public event BatteryLevelUpdatedCallback OnBatteryLevelUpdated;
        public event ImuDataEventCallback OnImuDataReceived;
        public event EmgDataEventCallback OnEmgDataReceived;
        public event ClassifierEventCallback OnClassifierEventReceived;
        public event ClassifierPoseChangedCallback OnClassifierPoseChanged;

        private readonly MyoArmbandManager armbandManager;

        /// <summary>
        /// Cached settings start as Disabled and x2 and change only when a setter's adapter call
        /// returns true.
        /// </summary>
        private EImuMode _imuMode = EImuMode.Disabled;
        private EEmgMode _emgMode = EEmgMode.Disabled;
        private EEmgResolution _emgResolution = EEmgResolution.x2;
        private EClassifierMode _classifierMode = EClassifierMode.Disabled;
        
        /// <summary>
        /// Per-channel EMG packets waiting for a full set, indexed by channel; null until the first
        /// packet.
        /// </summary>
        private sbyte[][] _emgDataStore = null;


        /// <summary>
        /// Internal so armbands come from the manager, which keeps one per device id; the address
        /// is registered with the adapter at once.
        /// </summary>
        internal MyoArmband(MyoArmbandManager armbandManager, string deviceName, ulong deviceAddress)
        {
            this.armbandManager = armbandManager;

            DeviceName = deviceName;
            DeviceAddress = deviceAddress;
            ImuData = new ImuDataSample();
            ConnectionState = EConnectionState.Disconnected;

            armbandManager.GetApiAdapter().Create(deviceAddress);
        }

        /// <summary>
        /// Refuses while Connected or Connecting; on adapter success it only marks Connecting, and
        /// the adapter's connection callback reports the outcome. Disconnected and Failed both
        /// allow a retry.
        /// </summary>
        public bool Connect()
        {
            if (ConnectionState == EConnectionState.Connected)
            {
                Debug.LogWarning("Already Connected!");
                return false;
            }

            if (ConnectionState == EConnectionState.Connecting)
            {
                Debug.LogWarning("Already connecting...");
                return false;
            }

            bool success = armbandManager.GetApiAdapter().Connect(DeviceId);

            if (success)
            {
                updateConnectionState(EConnectionState.Connecting);
            }

            return success;
        }

        /// <summary>
        /// Leaves ConnectionState unchanged; the new state arrives through the adapter's connection
        /// callback.
        /// </summary>
        public bool Disconnect()
        {
            if (ConnectionState != EConnectionState.Connected)
            {
                Debug.LogWarning("Not Connected!");
                return false;
            }

            return armbandManager.GetApiAdapter().Disconnect(DeviceId);
        }
        
        public bool Vibrate(EVibrationMode vibrationMode)
        {
            if (ConnectionState != EConnectionState.Connected)
            {
                Debug.LogWarning("Not Connected!");
                return false;
            }

            return armbandManager.GetApiAdapter().Vibrate(DeviceId, _getVibrationCode(vibrationMode));
        }

        /// <summary>
        /// Only requests a reading; BatteryLevel changes when the adapter calls back.
        /// </summary>
        public bool UpdateBatteryLevel()
        {
            if (ConnectionState != EConnectionState.Connected)
            {
                Debug.LogWarning("Not Connected!");
                return false;
            }

            return armbandManager.GetApiAdapter().UpdateBatteryLevel(DeviceId);
        }

        public bool SetSleepMode(ESleepMode sleepMode)
        {
            if (ConnectionState != EConnectionState.Connected)
            {
                Debug.LogWarning("Not Connected!");
                return false;
            }

            return armbandManager.GetApiAdapter().SetSleepMode(DeviceId, _getSleepCode(sleepMode));
        }
        
        public string DeviceName { get; }
        public ulong DeviceAddress { get; }
        /// <summary>
        /// Lowercase hex of the address without leading zeros, e.g. 255 gives "ff"; the manager
        /// keys armbands the same way, and adapter callbacks with any other string throw there.
        /// </summary>
        public string DeviceId { get { return DeviceAddress.ToString("x").Replace("\0", string.Empty); } }
        public EConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// The adapter takes IMU, EMG and classifier modes in one call, so each of these setters
        /// resends the other two cached modes and stores its own value only if the adapter returns
        /// true; while not Connected the assignment is dropped with a warning.
        /// </summary>
        public EImuMode ImuMode
        {
            get { return _imuMode; }
            set
            {
                if (ConnectionState != EConnectionState.Connected)
                {
                    Debug.LogWarning("Not Connected!");
                    return;
                }

                if (armbandManager.GetApiAdapter().SetModes(DeviceId, _getImuCode(value), _getEmgCode(_emgMode), _getClassifierCode(_classifierMode)))
                {
                    _imuMode = value;
                }
            }
        }

        public EEmgMode EmgMode
        {
            get { return _emgMode; }
            set
            {
                if (ConnectionState != EConnectionState.Connected)
                {
                    Debug.LogWarning("Not Connected!");
                    return;
                }

                if (armbandManager.GetApiAdapter().SetModes(DeviceId, _getImuCode(_imuMode), _getEmgCode(value), _getClassifierCode(_classifierMode)))
                {
                    _emgMode = value;
                }
            }
        }

        /// <summary>
        /// Sent on its own; the resulting code is also the channel count receiveEmgData expects.
        /// </summary>
        public EEmgResolution EmgResolution
        {
            get { return _emgResolution; }
            set
            {
                if (ConnectionState != EConnectionState.Connected)
                {
                    Debug.LogWarning("Not Connected!");
                    return;
                }

                if (armbandManager.GetApiAdapter().SetEmgResolution(DeviceId, _getEmgResolutionCode(value)))
                {
                    _emgResolution = value;
                }
            }
        }

        public EClassifierMode ClassifierMode
        {
            get { return _classifierMode; }
            set
            {
                if (ConnectionState != EConnectionState.Connected)
                {
                    Debug.LogWarning("Not Connected!");
                    return;
                }

                if (armbandManager.GetApiAdapter().SetModes(DeviceId, _getImuCode(_imuMode), _getEmgCode(_emgMode), _getClassifierCode(value)))
                {
                    _classifierMode = value;
                }
            }
        }

        public ImuDataSample ImuData { get; private set; }

        public EmgDataSample[] EmgData { get; private set; }

        public EClassifierPose ClassifierPose { get; private set; }

        public int BatteryLevel { get; private set; }

        /// <summary>
        /// These mappers give the adapter's byte codes; a value outside the listed cases falls back
        /// to the off or normal code.
        /// </summary>
        private byte _getImuCode(EImuMode imuMode)
        {
            switch (imuMode)
            {
                case EImuMode.Filtered:
                    return 0x01;
                case EImuMode.Raw:
                    return 0x04;
                case EImuMode.Disabled:
                    return 0x00;
                default:
                    return 0x00;
            }
        }

        private byte _getEmgCode(EEmgMode emgMode)
        {
            switch (emgMode)
            {
                case EEmgMode.Filtered:
                    return 0x02;
                case EEmgMode.Raw:
                    return 0x03;
                case EEmgMode.Disabled:
                    return 0x00;
                default:
                    return 0x00;
            }
        }

        private byte _getClassifierCode(EClassifierMode classifierMode)
        {
            switch (classifierMode)
            {
                case EClassifierMode.Enabled:
                    return 0x01;
                case EClassifierMode.Disabled:
                    return 0x00;
                default:
                    return 0x00;
            }
        }

        private byte _getVibrationCode(EVibrationMode vibrationMode)
        {
            switch (vibrationMode)
            {
                case EVibrationMode.Long:
                    return 0x03;
                case EVibrationMode.Medium:
                    return 0x02;
                case EVibrationMode.Short:
                    return 0x01;
                case EVibrationMode.None:
                    return 0x00;
                default:
                    return 0x00;
            }
        }

        /// <summary>
        /// Returns 1 to 4, used as both device code and EMG channel count, so x4 means 2 channels.
        /// An unlisted value gives 0, and then receiveEmgData rejects every non-negative channel.
        /// </summary>
        private byte _getEmgResolutionCode(EEmgResolution emgResolution)
        {
            switch (emgResolution)
            {
                case EEmgResolution.x2:
                    return 0x1;
                case EEmgResolution.x4:
                    return 0x2;
                case EEmgResolution.x6:
                    return 0x3;
                case EEmgResolution.x8:
                    return 0x4;
                default:
                    return 0x0;
            }
        }

        private byte _getSleepCode(ESleepMode sleepMode)
        {
            switch (sleepMode)
            {
                case ESleepMode.Normal:
                    return 0x00;
                case ESleepMode.NeverSleep:
                    return 0x01;
                default:
                    return 0x00;
            }
        }

        /// <summary>
        /// A new object replaces ImuData, so a sample a caller already holds keeps its values.
        /// </summary>
        internal void receiveImuData(Quaternion orientation, Vector3 accelerometer, Vector3 gyroscope)
        {
            ImuData = new ImuDataSample(orientation, accelerometer, gyroscope);
            if (OnImuDataReceived != null)
            {
                OnImuDataReceived(orientation, accelerometer, gyroscope);
            }
        }

        /// <summary>
        /// Stores before raising the event so handlers reading BatteryLevel see the new value.
        /// </summary>
        internal void updateBatteryLevel(int batteryLevel)
        {
            BatteryLevel = batteryLevel;
            
            if (OnBatteryLevelUpdated != null)
            {
                OnBatteryLevelUpdated(batteryLevel);
            }
        }

        /// <summary>
        /// Connect calls this with Connecting and the manager with every adapter state report; the
        /// event fires even if the state is unchanged.
        /// </summary>
        internal void updateConnectionState(EConnectionState connectionState)
        {
            ConnectionState = connectionState;

            if (OnConnectionStateChanged != null)
            {
                OnConnectionStateChanged(connectionState);
            }
        }

        /// <summary>
        /// Any exception, such as from a negative channel index, is logged instead of reaching the
        /// manager.
        /// </summary>
        internal void receiveEmgData(int channel, sbyte[] data)
        {
            try
            {
                // With x2 only channel 0 is accepted; with x8 channels 0 to 3.
                int emgChannels = _getEmgResolutionCode(EmgResolution);

                if (channel > (emgChannels - 1))
                {
                    Debug.Log("Received Data on Channel " + channel + " but current resolution is " + emgChannels);
                    return;
                }

                // A resolution change since the last packet reallocates the buffer, dropping any
                // partial frame.
                if (_emgDataStore == null)
                {
                    _emgDataStore = new sbyte[emgChannels][];
                }
                else if (_emgDataStore.Length != emgChannels)
                {
                    _emgDataStore = new sbyte[emgChannels][];
                }

                // A second packet for a channel before the frame completes drops the whole partial
                // frame, and this packet starts a new one.
                if (_emgDataStore[channel] != null) // discard old sample?
                {
                    Debug.Log("Received Data on Channel " + channel + " but there is already a sample. Discard storage.");
                    _emgDataStore = new sbyte[emgChannels][];
                }
                _emgDataStore[channel] = data;

                if (checkEmgBufferComplete()) //have all channels, call OnEmgDataReceived
                {
                    // Each packet splits into its first 8 values and the next 8, so 2 channels
                    // give channel 0 values 0 to 7, channel 0 values 8 to 15, then the same for
                    // channel 1; packets shorter than 16 give shorter samples.
                    EmgDataSample[] res = new EmgDataSample[_emgDataStore.Length * 2];
                    for (int i = 0; i < _emgDataStore.Length; i++)
                    {
                        res[i * 2] = new EmgDataSample(_emgDataStore[i].Take(8).ToArray());
                        res[(i * 2) + 1] = new EmgDataSample(_emgDataStore[i].Skip(8).Take(8).ToArray());
                    }

                    EmgData = res;
                    if (OnEmgDataReceived != null)
                    {
                        OnEmgDataReceived(res);
                    }
                    // Samples hold arrays made by ToArray, so resetting the buffer leaves them
                    // intact.
                    _emgDataStore = new sbyte[emgChannels][];
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Pose events set ClassifierPose and raise the pose event before the general one, even for
        /// a repeated pose; other types leave ClassifierPose as it was.
        /// </summary>
        internal void receiveClassifierEvent(ClassifierEvent evt)
        {
            if (evt.EventType == EClassifierEventType.Pose)//pose
            {
                ClassifierPose = evt.Pose;
                if (OnClassifierPoseChanged != null)
                {
                    OnClassifierPoseChanged(evt.Pose);
                }
            }

            if (OnClassifierEventReceived != null)
            {
                OnClassifierEventReceived(evt);
            }
        }

        /// <summary>
        /// A frame is complete once every channel slot is filled; a null packet leaves its slot
        /// empty.
        /// </summary>
        private bool checkEmgBufferComplete()
        {
            if (_emgDataStore == null)
            {
                return false;
            }
            int count = 0;
            for (int i = 0; i < _emgDataStore.Length; i++)
            {
                if (_emgDataStore[i] != null)
                {
                    count++;
                }
            }

            return count == _getEmgResolutionCode(EmgResolution);
        }
    }
}
