/*
 * Represents one armband: it keeps the cached connection state, streaming modes, battery level and
 * latest readings, and turns caller commands into byte codes sent through the manager's adapter.
 * Commands and mode setters refuse to act unless the state is Connected, and mode caches change
 * only when the adapter accepts the command. The manager's listener calls the internal Receive and
 * Update methods, which store each value and then raise the matching event. Muscle-signal packets
 * are buffered per channel until a full set arrives.
 */
using SelneTor.MyoArmbandAPI.Manager;
using System;
using System.Linq;

namespace SelneTor.MyoArmbandAPI.Armband
{
    public class MyoArmband
    {
        /// <summary>
        /// Source of the adapter for every command; the manager also holds the dictionary this
        /// armband is registered in.
        /// </summary>
        private readonly MyoArmbandManager armbandManager;

        /// <summary>
        /// Cached last-applied modes; they start at the first enum value (Disabled, Disabled, x2,
        /// Disabled) and are not read back from the device.
        /// </summary>
        private EImuMode _imuMode;
        private EEmgMode _emgMode;
        private EEmgResolution _emgResolution;
        private EClassifierMode _classifierMode;

        /// <summary>
        /// One slot per expected channel, filled by ReceiveEmgData; null until the first packet
        /// arrives.
        /// </summary>
        private sbyte[][] _emgDataStore;

        #region Events
        /// <summary>
        /// Raised synchronously inside the manager's listener calls, after the matching property
        /// has been updated.
        /// </summary>
        public event ConnectionStateChangedCallback OnConnectionStateChanged;
        public event BatteryLevelUpdatedCallback OnBatteryLevelUpdated;
        public event ImuDataEventCallback OnImuDataReceived;
        public event EmgDataEventCallback OnEmgDataReceived;
        public event ClassifierEventCallback OnClassifierEventReceived;
        public event ClassifierPoseChangedCallback OnClassifierPoseChanged;
        #endregion

        internal MyoArmband(MyoArmbandManager armbandManager, string deviceName, ulong deviceAddress)
        {
            this.armbandManager = armbandManager;
            this.DeviceName = deviceName;
            this.DeviceAddress = deviceAddress;
            this.ImuData = new ImuDataSample();
            this.ConnectionState = EConnectionState.Disconnected;

            // Registers the address with the adapter during construction; the manager creates at
            // most one armband per address.
            armbandManager.GetApiAdapter().Create(deviceAddress);
        }

        #region Public Commands
        public bool Connect()
        {
            // Both Connected and Connecting are refused, so a pending attempt can't be doubled.
            if (this.ConnectionState == EConnectionState.Connected)
            {
                MessageLogHandler.warn("Already Connected!");
                return false;
            }

            if (this.ConnectionState == EConnectionState.Connecting)
            {
                MessageLogHandler.warn("Already connecting...");
                return false;
            }

            bool result = this.armbandManager.GetApiAdapter().Connect(this.DeviceId);
            if (result)
            {
                // Only Connecting is set here; Connected can only arrive later through the
                // manager's OnConnectionStateChanged.
                UpdateConnectionState(EConnectionState.Connecting);
            }
            return result;
        }

        public bool Disconnect()
        {
            // Only a Connected armband can be disconnected; on success the state becomes
            // Disconnected and the event fires without waiting for the adapter.
            if (this.ConnectionState != EConnectionState.Connected)
            {
                MessageLogHandler.warn("Not Connected!");
                return false;
            }

            bool result = this.armbandManager.GetApiAdapter().Disconnect(this.DeviceId);
            if (result)
            {
                UpdateConnectionState(EConnectionState.Disconnected);
            }
            return result;
        }

        public bool Vibrate(EVibrationMode vibrationMode)
        {
            if (this.ConnectionState != EConnectionState.Connected)
            {
                MessageLogHandler.warn("Not Connected!");
                return false;
            }

            return this.armbandManager.GetApiAdapter().Vibrate(this.DeviceId, GetVibrationCode(vibrationMode));
        }

        public bool UpdateBatteryLevel()
        {
            if (this.ConnectionState != EConnectionState.Connected)
            {
                MessageLogHandler.warn("Not Connected!");
                return false;
            }

            // The new level comes through the manager's OnBatteryLevelUpdated, which sets
            // BatteryLevel; this return value only says whether the request was accepted.
            return this.armbandManager.GetApiAdapter().UpdateBatteryLevel(this.DeviceId);
        }

        public bool SetSleepMode(ESleepMode sleepMode)
        {
            if (this.ConnectionState != EConnectionState.Connected)
            {
                MessageLogHandler.warn("Not Connected!");
                return false;
            }

            return this.armbandManager.GetApiAdapter().SetSleepMode(this.DeviceId, GetSleepCode(sleepMode));
        }
        #endregion

        #region Public Properties
        public string DeviceName { get; }
        public ulong DeviceAddress { get; }
        /// <summary>
        /// Same lowercase hex form as the manager's dictionary key, and the id passed to every
        /// adapter command.
        /// </summary>
        public string DeviceId { get => this.DeviceAddress.ToString("x").Replace("\0", string.Empty); }
        public EConnectionState ConnectionState { get; private set; }

        public EImuMode ImuMode
        {
            get => _imuMode;
            set
            {
                // Before connecting, the setter just warns and returns, so a mode set while
                // disconnected is lost and the getter keeps the old value.
                if (this.ConnectionState != EConnectionState.Connected)
                {
                    MessageLogHandler.warn("Not Connected!");
                    return;
                }

                // SetModes always carries all three codes, so the other two cached modes are
                // resent unchanged.
                bool result = this.armbandManager.GetApiAdapter().SetModes(this.DeviceId,
                                                                            GetImuCode(value),
                                                                            GetEmgCode(this._emgMode),
                                                                            GetClassifierCode(this._classifierMode));
                // The cache moves only when the adapter accepts the command; a failed call leaves
                // the getter at the previous mode.
                if (result)
                {
                    _imuMode = value;
                }
            }
        }

        public EEmgMode EmgMode
        {
            get => _emgMode;
            set
            {
                if (this.ConnectionState != EConnectionState.Connected)
                {
                    MessageLogHandler.warn("Not Connected!");
                    return;
                }

                bool result = this.armbandManager.GetApiAdapter().SetModes(this.DeviceId,
                                                                            GetImuCode(this._imuMode),
                                                                            GetEmgCode(value),
                                                                            GetClassifierCode(this._classifierMode));
                if (result)
                {
                    _emgMode = value;
                }
            }
        }

        public EEmgResolution EmgResolution
        {
            get => _emgResolution;
            set
            {
                if (this.ConnectionState != EConnectionState.Connected)
                {
                    MessageLogHandler.warn("Not Connected!");
                    return;
                }

                // Resolution has its own adapter command; its code also sets how many channels
                // ReceiveEmgData waits for.
                bool result = this.armbandManager.GetApiAdapter().SetEmgResolution(this.DeviceId,
                                                                                    GetEmgResolutionCode(value));
                if (result)
                {
                    _emgResolution = value;
                }
            }
        }

        public EClassifierMode ClassifierMode
        {
            get => _classifierMode;
            set
            {
                if (this.ConnectionState != EConnectionState.Connected)
                {
                    MessageLogHandler.warn("Not Connected!");
                    return;
                }

                bool result = this.armbandManager.GetApiAdapter().SetModes(this.DeviceId,
                                                                            GetImuCode(this._imuMode),
                                                                            GetEmgCode(this._emgMode),
                                                                            GetClassifierCode(value));
                if (result)
                {
                    _classifierMode = value;
                }
            }
        }

        public ImuDataSample ImuData { get; private set; }
        public EmgDataSample[] EmgData { get; private set; }

        public EClassifierPose ClassifierPose { get; private set; }

        public int BatteryLevel { get; private set; }
        #endregion

        #region Private Methods

        /// <summary>
        /// Filtered maps to 1 and Raw to 4; Disabled and any other value fall to 0.
        /// </summary>
        private byte GetImuCode(EImuMode imuMode)
        {
            switch(imuMode)
            {
                case EImuMode.Filtered: return 1;
                case EImuMode.Raw: return 4;
                default: return 0;
            }
        }
        
        /// <summary>
        /// Filtered maps to 2 and Raw to 3; everything else to 0.
        /// </summary>
        private byte GetEmgCode(EEmgMode emgMode)
        {
            switch (emgMode)
            {
                case EEmgMode.Filtered: return 2;
                case EEmgMode.Raw: return 3;
                default: return 0;
            }
        }

        private byte GetClassifierCode(EClassifierMode classifierMode)
        {
            if(classifierMode == EClassifierMode.Enabled)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// None and any unnamed value give 0; Short, Medium and Long give 1, 2 and 3.
        /// </summary>
        private byte GetVibrationCode(EVibrationMode vibrationMode)
        {
            switch (vibrationMode)
            {
                case EVibrationMode.Short:
                    return 1;
                case EVibrationMode.Medium:
                    return 2;
                case EVibrationMode.Long:
                    return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// x2 to x8 map to 1 to 4. ReceiveEmgData treats this code as the number of channels per
        /// set, each carrying two eight-value samples, so x4 means 2 channels and 4 samples.
        /// </summary>
        private byte GetEmgResolutionCode(EEmgResolution emgResolution)
        {
            switch (emgResolution)
            {
                case EEmgResolution.x2:
                    return 1;
                case EEmgResolution.x4:
                    return 2;
                case EEmgResolution.x6:
                    return 3;
                case EEmgResolution.x8:
                    return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// NeverSleep maps to 1; Normal and any other value map to 0.
        /// </summary>
        private byte GetSleepCode(ESleepMode sleepMode)
        {
            if(sleepMode == ESleepMode.NeverSleep)
            {
                return 1;
            }

            return 0;
        }
        #endregion

        #region Internal Methods
        internal void ReceiveImuData(UnityEngine.Quaternion orientation, UnityEngine.Vector3 accelerometer, UnityEngine.Vector3 gyroscope)
        {
            // A new sample object replaces the old one, so a reference taken from ImuData earlier
            // keeps its values.
            this.ImuData = new ImuDataSample(orientation, accelerometer, gyroscope);
            this.OnImuDataReceived?.Invoke(orientation, accelerometer, gyroscope);
        }

        internal void UpdateBatteryLevel(int batteryLevel)
        {
            this.BatteryLevel = batteryLevel;
            this.OnBatteryLevelUpdated?.Invoke(batteryLevel);
        }

        internal void UpdateConnectionState(EConnectionState connectionState)
        {
            this.ConnectionState = connectionState;
            this.OnConnectionStateChanged?.Invoke(connectionState);
        }

        internal void ReceiveEmgData(int channel, sbyte[] data)
        {
            try
            {
                // The expected channel count is this code; with the default x2 only channel 0 is
                // accepted and two samples come out per set.
                int resolution = this.GetEmgResolutionCode(this.EmgResolution);

                // Channels at or above the count are logged and dropped; a negative channel throws
                // on indexing and ends up in the catch below.
                if (channel > resolution - 1)
                {
                    MessageLogHandler.info("Received Data on Channel " + channel.ToString() + " but current resolution is " + resolution.ToString());
                    return;
                }

                if (_emgDataStore == null)
                {
                    _emgDataStore = new sbyte[resolution][];
                }
                else if (_emgDataStore.Length != resolution)
                {
                    _emgDataStore = new sbyte[resolution][];
                }

                // A repeated channel before the set completes drops the partial set, and this
                // packet starts a new one. With x4, the sequence channel 0, channel 0, channel 1
                // yields one set built from the second channel-0 packet and channel 1.
                if (_emgDataStore[channel] != null)
                {
                    MessageLogHandler.info("Received Data on Channel " + channel.ToString() + " but there is already a sample. Discard storage.");
                    _emgDataStore = new sbyte[resolution][];
                }

                _emgDataStore[channel] = data;

                if (CheckEmgBufferComplete())
                {
                    // Each channel array is split into its first eight values and its next eight,
                    // in channel order: with x4, samples 0 and 1 come from channel 0 and samples 2
                    // and 3 from channel 1. Shorter arrays give shorter samples.
                    var collectedData = new EmgDataSample[_emgDataStore.Length * 2];
                    for (var i = 0; i < _emgDataStore.Length; i++)
                    {
                        collectedData[i * 2] = new EmgDataSample(_emgDataStore[i].Take(8).ToArray());
                        collectedData[i * 2 + 1] = new EmgDataSample(_emgDataStore[i].Skip(8).Take(8).ToArray());
                    }
                    this.EmgData = collectedData;
                    this.OnEmgDataReceived?.Invoke(collectedData);
                    // A fresh buffer starts the next set, so the published array is not touched
                    // again.
                    _emgDataStore = new sbyte[resolution][];
                }
            }
            catch(Exception ex)
            {
                // Errors are logged, not thrown back to the manager, so one bad packet doesn't
                // stop later ones.
                MessageLogHandler.error(ex);
            }

        }

        internal void ReceiveClassifierEvent(ClassifierEvent evt)
        {
            // ClassifierPose changes only on Pose events; for those both events fire, the pose
            // event first.
            if(evt.EventType == EClassifierEventType.Pose)
            {
                this.ClassifierPose = evt.Pose;
                this.OnClassifierPoseChanged?.Invoke(evt.Pose);
            }
            this.OnClassifierEventReceived?.Invoke(evt);
        }

        private bool CheckEmgBufferComplete()
        {
            if(_emgDataStore == null)
            {
                return false;
            }

            int count = 0;
            for(var i = 0; i < _emgDataStore.Length; i++)
            {
                if(_emgDataStore[i] != null)
                {
                    count = count + 1;
                }
            }

            // Complete once the number of filled slots equals the current channel count.
            return count == this.GetEmgResolutionCode(this.EmgResolution);
        }
        #endregion
    }
}
