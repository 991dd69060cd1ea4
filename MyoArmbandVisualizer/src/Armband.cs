/*
 * Wraps a MyoArmband so a device list can show it, using its device name as the display text.
 */
using SelneTor.MyoArmbandAPI.Armband;

namespace MyoArmbandVisualizer
{
    public class Armband
    {
        public MyoArmband myoArmband { get; private set; }

        public Armband(MyoArmband myoArmband)
        {
            this.myoArmband = myoArmband;
        }

        public override string ToString()
        {
            return myoArmband.DeviceName;
        }
    }
}
