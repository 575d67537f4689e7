/*
 * A WPF control exported through MEF as an IPlugin decodes one or two channels with Decodef2f and
 * returns the text. Processing adds a line for each requested channel whose combo box is not at
 * index 0. decode maps that index to a CodeFormat and decodes with the direction set by the radio
 * buttons, trying forward and then reverse in Auto. Most IPlugin members return fixed values.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using PluginModule.Core;
using PeakDetectSolver;

namespace F2fModule
{
    [ExportMetadata("ModuleId", 3)]
    [ExportMetadata("ModuleName", "F2fModule")]
    [Export(typeof(IPlugin))]
    public partial class F2fModuleView : UserControl, IPlugin
    {
        public F2fModuleView()
        {
            InitializeComponent();
        }

        public string ModuleName
        {
            get { return "F2fModule"; }
        }

        public bool Captured
        {
            // A fixed value: the setter throws away what is assigned, so reads always return
            // false.
            get { return false; }
            set { return; }
        }

        public bool EnableLeft
        {
            get { return false; }
        }

        public bool EnableRight
        {
            get { return false; }
        }

        public uint BufferNo
        {
            get { return 0; }
        }
        public string FileName
        {
            get { return string.Empty; }
        }

        public string NameX
        {
            get { return string.Empty; }
        }

        public string NameY
        {
            get { return string.Empty; }
        }

        public double SampleRate
        {
            get { return 0.0; }
        }

        public int SampleNumber
        {
            get { return 0; }
        }

        public double NyquistRate
        {
            get { return 0.0; }
            set { return; }
        }

        public int ActualSamplingNumber
        {
            get { return 0; }
            set { return; }
        }

        private void comboBoxCh1_Loaded(object sender, RoutedEventArgs e)
        {
            // Index 1 is the default and decode maps it to CodeFormat.Form1. Index 0 turns the
            // channel off in Processing.
            comboBoxCh1.SelectedIndex = 1;
        }

        private void comboBoxCh2_Loaded(object sender, RoutedEventArgs e)
        {
            // Index 2 is the default and maps to CodeFormat.Form2.
            comboBoxCh2.SelectedIndex = 2;
        }

        /// <summary>
        /// Each channel that is enabled and not set to index 0 adds one newline-terminated line,
        /// for example "CH1: …\n". sl/sr become the start argument and l/r the name. If no channel
        /// qualifies, the result is an empty string.
        /// </summary>
        public string Processing(int sl, int sr, string l, string r, bool ch1, bool ch2)
        {
            string result = string.Empty;
            if (ch1 && comboBoxCh1.SelectedIndex != 0)
            {
                result += decode("CH1: ", sl, comboBoxCh1.SelectedIndex, l) + "\n";
            }
            if (ch2 && comboBoxCh2.SelectedIndex != 0)
            {
                result += decode("CH2: ", sr, comboBoxCh2.SelectedIndex, r) + "\n";
            }

            return result;
        }

        private string decode(string prefix, int start, int index, string name)
        {
            // Form1 also covers any index outside 1–4, so index 5 would decode as Form1.
            CodeFormat code = CodeFormat.Form1;
            switch (index)
            {
                case 1:
                    code = CodeFormat.Form1;
                    break;
                case 2:
                    code = CodeFormat.Form2;
                    break;
                case 3:
                    code = CodeFormat.Form3;
                    break;
                case 4:
                    code = CodeFormat.Form4;
                    break;
            }
            string result = string.Empty;
            // In Auto mode reverse runs only when the forward output starts with "ERROR". Its
            // result is returned even if it is also an error.
            if (Dir == ReadingDirection.Auto)
            {
                //Try forward direction
                result = new Decodef2f().Decoding(start, name, code, ReadingDirection.Forward);

                //Failed, then try reverse direction
                if (result.StartsWith("ERROR"))
                {
                    result = new Decodef2f().Decoding(start, name, code, ReadingDirection.Reverse);
                }
            }
            else
            {
                //Manual direction setting
                result = new Decodef2f().Decoding(start, name, code, Dir);
            }

            // The prefix goes in front of error text as well, so every channel line stays labeled.
            return prefix + result;
        }

        /// <summary>
        /// All three radio buttons share this handler. If none is checked, Dir keeps its earlier
        /// value.
        /// </summary>
        private void radioButtonDirection(object sender, RoutedEventArgs e)
        {
            if (radioButtonForward.IsChecked == true)
            {
                Dir = ReadingDirection.Forward;
            }
            else if (radioButtonReverse.IsChecked == true)
            {
                Dir = ReadingDirection.Reverse;
            }
            else if (radioButtonAuto.IsChecked == true)
            {
                Dir = ReadingDirection.Auto;
            }

        }


        /// <summary>
        /// Dir starts as Auto, and decode reads it on every call.
        /// </summary>
        private ReadingDirection Dir = ReadingDirection.Auto;
    }
}
