// Stand-in for Prism's dialog service (namespace Prism.Services.Dialogs): the view registered under
// the dialog name is shown in a modal window with its view model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    public interface IDialogParameters
    {
        void Add(string key, object value);

        bool TryGetValue<T>(string key, out T value);
    }

    public class DialogParameters : IDialogParameters, IEnumerable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Add(string key, object value) => _values[key] = value;

        public bool TryGetValue<T>(string key, out T value)
        {
            if (_values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(IDialogParameters parameters = null)
        {
            Parameters = parameters ?? new DialogParameters();
        }

        public IDialogParameters Parameters { get; }
    }

    /// <summary>
    /// This IDialogAware lacks CanCloseDialog and OnDialogClosed, so closing the window is never
    /// vetoed and no close notice is sent, unlike Prism, whose dialog service calls both.
    /// </summary>
    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public static class DialogServiceExtensions
    {
        public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters)
            => dialogService.ShowDialog(name, parameters, _ => { });
    }

    public class DialogService : IDialogService
    {
        private readonly IContainerProvider _containerProvider;

        public DialogService(IContainerProvider containerProvider)
        {
            _containerProvider = containerProvider;
        }

        /// <summary>
        /// The dialog is opened with the parameters before its view gets the view model, so the
        /// view finds the view model filled in.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var view = (FrameworkElement)_containerProvider.Resolve(typeof(object), name);
            object viewModel = null;
            ViewModelLocationProvider.AutoWireViewModel(view, (v, vm) => viewModel = vm);
            // A view model that is not IDialogAware is tolerated here, leaving the title null and
            // the callback an empty result, unlike Prism, which throws when the dialog's
            // DataContext is not IDialogAware.
            var dialogAware = viewModel as IDialogAware;
            dialogAware?.OnDialogOpened(parameters);
            view.DataContext = viewModel;

            var window = CreateDialogWindow(view, dialogAware);
            window.Owner = Application.Current?.MainWindow;
            window.Title = dialogAware?.Title;
            IDialogResult result = null;
            if (dialogAware != null)
            {
                dialogAware.RequestClose += r =>
                {
                    result = r;
                    window.Close();
                };
            }
            window.ShowDialog();
            callback?.Invoke(result ?? new DialogResult());
        }

        /// <summary>
        /// The window that hosts the view; the host's dialog services add their own frame.
        /// </summary>
        protected virtual Window CreateDialogWindow(FrameworkElement view, IDialogAware viewModel)
        {
            return new Window
            {
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
        }
    }
}
