/*
 * Collects EMG samples in memory between start and stop, then writes them out as
 * semicolon-separated text lines. The state moves from idle to recording to recorded. start is
 * ignored until the data is saved or reset, and save runs only once recording has stopped and
 * something was recorded.
 */
using SelneTor.MyoArmbandAPI.Armband;
using System;
using System.Collections.Generic;
using System.IO;

namespace MyoArmbandVisualizer {
    public class Recorder {

        private readonly Form1 mainForm;
        private bool recording = false;
        private bool recorded = false;

        private readonly List<EMGRecord> recordedData = new List<EMGRecord>();

        public Recorder(Form1 mainForm) {
            this.mainForm = mainForm;
        }

        public void start()
        {
            // A finished but unsaved recording blocks a new start, so its samples are never mixed
            // with new ones.
            if (recording || recorded)
                return;
            recording = true;
        }

        public void stop()
        {
            if (!recording)
                return;
            recording = false;
            recorded = true;
        }

        public void reset()
        {
            recordedData.Clear();
            recorded = false;
        }

        public void save(Stream os)
        {
            if (recording || !recorded)
                return;
            // Disposing the writer also closes the caller's stream.
            using (StreamWriter writer = new StreamWriter(os))
            {
                foreach (EMGRecord record in recordedData)
                {
                    // Each line holds the capture time, for example 14:03:07.250, followed by one
                    // ";value" per datum.
                    string line = record.getTimestamp().ToString("HH:mm:ss.fff");
                    foreach (sbyte datum in record.getData())
                        line += ";" + datum.ToString();

                    writer.WriteLine(line);
                }
            }
            recordedData.Clear();
            recorded = false;
        }

        public bool isRecording()
        {
            return recording;
        }

        internal void addSamples(EmgDataSample[] samples)
        {
            if (!recording)
                return;
            // Every sample in one batch shares a single timestamp, taken when the batch arrives.
            DateTime timestamp = DateTime.Now;
            foreach (EmgDataSample sample in samples)
            {
                EMGRecord record = new EMGRecord(timestamp, sample.get());
                recordedData.Add(record);
            }
        }

        internal string getLabelText()
        {
            if (recording && recordedData.Count > 0)
            {
                DateTime start = recordedData[0].getTimestamp();
                DateTime end = recordedData[recordedData.Count - 1].getTimestamp();
                // Whole minutes of the span, hours included, so 61 minutes shows as 61.
                int minutes = (int)(end - start).TotalMinutes;
                int seconds = (end - start).Seconds;
                // Seconds is only the 0-59 seconds component, so a span of 1:05.7 shows as 01:05,
                // followed by the record count in parentheses.
                return minutes.ToString("00") + ":" + seconds.ToString("00") + " (" + recordedData.Count.ToString() + ")";
            }
            return "00:00 (0)";
        }
    }
}
