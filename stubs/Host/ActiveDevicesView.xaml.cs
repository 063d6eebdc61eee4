// Stand-in for the host program's ActiveDevicesView (see ActiveDevicesView.xaml); its view model is the one
// paired with it through ViewModelLocationProvider.
using System.Windows;
using System.Windows.Controls;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class ActiveDevicesView : UserControl
    {
        public ActiveDevicesView()
        {
            InitializeComponent();
            ViewModelLocationProvider.AutoWireViewModel(this, (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel);
        }
    }
}
