/*
 * Dialog closed by its OK button whose hyperlinks are treated as file names relative to
 * MarkerDirectory rather than as web addresses.
 */
using OBNELIN.ScanfieldManager;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for VersionDialog.xaml
    /// </summary>
    public partial class VersionDialog
    {
        public string MarkerDirectory { get; set; }

        public VersionDialog()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var filename = Path.Combine(MarkerDirectory, e.Uri.OriginalString);
            // A missing file is ignored and the event is left unhandled; an existing one is
            // started as a process and the navigation is marked handled.
            if (!File.Exists(filename)) return;

            ProcessStartInfo psi = new ProcessStartInfo(filename);
            Process.Start(psi);
            e.Handled = true;
        }
    }
}
