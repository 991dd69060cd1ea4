/*
 * Holds one motion reading: orientation plus accelerometer and gyroscope vectors, already scaled
 * by the manager.
 */
namespace SelneTor.MyoArmbandAPI.Armband
{
    public class ImuDataSample
    {
        public UnityEngine.Quaternion Orientation { get; set; }
        public UnityEngine.Vector3 Accelerometer { get; set; }
        public UnityEngine.Vector3 Gyroscope { get; set; }

        /// <summary>
        /// The empty constructor yields all-zero values, including a zero quaternion rather than
        /// the identity rotation.
        /// </summary>
        public ImuDataSample() : this(new UnityEngine.Quaternion(), new UnityEngine.Vector3(), new UnityEngine.Vector3())
        {
        } 

        public ImuDataSample(UnityEngine.Quaternion orientation, UnityEngine.Vector3 accelerometer, UnityEngine.Vector3 gyroscope)
        {
            this.Orientation = orientation;
            this.Accelerometer = accelerometer;
            this.Gyroscope = gyroscope;
        }
    }
}
