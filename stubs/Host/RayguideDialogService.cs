// Stand-in for the host program's dialog services (OBNELIN.Marker.Common.GUI.RayguideDialogService,
// OBNELIN.Marker.GUI.Plugin.Interactivity.ConfigureDevicesDialogService): a Prism dialog service
// whose window frames the registered view with the dialog's title, content text and buttons.
using System.Windows;
using OBNELIN.Marker.GUI.Common.Interactivity;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.Common.GUI
{
    public class RayguideDialogService : DialogService
    {
        public RayguideDialogService(IContainerProvider containerProvider)
            : base(containerProvider)
        {
        }

        protected override Window CreateDialogWindow(FrameworkElement view, IDialogAware viewModel)
        {
            var window = new RayguideDialogWindow { DataContext = viewModel };
            window.ViewHost.Content = view;
            if (viewModel is BaseDialogAwareViewModel dialogViewModel)
            {
                window.ResizeMode = (ResizeMode)dialogViewModel.ResizeMode;
            }
            return window;
        }
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Interactivity
{
    /// <summary>
    /// The dialog service that shows the device configuration.
    /// </summary>
    public class ConfigureDevicesDialogService : OBNELIN.Marker.Common.GUI.RayguideDialogService
    {
        public ConfigureDevicesDialogService(IContainerProvider containerProvider)
            : base(containerProvider)
        {
        }
    }
}
