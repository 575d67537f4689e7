/*
 * A WPF user control, exported through MEF as an IPlugin, turns one or two channels of numeric
 * text files into power spectra. Processing reads each selected channel with ReadCSV, transforms
 * it with FFT, derives the bin resolution from NyquistRate, and writes a frequency/power CSV with
 * WriteCSV_fft. The resolution field must be computed before WriteCSV_fft runs, because the writer
 * reads it. NyquistRate must be set by the caller beforehand, or every frequency is written as
 * zero. When both channels run, CH2 overwrites the file name, sample count and resolution left by
 * CH1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PluginModule.Core;
using System.ComponentModel.Composition;
using System.IO;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;

namespace FFTModule
{
    [Export(typeof(IPlugin))]
    [ExportMetadata("ModuleName", "FFTModule")]
    [ExportMetadata("ModuleId", 2)]
    public partial class FFTModuleView : UserControl, IPlugin
    {
        private string _filename;
        public string ModuleName
        {
            get
            {
                return "FFTModule";
            }
        }
        /// <summary>
        /// The setter ignores its value, so Captured always reads false.
        /// </summary>
        public bool Captured { get { return false; } set { } }

        public bool EnableLeft { get { return false; } }

        public bool EnableRight { get { return false; } }

        public uint BufferNo { get { return 0; } }

        public string FileName { get { return _filename; } }

        public string NameX { get { return _name_x; } }

        public string NameY { get { return _name_y; } }

        public double SampleRate { get { return 0; } }

        public int SampleNumber { get { return 0; } }

        private string _name_x = "Power";
        private string _name_y = "Frequency [KHz]";
        private double _nyquistrate = 0;
        public double NyquistRate
        {
            get { return _nyquistrate; }
            set { _nyquistrate = value; }
        }
        public int ActualSamplingNumber
        {
            get { return _actualsamplingnumber; }
            set { _actualsamplingnumber = value; }
        }
        public int _actualsamplingnumber = 0;

        private double resolution = 0;

        public FFTModuleView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A channel is processed only when its flag is true and its radio button is checked. The
        /// returned text reports the input sample count, not the spectrum length.
        /// </summary>
        public string Processing(string l, string r, bool ch1, bool ch2)
        {
            string result = string.Empty;
            if (ch1 && radioButtonCh1.IsChecked == true)
            {
                float[] buffer = ReadCSV(l);
                double[] fft = FFT(buffer);
                _actualsamplingnumber = fft.Length;
                // Frequency step per output bin: for example, NyquistRate 500 with 1024 bins gives
                // 0.48828125.
                resolution = _nyquistrate / _actualsamplingnumber;
                _filename = WriteCSV_fft(l, @"CH1", fft);
                result += @"CH1: FFT " + buffer.Length.ToString()+"\n";
            }
            if (ch2 && radioButtonCh2.IsChecked == true)
            {
                float[] buffer = ReadCSV(r);
                double[] fft = FFT(buffer);
                _actualsamplingnumber = fft.Length;
                resolution = _nyquistrate / _actualsamplingnumber;
                _filename = WriteCSV_fft(r, @"CH2", fft);
                result += @"CH2: FFT " + buffer.Length.ToString() + "\n";
            }
            // The labels show the last channel processed, or the previous values if neither
            // channel ran.
            labelNyquistRate.Content = _nyquistrate.ToString();
            labelSamplingNumber.Content = _actualsamplingnumber.ToString();
            labelResolution.Content = resolution.ToString();
            return result;
        }


        /// <summary>
        /// 高速フーリエ変換（高速離散フーリエ変換） [input:配列real, output:配列ret ]
        /// </summary>
        /// <param name="real"> 波形記録</param>
        /// <returns> 周波数記録</returns>
        private double[] FFT(float[] real)
        {
            int n = real.Length;
            if (n == 0)
                return new double[0];

            /* 複素数に変換 */
            Complex[] cmplx = new Complex[n];
            for (int i = 0; i < n; i++)
                cmplx[i] = new Complex(real[i], 0);
            /* Fourier変換 */
            Fourier.Forward(cmplx, FourierOptions.Matlab);

            /* 複素数→周波数 */
            n = cmplx.Length / 2;
            if (n == 0)
                return new double[0];
            double[] ret = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Power is the squared magnitude of each complex bin.
                ret[i] = Math.Pow(cmplx[i].Magnitude, 2);
            }

            return ret;
        }
        /// <summary>
        /// Reads the file in two passes: the first counts the lines that parse as a float, and the
        /// second fills an array of exactly that size. Headers, blank lines and multi-column lines
        /// are skipped silently. Parsing follows the current culture.
        /// </summary>
        private float[] ReadCSV(string name)
        {
            using (var sr = new StreamReader(name))
            {
                int i = 0;
                float data;

                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    try
                    {
                        data = float.Parse(line);
                        i++;
                    }
                    catch
                    {

                    }
                }
                float[] result = new float[i];
                int j = 0;

                sr.Close();
                using (var sr1 = new StreamReader(name))
                {

                    // The j bound keeps the second pass inside the array if it finds more parsable
                    // lines than the first.
                    while (!sr1.EndOfStream && j < result.Length)
                    {
                        var line = sr1.ReadLine();
                        try
                        {
                            result[j++] = float.Parse(line);
                        }
                        catch
                        {

                        }
                    }
                    sr1.Close();
                    return result;
                }
            }
        }
        private string WriteCSV_fft(string name, string ch, double[] fft)
        {
            int j = 0;
            // The suffix is appended to the full input name, so "data.csv" becomes
            // "data.csv_fftCH1.csv". Any existing file with that name is overwritten.
            string fn = name + @"_fft" + ch + @".csv";
            using (var sw = new StreamWriter(fn))
            {
                sw.WriteLine(@"FFT," + ch);
                foreach (var s in fft)
                {
                    // The first column is the bin frequency: with a resolution of 0.5, bin 3 is
                    // written as 1.5.
                    sw.WriteLine((j * resolution).ToString() + @"," + s.ToString());
                    j++;
                }
                sw.Close();
            }
            return fn;
        }
    }
}
