/*
 * Lets the user scan for armbands, connect or disconnect the one selected in the list, and record
 * that armband's EMG samples. Armband events arrive on other threads and are posted to the UI
 * thread through runOnUiThread, so every call on the recorder is made from the UI thread. When a
 * connection reaches Connected, the armband is switched to raw EMG, and from then on each batch of
 * samples is handed to the recorder. While recording, the 200 ms timer refreshes the label. Save
 * writes the recorder's data to the file picked in the dialog.
 */
using SelneTor.MyoArmbandAPI.Armband;
using SelneTor.MyoArmbandAPI.Manager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MyoArmbandVisualizer
{
    /// <summary>
    /// Main window: scans for armbands, connects the selected one with EMG streaming on, and
    /// records its EMG samples to a file.
    /// </summary>
    public partial class Form1 : Form
    {
        private const int ScanDurationInSeconds = 5;

        private readonly ArmbandManager armbandManager;
        private readonly Recorder recorder;
        // Armbands whose events this window already handles, so connecting again doesn't add
        // a second handler.
        private readonly HashSet<MyoArmband> subscribedArmbands = new HashSet<MyoArmband>();
        // The newest list from the scan's thread. Mono may run posted calls out of order, so each
        // posted refresh shows this one rather than the list it was posted with.
        private volatile Armband[] latestArmbands;

        public Form1()
        {
            InitializeComponent();
            armbandManager = new ArmbandManager(this);
            recorder = new Recorder(this);
        }

        /// <summary>
        /// Rebuilds the list from the given array and then selects the previous item again, so a
        /// rescan keeps the user's choice when that item is still in the array.
        /// </summary>
        public void refreshDeviceList(Armband[] armbands)
        {
            // Found devices arrive on the scan's thread.
            if (InvokeRequired)
            {
                latestArmbands = armbands;
                runOnUiThread(() => refreshDeviceList(latestArmbands));
                return;
            }
            object selected = listBoxDevices.SelectedItem;
            listBoxDevices.Items.Clear();
            listBoxDevices.Items.AddRange(armbands);
            listBoxDevices.SelectedItem = selected;
        }

        private void runOnUiThread(Action action)
        {
            // Posting needs a window handle. Calls made before the form is shown or after it is
            // closed are dropped, along with any samples or state changes they carry.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        private void buttonScan_Click(object sender, EventArgs e)
        {
            MyoArmbandManager.scanForDevices(ScanDurationInSeconds, armbandManager.deviceFoundCallback);
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            Armband armband = listBoxDevices.SelectedItem as Armband;
            if (armband == null)
                return;
            MyoArmband myoArmband = armband.myoArmband;
            // Add returns false for an armband that was subscribed before. Reconnecting the same
            // armband therefore calls Connect without attaching a second pair of handlers.
            if (subscribedArmbands.Add(myoArmband))
            {
                myoArmband.OnConnectionStateChanged += state => runOnUiThread(() => OnConnectionStateChanged(myoArmband, state));
                myoArmband.OnEmgDataReceived += OnEmgDataReceived;
            }
            myoArmband.Connect();
        }

        private void buttonDisconnect_Click(object sender, EventArgs e)
        {
            Armband armband = listBoxDevices.SelectedItem as Armband;
            if (armband != null)
                armband.myoArmband.Disconnect();
        }

        private void OnConnectionStateChanged(MyoArmband myoArmband, EConnectionState connectionState)
        {
            // This runs on every transition to Connected, so a reconnect turns EMG streaming on
            // again.
            if (connectionState == EConnectionState.Connected)
                myoArmband.EmgMode = EEmgMode.Raw;
        }

        private void OnEmgDataReceived(EmgDataSample[] samples)
        {
            runOnUiThread(() => recorder.addSamples(samples));
        }

        private void buttonRecord_Click(object sender, EventArgs e)
        {
            if (recorder.isRecording())
                recorder.stop();
            else
                recorder.start();
            // The button text, timer and label are read back from the recorder after the toggle,
            // so they follow its actual state.
            buttonRecord.Text = recorder.isRecording() ? "Stop" : "Record";
            timerLabel.Enabled = recorder.isRecording();
            labelRecording.Text = recorder.getLabelText();
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            recorder.reset();
            labelRecording.Text = recorder.getLabelText();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                return;
            // The stream is disposed once save returns or throws.
            using (Stream stream = saveFileDialog.OpenFile())
                recorder.save(stream);
        }

        private void timerLabel_Tick(object sender, EventArgs e)
        {
            labelRecording.Text = recorder.getLabelText();
        }
    }
}
