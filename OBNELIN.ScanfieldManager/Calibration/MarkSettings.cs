using Newtonsoft.Json;
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The deflection unit and laser values used to mark a calibration plate.
    /// </summary>
    public class MarkSettings : BindableBase
    {
        private int _version = 1;
        private double _jumpSpeed = 2000;
        private double _markSpeed = 1000;
        private double _laserPower = 50;
        private double _laserFrequency = 20000;

        public int Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        public double JumpSpeed
        {
            get => _jumpSpeed;
            set => SetProperty(ref _jumpSpeed, value);
        }

        public double MarkSpeed
        {
            get => _markSpeed;
            set => SetProperty(ref _markSpeed, value);
        }

        public double LaserPower
        {
            get => _laserPower;
            set => SetProperty(ref _laserPower, value);
        }

        public double LaserFrequency
        {
            get => _laserFrequency;
            set => SetProperty(ref _laserFrequency, value);
        }

        /// <summary>
        /// Takes the values of flat JSON; values may be given as strings.
        /// </summary>
        public void LoadFromJSON(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }
    }
}
