using OBNELIN.Marker.Plugin;

using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ScanfieldManager
{
    /// <summary>
    /// A page with the choice of the image provider: the Analyze and the Maintenance page.
    /// </summary>
    public abstract class ImageProviderPageViewModel : PageViewModel
    {
        protected ImageProviderPageViewModel()
        {
            ImageProviders = new ObservableCollection<IImageProvider>(ImageProviderConfigViewModel.CreateConfiguredImageProviders());
        }

        /// <summary>
        /// The configured image providers, rebuilt when the configuration changes.
        /// </summary>
        public ObservableCollection<IImageProvider> ImageProviders
        {
            get { return _imageProviders; }
            set { SetProperty(ref _imageProviders, value); }
        }
        private ObservableCollection<IImageProvider> _imageProviders;

        /// <summary>
        /// MainWindowViewModel listens for this property by name to remember the choice.
        /// </summary>
        public IImageProvider SelectedImageProvider
        {
            get { return _selectedImageProvider; }
            set { SetProperty(ref _selectedImageProvider, value); }
        }
        private IImageProvider _selectedImageProvider;

        /// <summary>
        /// Rebuilds ImageProviders from the stored labels and keeps the selection when its label
        /// still exists.
        /// </summary>
        public void OnConfiguredProvidersChanged(object sender, EventArgs e)
        {
            var selectedLabel = SelectedImageProvider?.Label;
            ImageProviders = new ObservableCollection<IImageProvider>(ImageProviderConfigViewModel.CreateConfiguredImageProviders());
            SelectedImageProvider = ImageProviders.FirstOrDefault(p => p.Label == selectedLabel);
        }
    }
}
