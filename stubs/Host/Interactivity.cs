// Stand-in for the host program's dialog interactivity (OBNELIN.Marker.GUI.Common.Interactivity):
// the dialog buttons ("actions") and the base view model of the host's dialogs. No WPF type is used
// here, so the view models run without a window.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Common.Interactivity
{
    public enum ConfirmationType
    {
        /// <summary>
        /// One "OK" button.
        /// </summary>
        Ok,

        /// <summary>
        /// The buttons given in the "Actions" parameter.
        /// </summary>
        List,
    }

    /// <summary>
    /// The values match System.Windows.ResizeMode.
    /// </summary>
    public enum DialogResizeMode
    {
        NoResize,
        CanMinimize,
        CanResize,
    }

    /// <summary>
    /// A button of a dialog.
    /// </summary>
    public class ConfirmationAction : BindableBase
    {
        private string _title;
        private bool _isEnabled = true;
        private bool _isInteractionEnd;
        private bool _isDefaultHandler;
        private bool _isCancelHandler;
        private ICommand _command;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        /// <summary>
        /// Whether the button closes the dialog once its action is done.
        /// </summary>
        public bool IsInteractionEnd
        {
            get => _isInteractionEnd;
            set => SetProperty(ref _isInteractionEnd, value);
        }

        /// <summary>
        /// The button that Enter presses.
        /// </summary>
        public bool IsDefaultHandler
        {
            get => _isDefaultHandler;
            set => SetProperty(ref _isDefaultHandler, value);
        }

        /// <summary>
        /// The button that Escape presses.
        /// </summary>
        public bool IsCancelHandler
        {
            get => _isCancelHandler;
            set => SetProperty(ref _isCancelHandler, value);
        }

        /// <summary>
        /// Set by the dialog view model when the dialog opens.
        /// </summary>
        public ICommand Command
        {
            get => _command;
            set => SetProperty(ref _command, value);
        }
    }

    /// <summary>
    /// Base of the host's dialog view models: title, content text, resize mode and the buttons
    /// come from the dialog parameters.
    /// </summary>
    public class BaseDialogAwareViewModel : BindableBase, IDialogAware
    {
        private string _title;
        private string _content;
        private DialogResizeMode _resizeMode = DialogResizeMode.CanResize;
        private int _selectedActionIndex = -1;

        public event Action<IDialogResult> RequestClose;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// The message shown above the dialog's view.
        /// </summary>
        public string Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        public DialogResizeMode ResizeMode
        {
            get => _resizeMode;
            set => SetProperty(ref _resizeMode, value);
        }

        public ObservableCollection<ConfirmationAction> Actions { get; } = new ObservableCollection<ConfirmationAction>();

        /// <summary>
        /// The index in Actions of the button pressed last.
        /// </summary>
        public int SelectedActionIndex
        {
            get => _selectedActionIndex;
            set => SetProperty(ref _selectedActionIndex, value);
        }

        /// <summary>
        /// Reads "InternalTitle", "Content", "ResizeMode", "ConfirmationType" and "Actions" (the
        /// caller's own instances), gives each action its command, then calls DoOnDialogOpened.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue("InternalTitle", out string title))
            {
                Title = title;
            }
            if (parameters.TryGetValue("Content", out string content))
            {
                Content = content;
            }
            if (parameters.TryGetValue("ResizeMode", out DialogResizeMode resizeMode))
            {
                ResizeMode = resizeMode;
            }

            Actions.Clear();
            if (parameters.TryGetValue("ConfirmationType", out ConfirmationType confirmationType) && confirmationType == ConfirmationType.Ok)
            {
                Actions.Add(new ConfirmationAction { Title = "OK", IsInteractionEnd = true, IsDefaultHandler = true });
            }
            else if (parameters.TryGetValue("Actions", out List<ConfirmationAction> actions))
            {
                Actions.AddRange(actions);
            }
            foreach (var action in Actions)
            {
                action.Command = new DelegateCommand(() => OnAction(action));
            }

            DoOnDialogOpened(parameters);
        }

        public virtual void DoOnDialogOpened(IDialogParameters parameters)
        {
        }

        /// <summary>
        /// The work of the button at SelectedActionIndex; false keeps the dialog open.
        /// </summary>
        protected virtual Task<bool> DoAction() => Task.FromResult(true);

        /// <summary>
        /// Adds the dialog's results to the parameters it closes with.
        /// </summary>
        protected virtual void AppendResultParameters(IDialogParameters dialogParameters)
        {
        }

        /// <summary>
        /// Runs synchronously up to the end when DoAction completes synchronously.
        /// </summary>
        private async void OnAction(ConfirmationAction action)
        {
            SelectedActionIndex = Actions.IndexOf(action);
            if (await DoAction() && action.IsInteractionEnd)
            {
                var parameters = new DialogParameters { { "SelectedActionIndex", SelectedActionIndex } };
                AppendResultParameters(parameters);
                RequestClose?.Invoke(new DialogResult(parameters));
            }
        }
    }
}
