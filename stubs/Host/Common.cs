// Stand-ins for small parts of the host program: its GUI settings (OBNELIN.Marker.GUI.Common), its
// permission manager (OBNELIN.Marker.GUI.Common.Permission), its open-file dialog
// (OBNELIN.UI.Common) and its scanner library (OBNELIN.SPICE3), whose assembly version is logged.
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.GUI.Common
{
    /// <summary>
    /// The host's GUI settings, stored as configuration "Gui".
    /// </summary>
    public class GuiConfiguration
    {
        public bool DisableDeviceLoadingOnStartup { get; set; }

        public LoggerConfiguration NotificationLoggerConfiguration { get; set; } = new LoggerConfiguration();
    }
}

namespace OBNELIN.Marker.GUI.Common.Permission
{
    /// <summary>
    /// The user's permission to change the host's settings. This stand-in has no source of
    /// permissions: it grants nothing.
    /// </summary>
    public class RayguidePermissionManager
    {
        private bool _isPermitted;

        /// <summary>
        /// Loads the permission (askUser: whether the host may ask the user for it). Returns
        /// whether it is granted: here never.
        /// </summary>
        public bool LoadPermission(bool askUser)
        {
            _isPermitted = false;
            return _isPermitted;
        }

        /// <summary>
        /// Stores the loaded state in the host's data folder.
        /// </summary>
        public void SavePermission()
        {
            Directory.CreateDirectory(MarkerAPI.DataDirectory);
            File.WriteAllText(Path.Combine(MarkerAPI.DataDirectory, "Permission.txt"), _isPermitted.ToString());
        }
    }
}

namespace OBNELIN.UI.Common
{
    /// <summary>
    /// The host's open-file dialog: Dialog carries the title and default extension.
    /// </summary>
    public class RayguideOpenFileDialog
    {
        public CommonOpenFileDialog Dialog { get; } = new CommonOpenFileDialog();

        public string Filter { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Returns true when the user chose a file (then in FileName).
        /// </summary>
        public bool ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Dialog.Title,
                DefaultExt = Dialog.DefaultExtension,
                Filter = Filter,
            };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            FileName = dialog.FileName;
            return true;
        }
    }
}

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// A scanner configuration of the host's scanner library; only its assembly is used.
    /// </summary>
    public class ScannerConfig
    {
    }
}
