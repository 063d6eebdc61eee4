using MahApps.Metro.Controls;

using System.Windows;
using System.Windows.Data;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// MainWindowViewModel creates its submodels (MarkModel, MeasureModel,
        /// DeviceCalibrationModel) in Initialize, after the shell got it as DataContext, and does
        /// not announce them. The pages bound to them read them again once the window is shown.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            foreach (var page in new FrameworkElement[] { NewPage, AnalyzePage, MaintenancePage })
            {
                BindingOperations.GetBindingExpression(page, DataContextProperty)?.UpdateTarget();
            }
        }
    }
}
