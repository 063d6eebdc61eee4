using System;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The largest deviation that passes, for each calibration.
    /// </summary>
    public class PassCriteria
    {
        public double ZCalibrationMaxDeviation { get; set; } = 0.05;

        public double SingleFieldXYMaxDeviation { get; set; } = 0.05;

        public double MultiFieldXYMaxDeviation { get; set; } = 0.05;
    }

    /// <summary>
    /// A correction file that a calibration (CalID) gave a scan controller.
    /// </summary>
    public class CorrectionFileChange
    {
        public int CalID { get; set; }

        public string CorrectionFileHash { get; set; }

        public string ScanControllerName { get; set; }

        public DateTime Date { get; set; }
    }

    /// <summary>
    /// A calibration run; Id is its CalID, Parameters the calibration's configuration JSON.
    /// </summary>
    public class CalibrationJob
    {
        public int Id { get; set; }

        public string CalibrationType { get; set; }

        public string Parameters { get; set; }
    }

    /// <summary>
    /// A plate marked for the calibration CalID.
    /// </summary>
    public class CalibrationPlate
    {
        public int Id { get; set; }

        public int CalID { get; set; }

        public MarkSettings MarkSettings { get; set; }
    }
}
