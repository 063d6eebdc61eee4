using MahApps.Metro.Controls;

using System.Windows;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for ImageProviderConfigDialog.xaml: the list of configured image
    /// providers with add, rename and remove.
    /// </summary>
    public partial class ImageProviderConfigDialog : MetroWindow
    {
        public ImageProviderConfigDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
