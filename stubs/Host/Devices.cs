// Stand-in for the host's devices (OBNELIN.Marker.Device, OBNELIN.Marker.Plugin): scan controllers
// with one scan head each. No hardware is reached: uploads and marking are logged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Plugin
{
    public class PluginMetadata
    {
        public string ShortLabel { get; set; }
    }

    /// <summary>
    /// A camera or other source of images.
    /// </summary>
    public interface IImageProvider
    {
        string Label { get; }
    }

    /// <summary>
    /// A camera with no hardware behind it; it only carries its label.
    /// </summary>
    public class Camera : IImageProvider
    {
        public Camera(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }
}

namespace OBNELIN.Marker.Device.ScanHead
{
    public class ScanHeadConfiguration
    {
        public string CorrectionFile { get; set; }
    }
}

namespace OBNELIN.Marker.Device.ScanController
{
    public class BaseScanController
    {
        private static readonly Logger _logger = LogManager.GetLogger("Marker");

        public PluginMetadata PluginMetadata { get; set; } = new PluginMetadata();

        public string IPAddress { get; set; }

        public List<ScanHeadConfiguration> ScanHeads { get; set; } = new List<ScanHeadConfiguration> { new ScanHeadConfiguration() };

        /// <summary>
        /// Sends the scan head configuration, with its correction file, to the controller.
        /// </summary>
        public void UpdateScanHeadConfiguration()
        {
            _logger.Info($"Uploading correction file \"{ScanHeads.First().CorrectionFile}\" to scan controller {PluginMetadata.ShortLabel} ({IPAddress}).");
        }

        /// <summary>
        /// Moves the scanner from the centre to each position in turn, with the laser on or off,
        /// with the mark settings of the program (its core library holds their type, so they come
        /// as values). A move takes its length (mm) over the mark speed with the laser on, over the
        /// jump speed with it off (mm/s).
        /// </summary>
        public async Task MarkAsync(IEnumerable<(double X, double Y)> positions, bool laserOn,
            (double JumpSpeed, double MarkSpeed, double LaserPower, double LaserFrequency) markSettings, CancellationToken cancellationToken)
        {
            _logger.Info($"Scan controller {PluginMetadata.ShortLabel}: start {(laserOn ? "marking" : "preview")}, jump speed {markSettings.JumpSpeed} mm/s, mark speed {markSettings.MarkSpeed} mm/s, laser power {markSettings.LaserPower} %, frequency {markSettings.LaserFrequency} Hz.");
            var speed = laserOn ? markSettings.MarkSpeed : markSettings.JumpSpeed;
            (double X, double Y) current = (0, 0);
            foreach (var (x, y) in positions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _logger.Trace($"Scan controller {PluginMetadata.ShortLabel}: {(laserOn ? "mark" : "jump")} to ({x}, {y}).");
                var length = Math.Sqrt((x - current.X) * (x - current.X) + (y - current.Y) * (y - current.Y));
                await Task.Delay(TimeSpan.FromSeconds(length / speed), cancellationToken);
                current = (x, y);
            }
            _logger.Info($"Scan controller {PluginMetadata.ShortLabel}: {(laserOn ? "marking" : "preview")} done.");
        }
    }
}

namespace OBNELIN.Marker.Device
{
    public class DeviceManager
    {
        public List<BaseScanController> Devices { get; } = new List<BaseScanController>();

        public object GetDevice(string name)
            => Devices.FirstOrDefault(d => d.PluginMetadata.ShortLabel == name);

        public object GetDevice(Type type, string name)
            => Devices.FirstOrDefault(d => type.IsInstanceOfType(d) && d.PluginMetadata.ShortLabel == name);
    }
}
