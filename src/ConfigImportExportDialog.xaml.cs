/*
 * Code-behind for a WPF user control whose only logic loads its markup-defined content on
 * construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for ConfigImportExportDialog.xaml
    /// </summary>
    public partial class ConfigImportExportDialog : UserControl
    {
        public ConfigImportExportDialog() {
            // Builds the element tree from markup, so named elements stay null until this returns.
            InitializeComponent();
        }
    }
}
