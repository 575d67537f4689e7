/*
 * Builds the view model and the window, gives the view model the window's two module containers
 * and makes it the window's data context. If CheckModule finds modules, the AudioModule device is
 * selected before the window is shown.
 */
using System.Windows;

namespace WaveformLab
{
    // <summary>
    // アプリケーションの起動
    // </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            WaveWindowViewModel viewmodel = new WaveWindowViewModel();
            WaveWindow window = new WaveWindow();
            viewmodel.ModuleDeviceContainer = window.ModuleDeviceContainer;
            viewmodel.ModuleApplicationContainer = window.ModuleApplicationContainer;
            window.DataContext = viewmodel;

            // MEFでモジュールを探し、デバイスモジュールを表示
            if (viewmodel.CheckModule())
            {
                ModuleAttribute device = viewmodel.DeviceModules.Find(m => m.ModuleName == "AudioModule");
                // The command runs with the module's id as its parameter.
                viewmodel.ModuleDeviceSelectCommand.Execute(device.ModuleId);
            }
            window.Show();
        }
    }
}
