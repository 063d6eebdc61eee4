using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using OBNELIN.Marker;

namespace OBNELIN.ScanfieldManager.Calibration
{
    public static class Calibrations
    {
        /// <summary>
        /// The one host API instance of this program.
        /// </summary>
        public static MarkerAPI MarkerAPI { get; } = new MarkerAPI();

        /// <summary>
        /// The concrete ICalibration types in the assembly.
        /// </summary>
        public static IEnumerable<Type> GetAvailableCalibrations(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => typeof(ICalibration).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
        }
    }

    public interface ICalibration
    {
        string Name { get; }

        bool IsExpertCalibration { get; }

        /// <summary>
        /// Flat JSON with "Version" and the calibration's pattern settings.
        /// </summary>
        string GetConfig();

        /// <summary>
        /// Takes the values of such JSON; values may be given as strings.
        /// </summary>
        void SetConfig(string config);
    }

    /// <summary>
    /// A calibration whose configuration is its calibration pattern settings.
    /// </summary>
    public abstract class PatternCalibration : ICalibration
    {
        public abstract string Name { get; }

        public virtual bool IsExpertCalibration => false;

        public CalibrationPatternSettings PatternSettings { get; } = new CalibrationPatternSettings();

        public string GetConfig()
        {
            return JsonConvert.SerializeObject(PatternSettings);
        }

        public void SetConfig(string config)
        {
            JsonConvert.PopulateObject(config, PatternSettings);
        }
    }

    public class ZCalibration : PatternCalibration
    {
        public override string Name => "Z-Calibration";

        public override bool IsExpertCalibration => true;
    }

    public class SingleFieldXYCalibration : PatternCalibration
    {
        public override string Name => "Single Field XY";
    }

    public class MultiFieldXYCalibration : PatternCalibration
    {
        public override string Name => "Multi Field XY";
    }
}
