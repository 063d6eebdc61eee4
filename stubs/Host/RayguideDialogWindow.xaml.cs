// Stand-in for the host program's dialog window (see RayguideDialogWindow.xaml).
using System.Windows;

namespace OBNELIN.Marker.Common.GUI
{
    public partial class RayguideDialogWindow : Window
    {
        public RayguideDialogWindow()
        {
            InitializeComponent();
        }
    }
}
