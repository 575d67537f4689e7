/*
 * Records audio from a capture device, detects bursts on the left and right channels with
 * threshold triggers, and writes each burst to CSV files as an exported IPlugin view. The Start
 * button opens WASAPI capture on Windows Vista or later (otherwise WaveIn) and attaches
 * waveIn_DataAvailable, which runs once per captured buffer. That handler decodes 16-bit stereo
 * frames, runs a trigger state machine per channel, and copies triggered samples into mem_l and
 * mem_r. When both channels have gone quiet, or a buffer fills, DataWrite filters the samples and
 * writes the files. The text boxes, check boxes and radio buttons tune thresholds, filters and
 * scaling by setting fields that the capture handler reads on its next buffer.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio;
using NAudio.Wave;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using PluginModule.Core;
using MemoryModule;
using System.ComponentModel.Composition;

namespace AudioModule
{
    [Export(typeof(IPlugin))]
    [ExportMetadata("ModuleId", 1)]
    [ExportMetadata("ModuleName", "AudioModule")]
    public partial class AudioModuleView : UserControl ,IPlugin
    {
        /// <summary>
        /// Non-null only while a capture is running; buttonStart_Click creates it and
        /// waveIn_RecordingStopped disposes it and sets it back to null.
        /// </summary>
        private IWaveIn waveIn;
        private WaveFileWriter writer;

        /// <summary>
        /// Set to true by DataWrite after a burst's files are written without error; the Captured
        /// property lets the host read it and reset it.
        /// </summary>
        private bool _captured = false;
        private bool _enable_left = true;
        private bool _enable_right = true;
        /// <summary>
        /// Number of the current file set, kept in 1..BufferCnt by DataWrite, so old files are
        /// overwritten in a ring.
        /// </summary>
        private UInt32 _buffer_no = 0;
        private string _name_x = string.Empty;
        private string _name_y = string.Empty;
        private double _samplerate = 0;
        private int _samplenumber = 0;

        private string outputFilename = @".\test.wav";
        private util dir = new util();
        private bool wasapi = false;

        /// <summary>
        /// True while a channel is recording a burst; switched on when a sample rises above left_in
        /// or right_in and off after enough samples fall inside ±left_out or ±right_out.
        /// </summary>
        private bool trigger_left = false;
        private bool trigger_right = false;
        /// <summary>
        /// Counts in-band samples for each channel and is zeroed by any sample outside the band;
        /// the burst ends once it exceeds off_cnt_l or off_cnt_r.
        /// </summary>
        private int off_cnt_left = 0;
        private int off_cnt_right = 0;
        private float left_in = 0.25f;
        private float left_out = 0.1f;
        private float right_in = 0.25f;
        private float right_out = 0.1f;

        /// <summary>
        /// Burst buffers with mem_size entries, allocated only in textBoxMemory_TextChanged, so
        /// that handler must run before a trigger stores a sample.
        /// </summary>
        private float[] mem_l;
        private float[] mem_r;
        private int mem_size = 30000;

        /// <summary>
        /// Combo box index that picks the smoothing in DataWrite: 1 is the 5-point mean, 2 is three
        /// Gaussian passes, 3 is the BiQuad low-pass, and any other value means no smoothing.
        /// </summary>
        private int filter_index = 0;
        private float noise_reject = 0.1f;
        /// <summary>
        /// Highest file number before _buffer_no goes back to 1.
        /// </summary>
        private int BufferCnt = 100;

        /// <summary>
        /// When false, waveIn_DataAvailable discards whole buffers, which freezes the trigger
        /// state.
        /// </summary>
        private bool run = true;
        private int run_cnt = 0;
        private double axis_x_mux = 1;
        private double axis_y_mux = 1;

        /// <summary>
        /// Shared frame count that runs from the first trigger of a burst; seq_cnt_l and seq_cnt_r
        /// count the stored samples per channel, and seq_start_l/seq_start_r give the shared frame
        /// where each channel began.
        /// </summary>
        private int seq_cnt = 0;
        private int seq_cnt_l = 0;
        private int seq_cnt_r = 0;
        public int seq_start_l = 0;
        public int seq_start_r = 0;
        /// <summary>
        /// Set when a channel's burst ends while the other channel is still recording, so it cannot
        /// trigger again and overwrite its buffer before DataWrite runs and clears the flag.
        /// </summary>
        private bool inhibit_left = false;
        private bool inhibit_right = false;
        /// <summary>
        /// Number of quiet samples a channel needs before its burst ends; the left channel ends on
        /// the 51st and the right on the 201st.
        /// </summary>
        private int off_cnt_l = 50;
        private int off_cnt_r = 200;

        public AudioModuleView()
        {
            InitializeComponent();
            Version ver = System.Environment.OSVersion.Version;
            // Major version 6 or higher selects WASAPI and fills the device combo; earlier
            // versions fall back to WaveIn when capture starts.
            if (ver.Major >= 6)
            {
                // Windows Vista or later

                LoadWasapiDevicesCombo();
                wasapi = true;
            }
            else
            {
                wasapi = false;
            }
        }

        public string ModuleName
        {
            get
            {
                return "AudioModule";
            }
        }
        public bool Captured
        {
            get { return _captured; }
            set { _captured = value; }
        }
        public bool EnableLeft
        {
            get { return _enable_left; }
        }
        public bool EnableRight
        {
            get { return _enable_right; }
        }
        public UInt32 BufferNo
        {
            get { return _buffer_no; }
        }
        public string FileName
        {
            get { return string.Empty; }
        }
        public string NameX
        {
            get { return _name_x; }
        }
        public string NameY
        {
            get { return _name_y; }
        }
        public double SampleRate
        {
            get { return _samplerate; }
        }
        public int SampleNumber
        {
            get { return _samplenumber; }
        }
        public double NyquistRate
        {
            get { return 0; }
            set { }
        }
        public int ActualSamplingNumber
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Lists the active capture endpoints in the combo box and selects the first one, which
        /// buttonStart_Click casts to MMDevice for WasapiCapture.
        /// </summary>
        private void LoadWasapiDevicesCombo()
        {
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection vDeviceCol = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            Collection<MMDevice> devices = new Collection<MMDevice>();

            foreach (var device in vDeviceCol)
            {
                devices.Add(device);
            }

            comboDevices.ItemsSource = devices;
            if (comboDevices.Items.Count >= 1)
                comboDevices.SelectedIndex = 0;

        }

        private void buttonStart_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while a capture already exists, so a second click cannot open another
            // device.
            if (waveIn == null)
            {
                if (outputFilename == null) return;

                if (wasapi == false)
                {
                    this.waveIn = new WaveIn();
                    this.waveIn.WaveFormat = new WaveFormat(8000, 1);
                    labelWasapi.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    this.waveIn = new WaveIn();
                    // The WASAPI capture uses the device chosen in the combo box, with a 44.1 kHz
                    // two-channel format.
                    this.waveIn = new WasapiCapture((MMDevice)comboDevices.SelectedItem);
                    this.waveIn.WaveFormat = new WaveFormat(44100, 2);
                    labelWasapi.Visibility = System.Windows.Visibility.Visible;
                }

                // A capture without a format is reported to the user and abandoned before any
                // handler is attached.
                if (this.waveIn.WaveFormat == null)
                {
                    MessageBox.Show("Could not open audio device");
                    return;
                }
                else
                {
                    // The sample rate is kept because filter_BiQuad uses it to design its low-pass
                    // filter.
                    _samplerate = waveIn.WaveFormat.SampleRate;
                    labelWaveformat.Content = waveIn.WaveFormat.SampleRate.ToString();
                    labelChannel.Content = waveIn.WaveFormat.Channels.ToString();
                    labelBitsPerSample.Content = waveIn.WaveFormat.BitsPerSample.ToString();

                    // The handlers are attached before StartRecording so that the first buffer and
                    // a stop event both reach them.
                    this.waveIn.DataAvailable += waveIn_DataAvailable;
                    this.waveIn.RecordingStopped += waveIn_RecordingStopped;
                    this.waveIn.StartRecording();
                    // The Start button stays disabled until waveIn_RecordingStopped enables it
                    // again.
                    this.buttonStart.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Runs after StopRecording; it disposes the capture and sets waveIn to null so the next
        /// Start builds a new one, then enables the button through the Dispatcher because this
        /// event can arrive off the UI thread.
        /// </summary>
        void waveIn_RecordingStopped(object sender, EventArgs e)
        {
            this.waveIn.Dispose();
            this.waveIn = null;
            if (this.writer != null)
                this.writer.Close();
            this.writer = null;
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new ThreadStart(delegate()
                {
                    this.buttonStart.IsEnabled = true;
                }));
        }

        /// <summary>
        /// Processes each captured buffer, usually off the UI thread, which is why every control
        /// change goes through Dispatcher.Invoke.
        /// </summary>
        void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            if(run == false)return;

            // Flashes the run label as a heartbeat: green at count 0, clear at 50, over a
            // 100-buffer cycle.
            if (run_cnt == 0)
            {
                this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelRun.Background = Brushes.Green;
                    }));
            }
            else if (run_cnt == 50)
            {
                this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelRun.Background = Brushes.Transparent;
                    }));
            }

            run_cnt++;
            if (run_cnt >= 100) run_cnt = 0;


            byte[] r_aryByteData = e.Buffer;
            // Stores the byte count of the buffer, not the frame count.
            _samplenumber = e.BytesRecorded;

            // Each 4-byte step is one stereo frame of two little-endian 16-bit samples, left
            // first.
            for (int readAryCnt = 0; readAryCnt < e.BytesRecorded; readAryCnt += 4)
            {
                float sample32_left, sample32_right;
                short sample16_left, sample16_right;

                sample16_left = (short)((r_aryByteData[readAryCnt + 1] << 8) | r_aryByteData[readAryCnt + 0]);
                sample16_right = (short)((r_aryByteData[readAryCnt + 3] << 8) | r_aryByteData[readAryCnt + 2]);

                // Scales a sample into [-1, 1): bytes 0x00,0x40 give 16384, which is 0.5, and
                // 0x00,0xC0 give -16384, which is -0.5.
                sample32_left = sample16_left / 32768f;
                sample32_right = sample16_right / 32768f;

                // The meters show only the first frame of each buffer, which keeps the number of
                // UI calls low.
                if (readAryCnt == 0)
                {
                    this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Send,
                        new ThreadStart(delegate()
                        {
                            progressBarLeft.Value = sample32_left;
                            progressBarRight.Value = sample32_right;
                        }));
                }

                if (_enable_left)
                {
                    if (trigger_left == false)
                    {
                        // Only a positive crossing starts a burst: with left_in 0.25, a sample of
                        // 0.3 triggers and -0.3 does not.
                        if (sample32_left > left_in && inhibit_left == false)
                        {
                            trigger_left = true;
                            seq_cnt_l = 0;
                            // The shared count restarts only when the other channel is idle, so a
                            // channel that joins late gets its offset; for example, if left
                            // triggered first and seq_cnt is 120 when right triggers, seq_start_r
                            // becomes 120.
                            if (trigger_right == false) seq_cnt = 0;
                            seq_start_l = seq_cnt;

                            this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelLeftTrigger.Background = Brushes.Red;
                    }));
                        }
                    }
                    else
                    {
                        // Hysteresis band: with left_out 0.1, samples between -0.1 and 0.1 count
                        // as quiet.
                        if (sample32_left > -left_out && sample32_left < left_out)
                        {
                            off_cnt_left++;
                            if (off_cnt_left > off_cnt_l)
                            {
                                trigger_left = false;
                                // The files are written only when both channels are idle;
                                // otherwise this channel is inhibited until the other one finishes
                                // and DataWrite clears the flag.
                                if (trigger_right == false)
                                    DataWrite(seq_cnt, seq_start_l, seq_cnt_l, seq_start_r, seq_cnt_r);
                                else
                                    inhibit_left = true;

                                this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelLeftTrigger.Background = Brushes.Transparent;
                    }));
                            }
                        }
                        else
                        {
                            off_cnt_left = 0;
                        }
                    }
                }

                if (_enable_right)
                {
                    if (trigger_right == false)
                    {
                        if (sample32_right > right_in && inhibit_right == false)
                        {
                            trigger_right = true;
                            seq_cnt_r = 0;
                            if (trigger_left == false) seq_cnt = 0;
                            seq_start_r = seq_cnt;

                            this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelRightTrigger.Background = Brushes.Red;
                    }));
                        }
                    }
                    else
                    {
                        if (sample32_right > -right_out && sample32_right < right_out)
                        {
                            off_cnt_right++;
                            if (off_cnt_right > off_cnt_r)
                            {
                                trigger_right = false;
                                if (trigger_left == false)
                                    DataWrite(seq_cnt, seq_start_l, seq_cnt_l, seq_start_r, seq_cnt_r);
                                else
                                    inhibit_right = true;
                                this.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new ThreadStart(delegate()
                    {
                        labelRightTrigger.Background = Brushes.Transparent;
                    }));
                            }
                        }
                        else
                        {
                            off_cnt_right = 0;
                        }
                    }
                }

                // Storing runs after the trigger checks, so the crossing sample becomes index 0
                // and the frame that ends a burst is not stored.
                if (trigger_left == true)
                {
                    // When a channel's buffer is full, OverMemory ends and flushes both channels.
                    if (mem_size > seq_cnt_l)
                    {
                        mem_l[seq_cnt_l] = sample32_left;
                        seq_cnt_l++;
                    }
                    else
                    {
                        OverMemory();
                    }
                }

                if (trigger_right == true)
                {
                    if (mem_size > seq_cnt_r)
                    {
                        mem_r[seq_cnt_r] = sample32_right;
                        seq_cnt_r++;
                    }
                    else
                    {
                        OverMemory();
                    }
                }

                // The shared timeline advances only while at least one channel is recording, so
                // seq_cnt is the length of the combined burst.
                if (trigger_left == true || trigger_right == true)
                    seq_cnt++;
            }

        }

        /// <summary>
        /// Ends both bursts at once, clears the inhibit flags, writes what was captured, and clears
        /// both trigger lamps on the UI thread.
        /// </summary>
        private void OverMemory()
        {
            trigger_left = false;
            trigger_right = false;
            inhibit_left = false;
            inhibit_right = false;
            DataWrite(seq_cnt, seq_start_l, seq_cnt_l, seq_start_r, seq_cnt_r);
            //left
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new ThreadStart(delegate()
                {
                    labelLeftTrigger.Background = Brushes.Transparent;
                }));
            //right
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new ThreadStart(delegate()
                {
                    labelRightTrigger.Background = Brushes.Transparent;
                }));
        }

        /// <summary>
        /// master is the shared frame count; start_l, start_r, cnt_l and cnt_r place and size each
        /// channel's samples within it.
        /// </summary>
        private void DataWrite(int master, int start_l, int cnt_l, int start_r, int cnt_r)
        {
            _buffer_no++;
            // For example, with BufferCnt 100, number 100 is followed by 101, which wraps back to
            // 1.
            if (_buffer_no > BufferCnt) _buffer_no = 1;

            // Noise rejection runs before smoothing, so the filters see the zeroed samples.
            if (noise_reject != 0)
            {
                if (_enable_left) mem_l = filter_noise(mem_l, cnt_l, noise_reject);
                if (_enable_right) mem_r = filter_noise(mem_r, cnt_r, noise_reject);
            }

            // Case 2 applies the Gaussian kernel three times in a row, which widens the smoothing.
            switch (filter_index)
            {
                case 1:
                    if (_enable_left) mem_l = filter_mean5(mem_l, cnt_l);
                    if (_enable_right) mem_r = filter_mean5(mem_r, cnt_r);
                    break;
                case 2:
                    if (_enable_left) mem_l = filter_gauss(mem_l, cnt_l);
                    if (_enable_right) mem_r = filter_gauss(mem_r, cnt_r);
                    if (_enable_left) mem_l = filter_gauss(mem_l, cnt_l);
                    if (_enable_right) mem_r = filter_gauss(mem_r, cnt_r);
                    if (_enable_left) mem_l = filter_gauss(mem_l, cnt_l);
                    if (_enable_right) mem_r = filter_gauss(mem_r, cnt_r);
                    break;
                case 3:
                    if (_enable_left) mem_l = filter_BiQuad(2500.0f, mem_l, cnt_l);
                    if (_enable_right) mem_r = filter_BiQuad(1000.0f, mem_r, cnt_r);
                    break;            
            }

            StreamWriter sw;
            try
            {
                // StreamWriter replaces any file with the same name, so each number in the ring
                // holds only its latest burst.
                sw = new StreamWriter(dir.BaseDir + "sampling" + _buffer_no.ToString() + ".csv");
                if (_enable_left && _enable_right)
                {
                    sw.WriteLine("Waveform,CH1,Ch2");
                    for (int j = 0; j < master; j++)
                    {
                        // Rows follow the shared timeline, and a channel shows 0 before its start;
                        // with start_l 0 and start_r 3, rows 0 to 2 have 0 in the right column and
                        // row 5 uses mem_r[2].
                        if (start_l <= j && start_r <= j)
                            sw.WriteLine((j * axis_y_mux).ToString() + "," + (mem_l[j - start_l] * axis_x_mux).ToString() + "," + (mem_r[j - start_r] * axis_x_mux).ToString());
                        else if (start_r <= j)
                            sw.WriteLine((j * axis_y_mux).ToString() + ",0," + (mem_r[j - start_r] * axis_x_mux).ToString());
                        else if (start_l <= j)
                            sw.WriteLine((j * axis_y_mux).ToString() + "," + (mem_l[j - start_l] * axis_x_mux).ToString() + ",0");
                        else
                            sw.WriteLine((j * axis_y_mux).ToString() + ",0,0");
                    }
                }
                else if (_enable_left)
                {
                    // The single-channel layouts write the unscaled index and sample.
                    sw.WriteLine("Waveform,CH1");
                    for (int j = 0; j < master; j++)
                    {
                        sw.WriteLine(j.ToString() + "," + mem_l[j].ToString());
                    }
                }
                else if (_enable_right)
                {
                    sw.WriteLine("Waveform,Ch2");
                    for (int j = 0; j < master; j++)
                    {
                        sw.WriteLine(j.ToString() + "," + mem_r[j].ToString());
                    }
                }

                sw.Close();

                // The per-channel files contain only that channel's filtered samples, one per
                // line, and cnt_l or cnt_r lines long.
                if(_enable_left)
                {
                    sw = new StreamWriter(dir.BaseDir + "sample_l" + _buffer_no.ToString() + ".csv");
                    for (int j = 0; j < cnt_l; j++)
                    {
                        sw.WriteLine(mem_l[j].ToString());
                    }

                    sw.Close();

                }
                if (_enable_right)
                {
                    sw = new StreamWriter(dir.BaseDir + "sample_r" + _buffer_no.ToString() + ".csv");
                    for (int j = 0; j < cnt_r; j++)
                    {
                        sw.WriteLine(mem_r[j].ToString());
                    }

                    sw.Close();

                }
            }
            catch
            {
                // A file error drops the rest of the write, but the inhibit flags are still
                // cleared so triggering can resume; _captured is not set.
                inhibit_left = false;
                inhibit_right = false;
                return;
            }

            inhibit_left = false;
            inhibit_right = false;
            _captured = true;
        }
        /// <summary>
        /// Returns a new array as long as src in which samples with magnitude below noise become 0;
        /// with noise 0.1, 0.05 becomes 0 and -0.2 is kept. Entries at or past len are 0.
        /// </summary>
        private float[] filter_noise(float[] src, int len, float noise)
        {
            int q = src.Length;
            float[] dst = new float[q];
            for (int j = 0; j < len; j++)
            {
                float tmp = Math.Abs(src[j]);
                if(
                    tmp < noise
                    )
                {
                    dst[j] = 0;
                }
                else
                {
                    dst[j] = src[j];
                }
            }
            return dst;
        }
        /// <summary>
        /// Three-point moving average that counts the edge sample twice at each end, so dst[0] is
        /// (2·src[0] + src[1]) / 3.
        /// </summary>
        private float[] filter_mean3(float[] src, int len)
        {
            int q = src.Length;
            float[] dst = new float[q];
            for (int j = 0; j < len; j++)
            {
                if(j == 0)
                {
                    dst[j] = (src[j] + src[j] + src[j + 1]) / 3;
                }
                else if(j == len-1)
                {
                    dst[j] = (src[j - 1] + src[j] + src[j]) / 3;
                }
                else
                    {
                    dst[j] = (src[j - 1] + src[j] + src[j+1]) / 3;
                }
            }
            return dst;
        }
        /// <summary>
        /// Five-point moving average that repeats edge samples in place of missing neighbours; for
        /// example, dst[0] is (3·src[0] + src[1] + src[2]) / 5.
        /// </summary>
        private float[] filter_mean5(float[] src, int len)
        {
            int q = src.Length;
            float[] dst = new float[q];
            for (int j = 0; j < len; j++)
            {
                if(j == 0)
                {
                    dst[j] = (src[j] + src[j] + src[j]  + src[j + 1] + src[j + 2]) / 5;
                }
                else if (j == 1)
                {
                    dst[j] = (src[j - 1] + src[j -1] + src[j] + src[j + 1] + src[j + 2]) / 5;
                }
                else if (j == len - 2)
                {
                    dst[j] = (src[j - 2] + src[j - 1] + src[j] + src[j + 1] + src[j + 1]) / 5;
                }
                else if (j == len - 1)
                {
                    dst[j] = (src[j - 2] + src[j - 1] + src[j] + src[j] + src[j]) / 5;
                }
                else
                    {
                    dst[j] = (src[j - 2] + src[j - 1] + src[j] + src[j+1] + src[j+2]) / 5;
                }
            }
            return dst;
        }
        /// <summary>
        /// Binomial weights 1, 4, 6, 4, 1 over 16, which sum to 1 so a constant signal passes
        /// through unchanged.
        /// </summary>
        float[] GK = { 0.0625f, 0.25f, 0.375f, 0.25f, 0.0625f };

        /// <summary>
        /// Same edge scheme as filter_mean5, but with weights from GK; output entries past len stay
        /// 0.
        /// </summary>
        private float[] filter_gauss(float[] src, int len)
        {
            int q = src.Length;
            float[] dst = new float[q];

            for (int j = 0; j < len; j++)
            {
                if (j == 0)
                {
                    dst[j] = src[j] * GK[0] + src[j] * GK[1] + src[j] * GK[2] + src[j + 1] * GK[3] + src[j + 2] * GK[4];
                }
                else if (j == 1)
                {
                    dst[j] = src[j - 1] * GK[0] + src[j - 1] * GK[1] + src[j] * GK[2] + src[j + 1] * GK[3] + src[j + 2] * GK[4];
                }
                else if (j == len - 2)
                {
                    dst[j] = src[j - 2] * GK[0] + src[j - 1] * GK[1] + src[j] * GK[2] + src[j + 1] * GK[3] + src[j + 1] * GK[4];
                }
                else if (j == len - 1)
                {
                    dst[j] = src[j - 2] * GK[0] + src[j - 1] * GK[1] + src[j] * GK[2] + src[j] * GK[3] + src[j] * GK[4];
                }
                else
                {
                    dst[j] = src[j - 2] * GK[0] + src[j - 1] * GK[1] + src[j] * GK[2] + src[j+1] * GK[3] + src[j+2] * GK[4];
                }
            }
            return dst;
        }

        /// <summary>
        /// Builds a new NAudio low-pass BiQuad for each call, with Q 0.5 and the rate from
        /// buttonStart_Click, so filter state never carries over between bursts or channels.
        /// </summary>
        private float[] filter_BiQuad(float freq, float[] src, int len)
        {
            NAudio.Dsp.BiQuadFilter vBQF;
            vBQF = NAudio.Dsp.BiQuadFilter.LowPassFilter((float)_samplerate, freq, 0.5f);
            float[] buf = new float[src.Length];
            for (int j = 0; j < len; j++) buf[j] = vBQF.Transform(src[j]);

            return buf;
        }

        /// <summary>
        /// Only asks the capture to stop; the cleanup happens in waveIn_RecordingStopped.
        /// </summary>
        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            if (waveIn != null)
            {
                this.waveIn.StopRecording();
            }
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This handler can fire while InitializeComponent is still assigning the named
            // controls, so it returns until all of them exist.
            if (textBoxLeftTrigger == null) return;
            if (textBoxLeftOff == null) return;
            if (textBoxRightTrigger == null) return;
            if (textBoxRightOff == null) return;
            if (textBoxNoiseReduction == null) return;
            if (checkBoxNoiseReduction == null) return;
            if (textBoxBufferCnt == null) return;
            if (textBoxXAxisName == null) return;
            if (textBoxYAxisName == null) return;
            if (textBoxXAxisMultiple == null) return;
            if (textBoxYAxisMultiple == null) return;

            _name_x = textBoxXAxisName.Text;
            _name_y = textBoxYAxisName.Text;
            // A value that fails to parse leaves its field unchanged and puts a default text back
            // in the box.
            try
            {
                axis_x_mux = double.Parse(textBoxXAxisMultiple.Text);
            }
            catch
            {
                textBoxXAxisMultiple.Text = "1.0";
            }

            try
            {
                axis_y_mux = double.Parse(textBoxYAxisMultiple.Text);
            }
            catch
            {
                textBoxYAxisMultiple.Text = "1.0";
            }
            try
            {
                left_in = float.Parse(textBoxLeftTrigger.Text);
            }
            catch
            {
                textBoxLeftTrigger.Text = "0.25";
            }
            try
            {
                left_out = float.Parse(textBoxLeftOff.Text);
            }
            catch
            {
                textBoxLeftOff.Text = "0.1";
            }
            try
            {
                right_in = float.Parse(textBoxRightTrigger.Text);
            }
            catch
            {
                textBoxRightTrigger.Text = "0.25";
            }
            try
            {
                right_out = float.Parse(textBoxRightOff.Text);
            }
            catch
            {
                textBoxRightOff.Text = "0.1";
            }
            try
            {
                // An unchecked box sets noise_reject to 0, which makes DataWrite skip noise
                // rejection.
                if (checkBoxNoiseReduction.IsChecked == true)
                    noise_reject = float.Parse(textBoxNoiseReduction.Text);
                else
                    noise_reject = 0;
            }
            catch
            {
                textBoxNoiseReduction.Text = "0.0";
            }
            try
            {
                BufferCnt = int.Parse(textBoxBufferCnt.Text);
            }
            catch
            {
                textBoxBufferCnt.Text = "100";
            }

        }
        private void checkBoxNoiseReduction_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBoxNoiseReduction == null) return;
            if (textBoxNoiseReduction == null) return;
            if (checkBoxNoiseReduction.IsChecked == true)
            {
                try
                {
                    noise_reject = float.Parse(textBoxNoiseReduction.Text);
                }
                catch
                {
                    textBoxNoiseReduction.Text = "0.1";
                }
            }
            else
                noise_reject = 0;
        }

        /// <summary>
        /// Reallocates both burst buffers with the new size, which discards any samples they held;
        /// text that fails to parse leaves the size at 30000.
        /// </summary>
        private void textBoxMemory_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (textBoxMemory == null) return;
            mem_size = 30000;
            try
            {
                mem_size = int.Parse(textBoxMemory.Text);
            }
            catch
            {
                textBoxMemory.Text = "30000";
            }
            mem_l = new float[mem_size];
            mem_r = new float[mem_size];

        }

        private void comboBoxFilter_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts with index 2, the triple Gaussian smoothing in DataWrite.
            comboBoxFilter.SelectedIndex = 2;
        }

        private void comboBoxFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxFilter == null) return;

            filter_index = comboBoxFilter.SelectedIndex;
        }

        private void radioButtonRun_Checked(object sender, RoutedEventArgs e)
        {
            if (radioButtonRunOn == null) return;
            if (radioButtonRunOff == null) return;

            // Turning Run off makes waveIn_DataAvailable discard buffers and clears the heartbeat
            // lamp here, because no more buffers will reach the code that clears it.
            if (radioButtonRunOn.IsChecked == true)
                run = true;
            else
            {
                run = false;
                labelRun.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// A disabled channel neither triggers nor stores samples, and DataWrite neither filters
        /// nor writes it.
        /// </summary>
        private void checkBoxChEnable(object sender, RoutedEventArgs e)
        {
            if (checkBoxLeft == null) return;
            if (checkBoxRight == null) return;

            if (checkBoxLeft.IsChecked == true)
                _enable_left = true;
            else
                _enable_left = false;

            if (checkBoxRight.IsChecked == true)
                _enable_right = true;
            else
                _enable_right = false;

        }
    }
}
