/*
 * Armband states and settings; the armband turns most of these into device byte codes through
 * switch mappings, so declaration order does not matter there.
 */
namespace SelneTor.MyoArmbandAPI.Armband
{
    /// <summary>
    /// Order matters here: the manager casts the adapter's integer directly, so 0 is Disconnected,
    /// 1 Connecting, 2 Connected and 3 Failed.
    /// </summary>
    public enum EConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Failed
    }

    public enum ELockMode
    {
        Immediately,
        Timeout,
        Never
    }

    public enum EVibrationMode
    {
        None,
        Short,
        Medium,
        Long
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

    public enum ESleepMode
    {
        Normal,
        NeverSleep
    }

    /// <summary>
    /// The armband maps these to codes 1 to 4, which double as the EMG channel count; each channel
    /// becomes two 8-value samples, so x8 gives 8 samples.
    /// </summary>
    public enum EEmgResolution
    {
        x2,
        x4,
        x6,
        x8
    }

    public enum EClassifierEventType
    {
        ArmSynced,
        ArmUnsynced,
        Pose,
        Unlocked,
        Locked,
        SyncFailed,
        Unknown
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
}
