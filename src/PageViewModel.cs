using Prism.Mvvm;

namespace ScanfieldManager
{
    /// <summary>
    /// A page of the main window whose status text and busy state MainWindowViewModel mirrors by
    /// name.
    /// </summary>
    public abstract class PageViewModel : BindableBase
    {
        /// <summary>
        /// Mirrored by MainWindowViewModel by name.
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty(ref _statusText, value); }
        }
        private string _statusText;

        /// <summary>
        /// Mirrored by MainWindowViewModel by name.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }
        private bool _isBusy;
    }
}
