/*
 * Checks the Base64 form of user settings and the discovery and configuration of calibrations,
 * including the grid of pattern positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using Xunit;

namespace ScanfieldManager.Tests
{
    public class CoreSettingsTests
    {
        [Fact]
        public void UserSettingsThroughBase64AndFromNull()
        {
            var settings = new UserSettings { DatabasePath = @"C:\Daten\Prüfung.db", MarkSettings = "{\"Version\":1}" };
            // The implicit conversion encodes DatabasePath as Base64 of its UTF-8 bytes, so the
            // umlaut survives, and unset fields such as ImageProvider stay null.
            UserSettingsBase64 stored = settings;
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.DatabasePath)), stored.DatabasePath);
            Assert.Null(stored.ImageProvider);

            var back = (UserSettings)stored;
            Assert.Equal(settings.DatabasePath, back.DatabasePath);
            Assert.Equal(settings.MarkSettings, back.MarkSettings);
            // Converting a null UserSettingsBase64 yields a UserSettings with a null path rather
            // than throwing.
            Assert.Null(((UserSettings)(UserSettingsBase64)null).DatabasePath);
        }

        [Fact]
        public void CalibrationsAndTheirPatternSettings()
        {
            // Discovery returns instantiable types for exactly three calibrations, and only
            // Z-Calibration is an expert calibration.
            var types = Calibrations.GetAvailableCalibrations(typeof(Calibrations).Assembly);
            var calibrations = types.Select(t => (ICalibration)Activator.CreateInstance(t)).ToList();
            Assert.Equal(new[] { "Multi Field XY", "Single Field XY", "Z-Calibration" }, calibrations.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal("Z-Calibration", calibrations.Single(c => c.IsExpertCalibration).Name);

            var calibration = new SingleFieldXYCalibration();
            // SetConfig accepts numbers given either as JSON strings or as plain numbers.
            calibration.SetConfig("{\"Version\":\"2\",\"FieldSizeX\":\"80.5\",\"FieldSizeY\":40,\"RowCount\":\"3\",\"ColumnCount\":2}");
            var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(calibration.GetConfig());
            Assert.Equal("2", config["Version"]);
            Assert.Equal("80.5", config["FieldSizeX"]);
            Assert.Equal("3", config["RowCount"]);

            var positions = calibration.PatternSettings.GetGridPositions().ToList();
            // Three rows by two columns give six positions; on the 80.5 by 40 field the first and
            // last lie at half the field size, -40.25/-20 and 40.25/20, so the grid spans the
            // whole field around the origin.
            Assert.Equal(6, positions.Count);
            Assert.Equal((-40.25, -20.0), positions.First());
            Assert.Equal((40.25, 20.0), positions.Last());
        }
    }
}
