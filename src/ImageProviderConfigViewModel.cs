using Prism.Commands;
using Prism.Mvvm;

using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Plugin;
using OBNELIN.ScanfieldManager.Calibration;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ScanfieldManager
{
    /// <summary>
    /// The image providers configured on this machine: their labels are stored through the host's
    /// configuration manager, and each label is one camera.
    /// </summary>
    public class ImageProviderConfigViewModel : BindableBase
    {
        /// <summary>
        /// Name under which the labels are stored, as a list of strings at machine level.
        /// </summary>
        private const string ConfigurationName = "ImageProviders";

        /// <summary>
        /// Raised after each add, rename or remove, once the new labels are stored.
        /// </summary>
        public event EventHandler ConfiguredProvidersChanged;

        public ObservableCollection<IImageProvider> ConfiguredImageProviders { get; } = new ObservableCollection<IImageProvider>();

        public IImageProvider SelectedImageProvider
        {
            get { return _selectedImageProvider; }
            set
            {
                SetProperty(ref _selectedImageProvider, value);
                // The label box starts from the selected provider, ready for a rename.
                if (value != null)
                    Label = value.Label;
                RenameCommand.RaiseCanExecuteChanged();
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The label typed for Add and Rename.
        /// </summary>
        public string Label
        {
            get { return _label; }
            set
            {
                SetProperty(ref _label, value);
                AddCommand.RaiseCanExecuteChanged();
                RenameCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand AddCommand { get; }
        public DelegateCommand RenameCommand { get; }
        public DelegateCommand RemoveCommand { get; }

        /// <summary>
        /// The dialog service is taken as MainWindowViewModel hands it in; this view model does
        /// not use it.
        /// </summary>
        public ImageProviderConfigViewModel(RayguideDialogService rayguideDialogService)
        {
            AddCommand = new DelegateCommand(OnAdd, IsNewLabelValid);
            RenameCommand = new DelegateCommand(OnRename, () => SelectedImageProvider != null && IsNewLabelValid());
            RemoveCommand = new DelegateCommand(OnRemove, () => SelectedImageProvider != null);

            ReloadConfiguredImageProviders();
        }

        /// <summary>
        /// The stored labels, in their stored order; empty when none are stored.
        /// </summary>
        public static List<string> LoadConfiguredLabels()
        {
            return Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<List<string>>(ConfigurationName, ConfigurationLevel.Machine) ?? new List<string>();
        }

        /// <summary>
        /// One camera for each stored label. Each call gives new instances, so every view model
        /// keeps its own list; they are matched by label.
        /// </summary>
        public static IEnumerable<IImageProvider> CreateConfiguredImageProviders()
        {
            return LoadConfiguredLabels().Select(label => new Camera(label)).ToList();
        }

        public void ReloadConfiguredImageProviders()
        {
            ConfiguredImageProviders.Clear();
            ConfiguredImageProviders.AddRange(CreateConfiguredImageProviders());
        }

        /// <summary>
        /// A label must not be blank and must not name another provider: the submodels find
        /// their provider by label.
        /// </summary>
        private bool IsNewLabelValid()
        {
            return !String.IsNullOrWhiteSpace(Label) && !ConfiguredImageProviders.Any(p => p.Label == Label.Trim());
        }

        private void OnAdd()
        {
            var labels = LoadConfiguredLabels();
            labels.Add(Label.Trim());
            SaveLabels(labels);
        }

        private void OnRename()
        {
            var labels = LoadConfiguredLabels();
            var index = labels.IndexOf(SelectedImageProvider.Label);
            labels[index] = Label.Trim();
            SaveLabels(labels);
        }

        private void OnRemove()
        {
            var labels = LoadConfiguredLabels();
            labels.Remove(SelectedImageProvider.Label);
            SaveLabels(labels);
        }

        /// <summary>
        /// Stores the labels, rebuilds the list from the store, re-evaluates Add and Rename against
        /// it and tells the listeners.
        /// </summary>
        private void SaveLabels(List<string> labels)
        {
            Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration(labels, ConfigurationName, ConfigurationLevel.Machine);
            ReloadConfiguredImageProviders();
            AddCommand.RaiseCanExecuteChanged();
            RenameCommand.RaiseCanExecuteChanged();
            ConfiguredProvidersChanged?.Invoke(this, EventArgs.Empty);
        }

        private IImageProvider _selectedImageProvider;
        private string _label;
    }
}
