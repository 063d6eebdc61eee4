// Stand-in for the host program's main module (OBNELIN.Marker.GUI.Main): the dialog service, the
// message dialog "GeneralDialog", the key bindings of the main window and the (empty) job view.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace OBNELIN.Marker.GUI.Main
{
    public class MainModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<RayguideDialogService>();
            containerRegistry.RegisterSingleton<MainViewModel>();
            containerRegistry.RegisterDialog<GeneralDialog, GeneralDialogViewModel>("GeneralDialog");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    public class MainViewModel
    {
        private readonly IEventAggregator _eventAggregator;

        public MainViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Binds the keys of the main window: Ctrl+Shift+E switches the expert view, Ctrl+Shift+D
        /// the debug mode.
        /// </summary>
        public void Initialize()
        {
            var inputBindings = Application.Current.MainWindow.InputBindings;
            inputBindings.Add(new KeyBinding(
                new DelegateCommand(() => _eventAggregator.GetEvent<ChangeExpertViewEvent>().Publish()),
                Key.E, ModifierKeys.Control | ModifierKeys.Shift));
            inputBindings.Add(new KeyBinding(
                new DelegateCommand(() => _eventAggregator.GetEvent<ChangeDebugModeEvent>().Publish()),
                Key.D, ModifierKeys.Control | ModifierKeys.Shift));
        }
    }

    /// <summary>
    /// The message dialog: the window shows its content text and buttons.
    /// </summary>
    public class GeneralDialogViewModel : BaseDialogAwareViewModel
    {
    }

    public class JobDefinitionViewModel
    {
    }
}

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Empty: the dialog window shows the message and the buttons.
    /// </summary>
    public class GeneralDialog : UserControl
    {
    }

    public class JobDefinitionView : UserControl
    {
    }
}
