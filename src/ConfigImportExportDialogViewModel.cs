/*
 * Drives a five-step wizard for exporting or importing the configuration inside a Prism dialog.
 * Its Previous, Next and Cancel buttons are passed in as the "Actions" list. DoAction moves
 * TabIndex according to the current tab and the button pressed, then sets which buttons are
 * enabled and how Next is titled for the new tab. Export writes a zip through SystemIO; import
 * reads either a chosen zip or an existing Rayguide installation, pushes the device and workspace
 * JSON into DatabaseAccess and publishes ReloadConfigurationEvent. DoOnDialogOpened must supply
 * the action list before DoAction or the command handlers run, since they all index into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using OBNELIN.UI.Common;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;

namespace ScanfieldManager
{
    class ConfigImportExportDialogViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// Tab positions as integers 0 to 4; the wizard goes either Main to Export, or Main to
        /// SaveBeforeImport to Import to ConfirmReload.
        /// </summary>
        enum Tabs { Main, Export, SaveBeforeImport, Import, ConfirmReload };
        int _tabIndex = (int)Tabs.Main;
        /// <summary>
        /// Indices into _actions, so the list passed in must hold the buttons in this order.
        /// </summary>
        const int _actionPrevious = 0;
        const int _actionNext = 1;
        const int _actionCancel = 2;
        /// <summary>
        /// The defaults select export, saving before import, and importing from a file path.
        /// </summary>
        bool _exportConfig = true;
        bool _importConfig = false;
        bool _saveConfigBeforeImport = true;
        bool _noSaveConfigBeforeImport;
        bool _importConfigFromPath = true;
        bool _importConfigFromRayguide;
        bool _isEnabledImportConfigFromRayguide;

        readonly IEventAggregator _eventAggregator;
        List<ConfirmationAction> _actions;
        string _exportPath;
        string _importPath;
        string _rayguidePath;

        public ConfigImportExportDialogViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            ExportFilenameDialogCommand = new DelegateCommand(OnExportFilenameDialog);
            ImportFilenameDialogCommand = new DelegateCommand(OnImportFilenameDialog);

            SelectImportFilenameCommand = new DelegateCommand(OnSelectImportFilename);
            SelectImportRayguideCommand = new DelegateCommand(OnSelectImportRayguide);
        }

        public int TabIndex
        {
            get => _tabIndex;
            set
            {
                SetProperty(ref _tabIndex, value);
            }
        }

        public bool ExportConfig
        {
            get => _exportConfig;
            set
            {
                SetProperty(ref _exportConfig, value);
            }
        }

        public bool ImportConfig
        {
            get => _importConfig;
            set
            {
                SetProperty(ref _importConfig, value);
            }
        }

        public bool SaveConfigBeforeImport
        {
            get => _saveConfigBeforeImport;
            set
            {
                SetProperty(ref _saveConfigBeforeImport, value);
            }
        }

        public bool NoSaveConfigBeforeImport
        {
            get => _noSaveConfigBeforeImport;
            set
            {
                SetProperty(ref _noSaveConfigBeforeImport, value);
            }
        }
        public bool ImportConfigFromPath
        {
            get => _importConfigFromPath;
            set
            {
                SetProperty(ref _importConfigFromPath, value);
            }
        }

        public bool ImportConfigFromRayguide
        {
            get => _importConfigFromRayguide;
            set
            {
                SetProperty(ref _importConfigFromRayguide, value);
            }
        }
        public bool IsEnabledImportConfigFromRayguide
        {
            get => _isEnabledImportConfigFromRayguide;
            set => SetProperty(ref _isEnabledImportConfigFromRayguide, value);
        }

        public string RayguidePath
        {
            get => _rayguidePath;
            set => SetProperty(ref _rayguidePath, value);
        }

        public string ExportPath
        {
            get => _exportPath;
            set => SetProperty(ref _exportPath, value);
        }
        public string ImportPath
        {
            get => _importPath;
            set
            {
                SetProperty(ref _importPath, value);

                // Next is re-evaluated here only while on the Import tab, where it requires the
                // file to exist; on the other tabs DoAction sets Next itself.
                if (_tabIndex == (int)Tabs.Import)
                {
                    _actions[_actionNext].IsEnabled = File.Exists(_importPath);
                }
            }
        }

        public DelegateCommand ExportFilenameDialogCommand { get; }
        public DelegateCommand ImportFilenameDialogCommand { get; }

        public DelegateCommand SelectImportFilenameCommand { get; }
        public DelegateCommand SelectImportRayguideCommand { get; }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // If the "Actions" parameter is absent, _actions stays unset.
            if (parameters.TryGetValue("Actions", out List<ConfirmationAction> actions))
            {
                _actions = actions;
            }
            string userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The default export file is in the Documents folder, named sfm_config_ followed by
            // today's two-digit year, month and day.
            ExportPath = Path.Combine(userPath, "sfm_config_" + DateTime.Now.ToString("yyMMdd") + ".zip");
            ImportPath = Path.Combine(userPath, "sfm_config.zip");
            RayguidePath = SystemIO.Instance.GetRayguidePath();
            IsEnabledImportConfigFromRayguide = SystemIO.Instance.RayguideInstallationExists();
        }

        /// <summary>
        /// Works in two phases: move the tab, then set the button state for the resulting tab. For
        /// example, on Main with ExportConfig true, Next moves to Export, and the second phase
        /// enables Previous and retitles Next to Finish.
        /// </summary>
        protected override Task<bool> DoAction()
        {
            // Reset on every press, so only a step below that sets it true marks the dialog as
            // finished.
            _actions[_actionNext].IsInteractionEnd = false;

            // On Main, a press other than Next changes nothing.
            if (_tabIndex == (int)Tabs.Main && SelectedActionIndex == _actionNext)
            {
                if (_exportConfig)
                {
                    TabIndex = (int)Tabs.Export;
                }
                else
                {
                    TabIndex = (int)Tabs.SaveBeforeImport;
                }
            }
            else if (_tabIndex == (int)Tabs.Export)
            {
                if (SelectedActionIndex == _actionPrevious)
                {
                    TabIndex = (int)Tabs.Main;
                }
                else if (SelectedActionIndex == _actionNext)
                {
                    // Finish on Export ends the interaction only when the zip was written;
                    // declining to overwrite keeps the dialog on this tab.
                    _actions[_actionNext].IsInteractionEnd = WriteConfigToZip();
                }
            }
            else if (_tabIndex == (int)Tabs.SaveBeforeImport)
            {
                if (SelectedActionIndex == _actionPrevious)
                {
                    TabIndex = (int)Tabs.Main;
                }
                else if (SelectedActionIndex == _actionNext)
                {
                    if (SaveConfigBeforeImport)
                    {
                        // Declining to overwrite leaves the wizard on this tab instead of moving
                        // on to Import.
                        if (WriteConfigToZip())
                        {
                            TabIndex = (int)Tabs.Import;
                        }
                    }
                    else
                    {
                        TabIndex = (int)Tabs.Import;
                    }
                }
            }
            else if (_tabIndex == (int)Tabs.Import)
            {
                if (SelectedActionIndex == _actionPrevious)
                {
                    TabIndex = (int)Tabs.SaveBeforeImport;
                }
                else if (SelectedActionIndex == _actionNext)
                {
                    TabIndex = (int)Tabs.ConfirmReload;
                }
            }
            else if (_tabIndex == (int)Tabs.ConfirmReload)
            {
                if (SelectedActionIndex == _actionPrevious)
                {
                    TabIndex = (int)Tabs.Import;
                }
                else if (SelectedActionIndex == _actionNext)
                {
                    // IsInteractionEnd is set before reading, so the read methods can set it back
                    // to false on failure and keep the dialog open. With neither source selected,
                    // Next does nothing.
                    if (_importConfigFromPath)
                    {
                        _actions[_actionNext].IsInteractionEnd = true;
                        ReadConfigFromZip();
                    }
                    else if (_importConfigFromRayguide)
                    {
                        _actions[_actionNext].IsInteractionEnd = true;
                        ReadConfigFromRayguide();
                    }
                }
            }

            if (_tabIndex == (int)Tabs.Main)
            {
                _actions[_actionPrevious].IsEnabled = false;
                _actions[_actionNext].IsEnabled = true;
                _actions[_actionNext].Title = "Next";
            }
            else if (_tabIndex == (int)Tabs.Export)
            {
                _actions[_actionPrevious].IsEnabled = true;
                _actions[_actionNext].IsEnabled = true;
                _actions[_actionNext].Title = "Finish";
            }
            else if (_tabIndex == (int)Tabs.SaveBeforeImport)
            {
                _actions[_actionPrevious].IsEnabled = true;
                _actions[_actionNext].IsEnabled = true;
                _actions[_actionNext].Title = "Next";
            }
            else if (_tabIndex == (int)Tabs.Import)
            {
                _actions[_actionPrevious].IsEnabled = true;
                _actions[_actionNext].IsEnabled = true;
                _actions[_actionNext].Title = "Next";
                // On the Import tab, Next is enabled only when the chosen source exists.
                if (_importConfigFromPath)
                {
                    _actions[_actionNext].IsEnabled = File.Exists(ImportPath);
                }
                else if (_importConfigFromRayguide)
                {
                    _actions[_actionNext].IsEnabled = SystemIO.Instance.RayguideInstallationExists();
                }
            }
            else if (_tabIndex == (int)Tabs.ConfirmReload)
            {
                _actions[_actionPrevious].IsEnabled = true;
                _actions[_actionNext].IsEnabled = true;
                _actions[_actionNext].Title = "Finish";
            }
            return base.DoAction();
        }

        void OnExportFilenameDialog()
        {
            // Open file dialog to get zip filename
            var fileDialog = new SaveFileDialog
            {
                Filter = "Zip Files|*.zip|All Files|*.*",
                Title = "Open Configuration zip",
                FileName = Path.GetFileName(ExportPath)
            };

            // ExportPath changes only when the user confirms the dialog.
            if (fileDialog.ShowDialog() != true)
                return;

            ExportPath = fileDialog.FileName;
        }
        void OnImportFilenameDialog()
        {
            // Open file dialog to get zip filename
            var fileDialog = new OpenFileDialog
            {
                Filter = "Zip Files|*.zip|All Files|*.*",
                Title = "Open Configuration zip"
            };
            string userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The initial folder is Documents when ImportPath names an existing directory, and
            // otherwise the folder part of ImportPath.
            if (!Directory.Exists(ImportPath))
            {
                userPath = Path.GetDirectoryName(ImportPath);
            }
            fileDialog.InitialDirectory = userPath;

            if (fileDialog.ShowDialog() != true)
                return;

            ImportPath = fileDialog.FileName;
            // After a confirmed choice, Next is enabled only if the chosen file exists.
            _actions[_actionNext].IsEnabled = File.Exists(ImportPath);
        }

        void OnSelectImportFilename()
        {
            // Re-evaluates Next for a file-path import: it is enabled only if ImportPath exists.
            _actions[_actionNext].IsEnabled = File.Exists(ImportPath);
        }

        void OnSelectImportRayguide()
        {
            // Re-evaluates Next for a Rayguide import: it is enabled only if an installation is
            // found.
            _actions[_actionNext].IsEnabled = SystemIO.Instance.RayguideInstallationExists();
        }

        void OnReloadedConfiguration()
        {
            // The handler unsubscribes itself, so each import's subscription handles a single
            // ReloadedConfigurationEvent.
            _eventAggregator?.GetEvent<ReloadedConfigurationEvent>().Unsubscribe(OnReloadedConfiguration);
        }

        internal void ImportConfigurationFiles(string rayguideDevicesPath, string rayguideWorkspacesPath)
        {
            // Both files are read before either update, so a missing or unreadable file throws
            // before DatabaseAccess is changed.
            string devicesJson = File.ReadAllText(rayguideDevicesPath);
            string workspacesJson = File.ReadAllText(rayguideWorkspacesPath);
            DatabaseAccess.Instance.UpdateDeviceConfiguration(devicesJson);
            DatabaseAccess.Instance.UpdateWorkspaceConfigurations(workspacesJson);

            // Subscribes to the completion event before publishing the reload request, so a reply
            // raised during Publish is not missed.
            _eventAggregator?.GetEvent<ReloadedConfigurationEvent>().Subscribe(OnReloadedConfiguration);
            _eventAggregator?.GetEvent<ReloadConfigurationEvent>().Publish();
        }
        /// <summary>
        /// Returns true only when the user answers Yes.
        /// </summary>
        bool ShowMessageBoxYesNo(string title, string content)
        {
            MessageBoxResult result = MessageBox.Show(content, title, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kept apart from ReadConfigFromZip, so that the import compiles and runs where no WPF is
        /// loaded (the tests under Mono).
        /// </summary>
        void ShowMessageBoxError(string content)
        {
            MessageBox.Show(content, "Error", MessageBoxButton.OK);
        }

        /// <summary>
        /// Asks before replacing an existing file. Returns false only when the user declines, and
        /// true once ExportConfigurationZip has returned.
        /// </summary>
        bool WriteConfigToZip()
        {
            if (File.Exists(ExportPath))
            {
                if (!ShowMessageBoxYesNo("Warning", "File to save exists. Do you want to overwrite?"))
                {
                    return false;
                }
            }

            SystemIO.Instance.ExportConfigurationZip(ExportPath);

            return true;
        }

        void ReadConfigFromZip()
        {
            // A missing file shows an error and clears the IsInteractionEnd that DoAction set, so
            // the dialog stays open on ConfirmReload.
            if (!File.Exists(ImportPath))
            {
                string messageFile = "File not found.\n" + ImportPath;
                ShowMessageBoxError(messageFile);
                _actions[_actionNext].IsInteractionEnd = false;
                return;
            }

            SystemIO.Instance.ImportConfigurationZip(ImportPath);

            // After the zip import, the device and workspace JSON are read from SystemIO's fixed
            // DevicesFile and WorkspaceConfigurationFile paths.
            ImportConfigurationFiles(SystemIO.Instance.DevicesFile, SystemIO.Instance.WorkspaceConfigurationFile);
        }

        void ReadConfigFromRayguide()
        {
            // As with the zip import, a failed check undoes IsInteractionEnd so the dialog stays
            // open.
            if (!SystemIO.Instance.RayguideInstallationExists())
            {
                MessageBox.Show("Nothing can be imported, because no RAYGUIDE installion was found.", "Error", MessageBoxButton.OK);
                _actions[_actionNext].IsInteractionEnd = false;
                return;
            }

            // Imports from the device and workspace files of the Rayguide installation instead of
            // SystemIO's own paths.
            string rayguideDevicesPath = SystemIO.Instance.GetRayguideDevicePath();
            string rayguideWorkspacesPath = SystemIO.Instance.GetRayguideWorkspacePath();

            ImportConfigurationFiles(rayguideDevicesPath, rayguideWorkspacesPath);
        }
    }
}
