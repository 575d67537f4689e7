using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PluginModule.Core;
using PluginModule.Core.MVVM;

namespace WaveformLab
{
    /// <summary>
    /// Interaction logic for WaveWindow.xaml
    /// </summary>
    public partial class WaveWindow : Window
    {
    }
}
