/*
 * Drives the main window: on every WPF render frame it reads the device plugin from the view
 * model, and when that plugin reports a finished capture it checks that the buffer's CSV files can
 * be opened, then plots them or hands them to the selected FFT or F2F plugin. The view model set
 * as DataContext supplies the device and application containers and the id lookup used by the
 * menu. The sampling file path built for the latest capture is kept in the util field so that Save
 * can copy it. Clearing the Captured flag at the end of a frame is what stops the same buffer
 * being handled again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using AudioModule;
using MemoryModule;
using FFTModule;
using F2fModule;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using PluginModule.Core;
using PluginModule.Core.MVVM;

namespace WaveformLab
{
    // <summary>
    // メインウィンドウを表すクラス
    // Interaction logic for WaveWindow.xaml
    // </summary>
    public partial class WaveWindow : Window
    {
       
        enum SignalProcessing
        {
            None,
            FFT,
            F2F,
        };

        SignalProcessing Proc;
        /// <summary>
        /// Device plugin view, fetched again from the device container at the start of each render
        /// frame and read by FFTProc and F2FProc.
        /// </summary>
        AudioModuleView Dev;
        /// <summary>
        /// Taken from the application container just before FFTProc runs.
        /// </summary>
        FFTModuleView fftobj;
        /// <summary>
        /// Taken from the application container just before F2FProc runs.
        /// </summary>
        F2fModuleView f2fobj;
        /// <summary>
        /// Supplies the base directory of the capture CSV files and, in Name, the sampling file
        /// path built for the most recent capture, which Save copies.
        /// </summary>
        util dir;

        // <summary>
        // コンストラクタ
        // </summary>
        public WaveWindow()
        {
            this.InitializeComponent();
            // グラフ表示サイクルごとにイベント
            CompositionTarget.Rendering += CompositionTarget_Rendering;
            dir = new util();
        }

        // <summary>
        // グラフ表示サイクルごとに実行される処理
        // </summary>
        // <param name="sender">sender</param>
        // <param name="e">e</param>
        void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // The cast needs DataContext to be a WaveWindowViewModel; the device container must
            // hold an AudioModuleView or be empty, since other content makes the second cast
            // throw.
            WaveWindowViewModel viewmodel = (WaveWindowViewModel)this.DataContext;
            Dev = (AudioModuleView)viewmodel.ModuleDeviceContainer.Content;
            
            // Nothing to draw until a device plugin has been placed in the device container.
            if (Dev == null)
            {
                return;
            }
            
            // An empty name sends the switch below to its default case, which only plots the raw
            // sampling file.
            string appmodulename = viewmodel.ModuleApplicationName ?? string.Empty;           
            
            /*** 変換処理 ***/
            if (Dev.Captured == true)
            {
                // With both channels disabled there is nothing to analyse; Captured stays true, so
                // this check repeats on each frame.
                if((Dev.EnableLeft == false) && (Dev.EnableRight == false))
                {
                    return;
                }
                
                // File names carry the buffer number, so BufferNo 1 gives sampling1.csv,
                // sample_l1.csv and sample_r1.csv under BaseDir.
                string sampling = dir.BaseDir + "sampling" + Dev.BufferNo + ".csv";
                string name_l = dir.BaseDir + "sample_l" + Dev.BufferNo + ".csv";
                string name_r = dir.BaseDir + "sample_r" + Dev.BufferNo + ".csv";
                dir.Name = sampling;
                
                 // Opening and closing a reader only probes that the file can be read; if the
                 // sampling file cannot be opened the frame is skipped with Captured still set, so
                 // the check is retried on the next frame.
                 try
                {
                    StreamReader sr_sampling = new StreamReader(sampling);
                    sr_sampling.Close();
                }
                catch
                {
                    return;
                }
                
                // A missing left file only aborts when the left channel is enabled; a disabled
                // channel's file may be absent.
                try
                {
                    StreamReader sr_sample_l = new StreamReader(name_l);
                    sr_sample_l.Close();
                }
                catch
                {
                    if (Dev.EnableLeft) return;
                }
                
                // Same rule for the right channel and its enable flag.
                try
                {
                    StreamReader sr_sample_r = new StreamReader(name_r);
                    sr_sample_r.Close();
                }
                catch
                {
                    if (Dev.EnableRight) return;
                }

                // Dispatches on the application plugin's ModuleName, so the names here must match
                // those the plugins report.
                switch (appmodulename)
                {
                    case "FFTModule":
                        // The FFT plugin writes its results and the graph then loads its FileName
                        // with its own axis names, so FFTProc must run before LoadCsv.
                        fftobj = (FFTModuleView)viewmodel.ModuleApplicationContainer.Content;
                        // 周波数応答変換
                        FFTProc(name_l, name_r);
                        Graph.LoadCsv(fftobj.FileName, fftobj.NameX, fftobj.NameY);
                        Graph.ShowAxis();
                        break;

                	case "F2fModule":
                        // Here the raw sampling data is plotted first, then F2F runs on the
                        // channel files with the device's seq_start values.
                        f2fobj = (F2fModuleView)viewmodel.ModuleApplicationContainer.Content;
                        // グラフ表示
                        Graph.LoadCsv(sampling, Dev.NameX, Dev.NameY);
                        Graph.ShowAxis();
                		// F2F処理
                		F2FProc(Dev.seq_start_l, Dev.seq_start_r, name_l, name_r);
                		break;

                    default:
                    	// グラフ表示
            			Graph.LoadCsv(sampling, Dev.NameX, Dev.NameY);
            			Graph.ShowAxis();
            			break;
                }

                // 音声データ取得済みフラグOFF
                Dev.Captured = false;
            }
            
        }

        // <summary>
        // FFT処理
        // </summary>
        private void FFTProc(string l, string r)
        {
            // ナイキスト周波数をセット
            fftobj.NyquistRate = Dev.SampleRate / 2d;
            // Both values come from the device for the current capture and are set before
            // Processing; the Nyquist rate set just above is half the sample rate, so 44100 Hz
            // gives 22050, and the returned text replaces the console content.
            fftobj.ActualSamplingNumber = Dev.SampleNumber;
            // FFT解析開始
            string rtn = fftobj.Processing(l, r, Dev.EnableLeft, Dev.EnableRight);
            // 解析結果をコンソールに出力
            textBoxConsole.Text = rtn;
        }

        // <summary>
        // F2F処理
        // </summary>
        private void F2FProc(int sl, int sr, string l, string r)
        {
            // F2F処理を開始
            string rtn = f2fobj.Processing(sl, sr, l, r, Dev.EnableLeft, Dev.EnableRight); 
            // 解析結果をコンソールに出力
            textBoxConsole.Text = rtn;
        }
        

        /// <summary>
        /// Shared Click handler for all menu items, routed by each item's Name.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            
            switch (item.Name)
            {
                case "Open":
                    Graph.OpenCsv("", "");
                    break;
                
                case "Save":
                    // The dialog only picks a target path; CheckFileExists is off so a new file
                    // name can be typed.
                    OpenFileDialog SaveFileDialog = new OpenFileDialog();
                    SaveFileDialog.Filter = ".csv files|*.csv";
                    SaveFileDialog.DefaultExt = ".csv";
                    SaveFileDialog.CheckFileExists = false;
                    if (SaveFileDialog.ShowDialog() == true) {
                        try{
                            // Copies the latest capture's sampling CSV without overwriting, so the
                            // copy fails when the target already exists; any failure shows the
                            // message instead of throwing.
                            File.Copy(dir.Name, SaveFileDialog.FileName);
                        }
                        catch{
                            MessageBox.Show("No effective data");
                        }
                    }
                    break;
                    
                case "FFT":
                	// Analysis plugins are selected by name, which SelectApplicationModule turns
                	// into a module id.
                	SelectApplicationModule("FFTModule");
                	break;
                
                case "F2F":
                	SelectApplicationModule("F2fModule");
                	break;
                
                case "Exit":
                    System.Windows.Application.Current.Shutdown();
                    break;
                
                case "Help":
                	System.Diagnostics.Process.Start("http://www.maker.example/");
                    break;

                case "Version":
                    // Shows the executing assembly's name followed by its version.
                    AssemblyName program = Assembly.GetExecutingAssembly().GetName();
                    MessageBox.Show(program.Name + " " + program.Version.ToString(), "Version");
                    break;
                
                default:
                    break;
            }
        }

        // <summary>
        // 信号処理モジュールを選択
        // </summary>
        private void SelectApplicationModule(string name)
        {
            WaveWindowViewModel viewmodel = (WaveWindowViewModel)this.DataContext;
            // Find returns null when no name matches, so the name must be one registered in the
            // view model constructor; its id is then passed to the select command.
            ModuleAttribute module = viewmodel.ApplicationModules.Find(m => m.ModuleName == name);
            viewmodel.ModuleApplicationSelectCommand.Execute(module.ModuleId);
        }

        /// <summary>
        /// Closing this window ends the whole application.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
