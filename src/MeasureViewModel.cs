using Prism.Events;

using OBNELIN.Marker.Common.GUI;

namespace ScanfieldManager
{
    /// <summary>
    /// The Analyze page: the choice of the image provider.
    /// </summary>
    public class MeasureViewModel : ImageProviderPageViewModel
    {
        /// <summary>
        /// The event aggregator and dialog service are taken as MainWindowViewModel hands them in;
        /// this view model uses neither.
        /// </summary>
        public MeasureViewModel(IEventAggregator eventAggregator, RayguideDialogService rayguideDialogService)
        {
        }

        /// <summary>
        /// Clears the status text and the busy state, when the page is left or the program closes.
        /// </summary>
        public void ResetMeasureState()
        {
            StatusText = "";
            IsBusy = false;
        }
    }
}
