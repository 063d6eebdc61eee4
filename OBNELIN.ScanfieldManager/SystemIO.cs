using System;
using System.IO;
using System.IO.Compression;
using OBNELIN.ScanfieldManager.Calibration;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// The program's files and folders below the local application data folder, and the files of
    /// the host program on this machine.
    /// </summary>
    public sealed class SystemIO
    {
        private static readonly string _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBNELIN", "ScanfieldManager");

        private SystemIO()
        {
            Directory.CreateDirectory(LogDirectory);
        }

        public static SystemIO Instance { get; } = new SystemIO();

        public string LogDirectory { get; } = Path.Combine(_dataDirectory, "Log");

        /// <summary>
        /// The device configuration that the host's device service reads and edits.
        /// </summary>
        public string DevicesFile { get; } = Path.Combine(_dataDirectory, "Devices.json");

        public string WorkspaceConfigurationFile { get; } = Path.Combine(_dataDirectory, "WorkspaceConfiguration.json");

        /// <summary>
        /// The default database path.
        /// </summary>
        public string DatabaseFile { get; } = Path.Combine(_dataDirectory, "ScanfieldManager.db");

        public void SaveDeviceConfiguration(string json)
        {
            File.WriteAllText(DevicesFile, json);
        }

        public string LoadDeviceConfiguration()
        {
            return File.ReadAllText(DevicesFile);
        }

        /// <summary>
        /// Writes the devices file and the host's current workspaces into one zip, replacing an
        /// existing file at the path.
        /// </summary>
        public void ExportConfigurationZip(string path)
        {
            var workspaces = Calibrations.MarkerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(DevicesFile, Path.GetFileName(DevicesFile));
                using (var writer = new StreamWriter(zip.CreateEntry(Path.GetFileName(WorkspaceConfigurationFile)).Open()))
                {
                    writer.Write(workspaces);
                }
            }
        }

        /// <summary>
        /// Writes the two entries of an exported zip to DevicesFile and WorkspaceConfigurationFile.
        /// </summary>
        public void ImportConfigurationZip(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                zip.GetEntry(Path.GetFileName(DevicesFile)).ExtractToFile(DevicesFile, true);
                zip.GetEntry(Path.GetFileName(WorkspaceConfigurationFile)).ExtractToFile(WorkspaceConfigurationFile, true);
            }
        }

        /// <summary>
        /// The host program's own configuration folder on this machine.
        /// </summary>
        public string GetRayguidePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBNELIN", "Rayguide");
        }

        public string GetRayguideDevicePath()
        {
            return Path.Combine(GetRayguidePath(), "Devices.json");
        }

        public string GetRayguideWorkspacePath()
        {
            return Path.Combine(GetRayguidePath(), "WorkspaceConfiguration.json");
        }

        public bool RayguideInstallationExists()
        {
            return File.Exists(GetRayguideDevicePath()) && File.Exists(GetRayguideWorkspacePath());
        }
    }
}
