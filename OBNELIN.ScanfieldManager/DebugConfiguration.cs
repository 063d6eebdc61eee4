/*
 * Holds a single process-wide debug flag that bound views can watch for changes.
 */
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager
{
    public sealed class DebugConfiguration : BindableBase
    {
        private bool _isDebugMode;

        /// <summary>
        /// Private, so Instance is the only object.
        /// </summary>
        private DebugConfiguration()
        {
        }

        public static DebugConfiguration Instance { get; } = new DebugConfiguration();

        public bool IsDebugMode
        {
            get => _isDebugMode;
            set => SetProperty(ref _isDebugMode, value);
        }

        public void ToggleDebugMode()
        {
            // Goes through the setter so that listeners are notified.
            IsDebugMode = !IsDebugMode;
        }
    }
}
