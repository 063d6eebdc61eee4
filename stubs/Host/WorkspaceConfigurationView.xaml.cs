// Stand-in for the host program's job presets view (see WorkspaceConfigurationView.xaml).
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class WorkspaceConfigurationView : UserControl
    {
        public WorkspaceConfigurationView()
        {
            InitializeComponent();
        }
    }
}
