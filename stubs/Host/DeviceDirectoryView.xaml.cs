// Stand-in for the host program's DeviceDirectoryView (see DeviceDirectoryView.xaml); its view model is the one
// paired with it through ViewModelLocationProvider.
using System.Windows;
using System.Windows.Controls;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class DeviceDirectoryView : UserControl
    {
        public DeviceDirectoryView()
        {
            InitializeComponent();
            ViewModelLocationProvider.AutoWireViewModel(this, (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel);
        }
    }
}
