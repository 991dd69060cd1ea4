/*
 * Holds one IMU reading as a Unity orientation quaternion plus accelerometer and gyroscope
 * vectors, already scaled to floats by the manager.
 */
using UnityEngine;

namespace SelneTor.MyoArmbandAPI.Armband
{
    public class ImuDataSample
    {
        /// <summary>
        /// All fields start at zero; a zero quaternion is not the identity rotation.
        /// </summary>
        public ImuDataSample() : this(new Quaternion(), new Vector3(), new Vector3())
        {
           
        }

        public ImuDataSample(Quaternion orientation, Vector3 accelerometer, Vector3 gyroscope)
        {
            Orientation = orientation;
            Accelerometer = accelerometer;
            Gyroscope = gyroscope;
        }

        public Quaternion Orientation { get; set; }
        public Vector3 Accelerometer { get; set; }
        public Vector3 Gyroscope { get; set; }
    }
}
