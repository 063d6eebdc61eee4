using System;
using System.Text;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// The user's last choices, kept between sessions.
    /// </summary>
    public class UserSettings
    {
        public string DatabasePath { get; set; }

        public string ImageProvider { get; set; }

        /// <summary>
        /// JSON list of the names of the standard calibrations, in the order shown.
        /// </summary>
        public string CalibrationOrder { get; set; }

        /// <summary>
        /// JSON dictionary from calibration name to its configuration.
        /// </summary>
        public string CalibrationSettings { get; set; }

        /// <summary>
        /// JSON of the MarkSettings.
        /// </summary>
        public string MarkSettings { get; set; }

        public string SelectedWorkspace { get; set; }

        public static implicit operator UserSettingsBase64(UserSettings settings)
        {
            return new UserSettingsBase64
            {
                DatabasePath = Encode(settings.DatabasePath),
                ImageProvider = Encode(settings.ImageProvider),
                CalibrationOrder = Encode(settings.CalibrationOrder),
                CalibrationSettings = Encode(settings.CalibrationSettings),
                MarkSettings = Encode(settings.MarkSettings),
                SelectedWorkspace = Encode(settings.SelectedWorkspace),
            };
        }

        /// <summary>
        /// Null (nothing stored yet) gives empty settings.
        /// </summary>
        public static explicit operator UserSettings(UserSettingsBase64 settings)
        {
            if (settings == null)
            {
                return new UserSettings();
            }
            return new UserSettings
            {
                DatabasePath = Decode(settings.DatabasePath),
                ImageProvider = Decode(settings.ImageProvider),
                CalibrationOrder = Decode(settings.CalibrationOrder),
                CalibrationSettings = Decode(settings.CalibrationSettings),
                MarkSettings = Decode(settings.MarkSettings),
                SelectedWorkspace = Decode(settings.SelectedWorkspace),
            };
        }

        private static string Encode(string text)
            => text == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        private static string Decode(string base64)
            => base64 == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// The stored form of UserSettings: each text Base64-encoded (UTF-8).
    /// </summary>
    public class UserSettingsBase64
    {
        public string DatabasePath { get; set; }

        public string ImageProvider { get; set; }

        public string CalibrationOrder { get; set; }

        public string CalibrationSettings { get; set; }

        public string MarkSettings { get; set; }

        public string SelectedWorkspace { get; set; }
    }
}
