/*
 * Holds a timestamp and an array of signed bytes, both set at construction; getData returns that
 * same array, not a copy.
 */
using System;

namespace MyoArmbandVisualizer
{
    public class EMGRecord
    {
        private DateTime timestamp;
        private sbyte[] data;

        public EMGRecord(DateTime timestamp, sbyte[] data)
        {
            this.timestamp = timestamp;
            this.data = data;
        }

        public DateTime getTimestamp()
        {
            return this.timestamp;
        }

        public sbyte[] getData()
        {
            return this.data;
        }
    }
}
