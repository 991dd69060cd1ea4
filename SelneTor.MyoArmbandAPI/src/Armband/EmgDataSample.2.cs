/*
 * Wraps one EMG byte array; get returns the same array it was built with, not a copy.
 */
namespace SelneTor.MyoArmbandAPI.Armband
{
    public class EmgDataSample
    {
        private readonly sbyte[] data;

        public EmgDataSample(sbyte[] data)
        {
            this.data = data;
        }

        public sbyte[] get()
        {
            return data;
        }
    }
}
