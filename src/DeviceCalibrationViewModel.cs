using Prism.Events;

namespace ScanfieldManager
{
    /// <summary>
    /// The Maintenance page: its tab and the choice of the image provider.
    /// </summary>
    public class DeviceCalibrationViewModel : ImageProviderPageViewModel
    {
        /// <summary>
        /// The event aggregator is taken as MainWindowViewModel hands it in; this view model does
        /// not use it.
        /// </summary>
        public DeviceCalibrationViewModel(IEventAggregator eventAggregator)
        {
        }

        /// <summary>
        /// The tab shown on the Maintenance page; Home sets it back to 0.
        /// </summary>
        public int TabIndex
        {
            get { return _tabIndex; }
            set { SetProperty(ref _tabIndex, value); }
        }
        private int _tabIndex;
    }
}
