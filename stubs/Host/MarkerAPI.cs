// Stand-in for the host program's API (OBNELIN.Marker.MarkerAPI): the logger, configuration, devices
// and licences of the marking host that this program runs on.
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Shared;

namespace OBNELIN.Marker
{
    public class MarkerAPI : IDisposable
    {
        /// <summary>
        /// The host's data folder; each configuration level and the host log live below it.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBNELIN", "Marker");

        public MarkerAPI()
        {
            var target = new FileTarget("marker") { FileName = Path.Combine(DataDirectory, "Log", "Marker.log") };
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
            Logger = LogManager.GetLogger("Marker");
            ConfigurationManager = new ConfigurationManager(DataDirectory);
        }

        public Logger Logger { get; }

        public ConfigurationManager ConfigurationManager { get; }

        public DeviceManager DeviceManager { get; } = new DeviceManager();

        public ILicenseManager LicenseManager { get; } = new LicenseManager();

        public void Dispose()
        {
            LogManager.Flush();
        }
    }
}
