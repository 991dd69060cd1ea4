/*
 * UI tests drive the visualizer form against simulated armbands, and one unit test checks the
 * recorder with no window. The Window wrapper starts the form on its own STA thread and sends
 * every control access through Form.Invoke, so tests never touch controls from the test thread.
 * ScannedWindow lazily builds one window whose device list is full and shares it across the UI
 * tests. Those tests select a device by name, click buttons, and then check the simulated device
 * state or the CSV that the form saves.
 */
using MyoArmbandVisualizer;
using SelneTor.MyoArmbandAPI.Armband;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MyoArmbandTests
{
    public class VisualizerTests
    {
        /// <summary>
        /// Opens Form1 on its own UI thread after the manager is initialised, as Program does.
        /// </summary>
        private sealed class Window : IDisposable
        {
            /// <summary>
            /// Assigned on the UI thread and stays null until that thread has built the form, which
            /// is why the constructor polls it.
            /// </summary>
            public Form1 Form;

            public Window()
            {
                Simulation.Address(0);
                var thread = new Thread(() =>
                {
                    Form = new Form1();
                    Application.Run(Form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Control.Invoke throws while no handle exists, so On must not run before this
                // wait ends.
                Simulation.WaitUntil(() => Form != null && Form.IsHandleCreated);
            }

            /// <summary>
            /// Runs the action synchronously on the UI thread and casts its boxed result; callers
            /// with nothing to return give 0 to fit Func&lt;T&gt;.
            /// </summary>
            public T On<T>(Func<T> action)
            {
                return (T)Form.Invoke(action);
            }

            public Control Find(string name)
            {
                return On(() => Form.Controls[name]);
            }

            public void Click(string name)
            {
                On(() => { ((Button)Form.Controls[name]).PerformClick(); return 0; });
            }

            public string[] Listed()
            {
                return On(() => ((ListBox)Form.Controls["listBoxDevices"]).Items.Cast<object>().Select(i => i.ToString()).ToArray());
            }

            public MyoArmband Select(string name)
            {
                return On(() =>
                {
                    var list = (ListBox)Form.Controls["listBoxDevices"];
                    // First throws when no listed armband has that name.
                    list.SelectedItem = list.Items.Cast<Armband>().First(a => a.ToString() == name);
                    return ((Armband)list.SelectedItem).myoArmband;
                });
            }

            public void Dispose()
            {
                On(() => { Form.Close(); return 0; });
            }
        }

        private static Window scanned;

        // One scanned window per process. A scan runs for five seconds and the manager refuses
        // overlaps; on a busy machine a scan can end with the list short, so Scan is clicked again.
        // A window that never gets its full list is closed, as Mono can hang when a second window
        // opens beside it.
        private static Window ScannedWindow()
        {
            if (scanned == null)
            {
                var window = new Window();
                // MinValue makes the first poll click Scan at once; later clicks come six seconds
                // apart, one past the scan length.
                DateTime nextScan = DateTime.MinValue;
                try
                {
                    Simulation.WaitUntil(() =>
                    {
                        if (DateTime.Now > nextScan)
                        {
                            window.Click("buttonScan");
                            nextScan = DateTime.Now.AddSeconds(6);
                        }
                        return window.Listed().Length == Simulation.ArmbandCount;
                    }, 60);
                }
                catch
                {
                    // The field is still null here, so a later test builds a fresh window instead
                    // of reusing this one.
                    window.Dispose();
                    throw;
                }
                scanned = window;
            }
            return scanned;
        }

        [Fact]
        public void ScanListsEachArmbandOnce()
        {
            Window window = ScannedWindow();
            // Waiting after the list is full gives a still-running scan time to add a duplicate,
            // which the comparison would catch.
            Thread.Sleep(2500);
            Assert.Equal(Enumerable.Range(1, Simulation.ArmbandCount).Select(i => "Myo " + i).OrderBy(n => n), window.Listed().OrderBy(n => n));
        }

        [Fact]
        public void ConnectSwitchesEmgOnAndDisconnect()
        {
            Window window = ScannedWindow();
            MyoArmband armband = window.Select("Myo 9");
            window.Click("buttonConnect");
            // Polls the simulated device until it reports the EMG mode value this test expects.
            Simulation.WaitUntil(() => Simulation.Device(9).EmgMode == 3);
            window.Click("buttonDisconnect");
            Assert.Equal(EConnectionState.Disconnected, armband.ConnectionState);
            Assert.False(Simulation.Device(9).IsConnected);
        }

        [Fact]
        public void RecordAndSaveTheStreamedEmg()
        {
            Window window = ScannedWindow();
            window.Select("Myo 10");
            window.Click("buttonConnect");
            window.Click("buttonRecord");
            Assert.Equal("Stop", window.Find("buttonRecord").Text);
            // The label ends with the sample count in parentheses, as in "00:00 (1)"; the wait
            // ends once 40 samples are held.
            Simulation.WaitUntil(() => int.Parse(Regex.Match(window.Find("labelRecording").Text, @"\((\d+)\)").Groups[1].Value) >= 40);
            window.Click("buttonRecord");
            window.Click("buttonDisconnect");
            Assert.Equal("Record", window.Find("buttonRecord").Text);

            string file = Path.Combine(Path.GetTempPath(), "myo-tests-recording.csv");
            // Deleting first means the File.Exists wait can only pass on a freshly written file.
            File.Delete(file);
            // The dialog is a private field, read by reflection so the test can preset the target
            // path.
            var dialog = (SaveFileDialog)typeof(Form1).GetField("saveFileDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.Form);
            dialog.FileName = file;
            // BeginInvoke is used because the click opens a modal dialog, and Invoke would block
            // until that dialog closed.
            window.Form.BeginInvoke(new Action(() => ((Button)window.Form.Controls["buttonSave"]).PerformClick()));
            Form saveForm = null;
            // The dialog is found as any open form other than the main one, and its accept button
            // is pressed.
            Simulation.WaitUntil(() => (saveForm = window.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window.Form))) != null);
            window.On(() => { ((Button)saveForm.AcceptButton).PerformClick(); return 0; });
            Simulation.WaitUntil(() => File.Exists(file) && new FileInfo(file).Length > 0);

            string[] lines = File.ReadAllLines(file);
            Assert.True(lines.Length >= 40);
            // Field 1 is the first EMG value; each following line must follow (v + 51) %
            // EmgFileLines − 50, so −50 is followed by −49. The first line's format is not
            // matched.
            int previous = int.Parse(lines[0].Split(';')[1]);
            foreach (string line in lines.Skip(1))
            {
                Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d{3}(;-?\d+){8}$"), line);
                int first = int.Parse(line.Split(';')[1]);
                Assert.Equal((previous + 51) % Simulation.EmgFileLines - 50, first);
                previous = first;
            }
        }

        [Fact]
        public void RecorderHoldsOneRecordingUntilSaved()
        {
            var recorder = new Recorder(null);
            var stream = new MemoryStream();
            // Before any recording, save writes nothing.
            recorder.save(stream);
            Assert.Equal(0, stream.Length);

            recorder.start();
            recorder.addSamples(new[] { new EmgDataSample(new sbyte[] { 1, -2 }) });
            Assert.Equal("00:00 (1)", recorder.getLabelText());
            // A save while recording does not count, so after stop the recording is still held and
            // the next start is refused.
            recorder.save(new MemoryStream());
            recorder.stop();
            recorder.start();
            Assert.False(recorder.isRecording());
            // Samples added while not recording are dropped, so only the 1;-2 line is saved.
            recorder.addSamples(new[] { new EmgDataSample(new sbyte[] { 3 }) });

            stream = new MemoryStream();
            recorder.save(stream);
            // The UTF-8 output may begin with a byte-order mark, which is trimmed before matching.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3};1;-2\r?\n$", System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
            // Once the held recording has been saved, start is accepted again.
            recorder.start();
            Assert.True(recorder.isRecording());
        }
    }
}
