/*
 * Wraps one muscle-signal array of up to eight values; get returns the same array.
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
            return this.data;
        }
    }
}
