// Stand-in for the host's correction files (OBNELIN.Marker.Corrections): a plain text correction
// file of "Key = Value" lines (FieldSizeX, FieldSizeY, WorkingDistance).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace OBNELIN.Marker.Corrections
{
    public class Correction
    {
        private readonly string _path;

        public Correction(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The SHA-256 of the file's bytes, as lower-case hex.
        /// </summary>
        public string GetHash()
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(_path)).Select(b => b.ToString("x2")));
            }
        }
    }

    public class OpticalParam
    {
        public double WorkingDistance { get; set; } = double.NaN;
    }

    public class FieldCorrection
    {
        public FieldCorrection(string path)
        {
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('=');
                if (parts.Length == 2 && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    values[parts[0].Trim()] = value;
                }
            }
            FieldSizeX = values.TryGetValue("FieldSizeX", out var x) ? x : double.NaN;
            FieldSizeY = values.TryGetValue("FieldSizeY", out var y) ? y : double.NaN;
            OpticalParam.WorkingDistance = values.TryGetValue("WorkingDistance", out var w) ? w : double.NaN;
        }

        public double FieldSizeX { get; }

        public double FieldSizeY { get; }

        public OpticalParam OpticalParam { get; } = new OpticalParam();
    }

    /// <summary>
    /// The correction types this host reads, by name, with their file extensions.
    /// </summary>
    public static class CorrectionTypesManager
    {
        private static readonly Dictionary<string, string> _extensions = new Dictionary<string, string>
        {
            { "Text", ".txt" },
        };

        public static bool SupportsCorrectionType(string correctionType)
            => correctionType != null && _extensions.ContainsKey(correctionType);

        public static string GetFileExtension(string correctionType) => _extensions[correctionType];
    }
}
