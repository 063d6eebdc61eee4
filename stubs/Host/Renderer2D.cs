// Stand-in for the host program's 2D renderer module (OBNELIN.Marker.GUI.Renderer2D): the job
// presets dialog "WorkspaceConfiguration" and the (empty) job element view.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Renderer2D
{
    public class Renderer2DModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterDialog<WorkspaceConfigurationView, WorkspaceConfigurationViewModel>("WorkspaceConfiguration");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    /// <summary>
    /// Edits the workspaces stored as "WorkspaceConfiguration" at device level. Every button but
    /// the cancel one stores them and publishes PreferencesUpdatedEvent.
    /// </summary>
    public class WorkspaceConfigurationViewModel : BaseDialogAwareViewModel
    {
        private const string ConfigurationName = "WorkspaceConfiguration";
        private readonly IEventAggregator _eventAggregator;
        private readonly MarkerAPI _markerAPI;
        private WorkspaceConfiguration _selectedWorkspace;
        private string _workspaceName;

        public WorkspaceConfigurationViewModel(IEventAggregator eventAggregator, MarkerAPI markerAPI)
        {
            _eventAggregator = eventAggregator;
            _markerAPI = markerAPI;
            AddCommand = new DelegateCommand(OnAdd);
            RenameCommand = new DelegateCommand(OnRename);
            RemoveCommand = new DelegateCommand(OnRemove);
        }

        public ObservableCollection<WorkspaceConfiguration> Workspaces { get; } = new ObservableCollection<WorkspaceConfiguration>();

        public WorkspaceConfiguration SelectedWorkspace
        {
            get => _selectedWorkspace;
            set
            {
                SetProperty(ref _selectedWorkspace, value);
                if (value != null)
                {
                    WorkspaceName = value.Name;
                }
            }
        }

        /// <summary>
        /// The name that Add and Rename use.
        /// </summary>
        public string WorkspaceName
        {
            get => _workspaceName;
            set => SetProperty(ref _workspaceName, value);
        }

        public DelegateCommand AddCommand { get; }

        public DelegateCommand RenameCommand { get; }

        public DelegateCommand RemoveCommand { get; }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            Workspaces.Clear();
            Workspaces.AddRange(_markerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>(ConfigurationName, ConfigurationLevel.Device)
                ?? new List<WorkspaceConfiguration>());
            parameters.TryGetValue("WorkspaceNameToSelect", out string nameToSelect);
            SelectedWorkspace = Workspaces.FirstOrDefault(w => w.Name == nameToSelect) ?? Workspaces.FirstOrDefault();
        }

        protected override Task<bool> DoAction()
        {
            if (!Actions[SelectedActionIndex].IsCancelHandler)
            {
                _markerAPI.ConfigurationManager.SaveConfiguration(Workspaces.ToList(), ConfigurationName, ConfigurationLevel.Device);
                _eventAggregator.GetEvent<PreferencesUpdatedEvent>().Publish();
            }
            return base.DoAction();
        }

        /// <summary>
        /// Names must be unique and not blank; any other name is ignored.
        /// </summary>
        private bool IsNewName(string name)
            => !string.IsNullOrWhiteSpace(name) && Workspaces.All(w => w.Name != name);

        private void OnAdd()
        {
            if (IsNewName(WorkspaceName))
            {
                var workspace = new WorkspaceConfiguration { Name = WorkspaceName };
                Workspaces.Add(workspace);
                SelectedWorkspace = workspace;
            }
        }

        private void OnRename()
        {
            if (SelectedWorkspace != null && IsNewName(WorkspaceName))
            {
                // Replaced rather than changed, so the list shows the new name.
                var workspace = new WorkspaceConfiguration { Name = WorkspaceName };
                Workspaces[Workspaces.IndexOf(SelectedWorkspace)] = workspace;
                SelectedWorkspace = workspace;
            }
        }

        private void OnRemove()
        {
            if (SelectedWorkspace != null)
            {
                Workspaces.Remove(SelectedWorkspace);
                SelectedWorkspace = Workspaces.FirstOrDefault();
            }
        }
    }

    public class JobElementDirectoryViewModel
    {
    }
}

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public class JobElementDirectoryView : UserControl
    {
    }
}
