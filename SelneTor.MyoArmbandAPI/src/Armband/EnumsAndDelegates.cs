/*
 * Declares the state, mode and gesture enums shared by the manager and the armband, plus the
 * delegate types for MyoArmband's events. Most enums are turned into device byte codes by explicit
 * switches, so their order doesn't matter; EConnectionState is the exception.
 */
using SelneTor.MyoArmbandAPI.Manager;

namespace SelneTor.MyoArmbandAPI.Armband
{
    /// <summary>
    /// Order matters here, because the manager casts the adapter's integer straight to this enum.
    /// </summary>
    public enum EConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Failed
    }

    public enum EImuMode
    {
        Disabled,
        Filtered,
        Raw
    }
     
    public enum EEmgMode
    {
        Disabled,
        Filtered,
        Raw
    }

    public enum EClassifierMode
    {
        Disabled,
        Enabled
    }

    public enum EVibrationMode
    {
        None,
        Short,
        Medium,
        Long
    }

    public enum ELockMode
    {
        Immediately,
        Timeout,
        Never
    }

    public enum EClassifierEventType
    {
        ArmSynced, ArmUnsynced, Pose, Unlocked, Locked, SyncFailed, Unknown
    }

    public enum ESleepMode
    {
        Normal,
        NeverSleep
    }

    /// <summary>
    /// Each step adds one channel of two samples: x2 gives 2 EmgDataSample per set, x8 gives 8.
    /// </summary>
    public enum EEmgResolution
    {
        x2,
        x4,
        x6,
        x8
    }

    public enum EClassifierPose
    {
        Rest,
        Fist,
        WaveIn,
        WaveOut,
        FingersSpread,
        DoubleTap,
        Unknown
    }

    public delegate void ConnectionStateChangedCallback(EConnectionState connectionState);
    public delegate void ImuDataEventCallback(UnityEngine.Quaternion orientation, UnityEngine.Vector3 accelerometer, UnityEngine.Vector3 gyroscope);
    public delegate void EmgDataEventCallback(EmgDataSample[] samples);
    public delegate void BatteryLevelUpdatedCallback(int batteryLevel);
    public delegate void ClassifierEventCallback(ClassifierEvent evt);
    public delegate void ClassifierPoseChangedCallback(EClassifierPose pose);

}
