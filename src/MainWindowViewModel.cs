/*
 * Main-window view model for a scan-field calibration tool: it navigates between the start,
 * new-calibration, analysis, history, debug and maintenance pages, keeps a breadcrumb trail, and
 * owns the device, mark, measure and image-provider submodels. Device and workspace configuration
 * lives in a shared database and is copied into local configuration files and caches by the
 * Load*FromDatabase methods. Configuration dialogs first pull newer database state, and when
 * closed either push local edits back or discard them if another instance changed the database.
 * Initialize must run after construction; it checks the database version, restores saved user
 * settings and wires the submodels, and OnClosing writes those settings back. The history page
 * lists stored correction files per scan controller and can restore a file or restart a
 * calibration with merged old settings.
 */
using Microsoft.WindowsAPICodePack.Dialogs;

using MahApps.Metro.Controls;

using Newtonsoft.Json;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Interactivity;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Plugin;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using OBNELIN.Shared;
using OBNELIN.UI.Common;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

using static OBNELIN.ScanfieldManager.Calibration.Calibrations;

namespace ScanfieldManager
{
    /// <summary>
    /// Publishes its state to the WPF views through Prism's SetProperty and wires the submodels to
    /// each other: status, busy and image-provider selection flow up from the submodels, and the
    /// remembered provider is pushed back down. Members that touch MarkModel, MeasureModel,
    /// DeviceCalibrationModel or ImageProviderConfigModel need Initialize to have run first,
    /// because those are only created there.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        #region Private Enums


        /// <summary>
        /// Each value is cast to int and assigned to PageIndex by the navigation commands, so page
        /// order and numbering live here.
        /// </summary>
        private enum Tabs // must match the entries of PageIndex property trigger
        {
            Main = 0,
            New = 1,
            Analyze = 2,
            History = 3,
            DebugConfiguration = 4,
            Maintenance = 5
        }

        #endregion

        #region Public Properties

        public Version Version { get; private set; }

        public string CopyrightInfo { get; private set; }

        public string BuildDate { get; private set; }

        public string License { get; private set; }

        /// <summary>
        /// One entry per distinct license serial number, pairing it with a list of (item text,
        /// maintenance range) tuples, where the range is "start - end" in short date form or
        /// "none"; UpdateLicenseInfo rebuilds it.
        /// </summary>
        public List<Tuple<string, List<Tuple<string, string>>>> LicenseItems { get; private set; } = new List<Tuple<string, List<Tuple<string, string>>>>();

        public ObservableCollection<string> Breadcrumbs
        {
            get { return _breadcrumbs; }
            set { SetProperty(ref _breadcrumbs, value); }
        }
        private ObservableCollection<string> _breadcrumbs = new ObservableCollection<string>();

        /// <summary>
        /// Holds one of the Tabs values; OnClosing and OnConfigureDevicesClosed read it to tell
        /// which page is showing.
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            set { SetProperty(ref _pageIndex, value); }
        }

        public ObservableCollection<string> ScanControllers
        {
            get { return _scanControllers; }
            set { SetProperty(ref _scanControllers, value); }
        }
        private ObservableCollection<string> _scanControllers = new ObservableCollection<string>();
        /// <summary>
        /// Maps each scan controller's short label to its IP address string as captured by
        /// RefreshScanControllers; OnDevicesChanged compares against this snapshot to recognise a
        /// renamed controller.
        /// </summary>
        private readonly Dictionary<string, string> _scanControllerIpAddresses = new Dictionary<string, string>();

        public string ScanControllerToView
        {
            get { return _scanControllerToView; }
            set
            {
                // A null value, e.g. from FirstOrDefault when no controllers exist, only clears
                // the selection and leaves the history list as it was; any other value reloads the
                // history for that controller.
                SetProperty(ref _scanControllerToView, value);
                if (value != null)
                    RefreshCalibrationHistory();
            }
        }

        public ObservableCollection<CorrectionInfo> CalibrationHistory
        {
            get { return _calibrationHistory; }
            set { SetProperty(ref _calibrationHistory, value); }
        }
        private ObservableCollection<CorrectionInfo> _calibrationHistory = new ObservableCollection<CorrectionInfo>();

        public CorrectionInfo SelectedCorrectionItem
        {
            get { return _selectedCorrectionItem; }
            set
            {
                SetProperty(ref _selectedCorrectionItem, value);
                // Runs even when the value is unchanged or null; UpdateHistorySettings does
                // nothing for null and otherwise rebuilds the merged history settings shown for
                // the item.
                UpdateHistorySettings();
            }
        }

        public ICalibration SelectedHistoryCalibration
        {
            get { return _selectedHistoryCalibration; }
            set { SetProperty(ref _selectedHistoryCalibration, value); }
        }

        public MarkSettings HistoryMarkSettings
        {
            get { return _historyMarkSettings; }
            set { SetProperty(ref _historyMarkSettings, value); }
        }
        private MarkSettings _historyMarkSettings = new MarkSettings();

        /// <summary>
        /// Null until Initialize creates it, like MarkModel, MeasureModel and
        /// ImageProviderConfigModel below.
        /// </summary>
        public DeviceCalibrationViewModel DeviceCalibrationModel { get; set; }

        public MarkViewModel MarkModel { get; set; }

        public MeasureViewModel MeasureModel { get; set; }

        public ImageProviderConfigViewModel ImageProviderConfigModel { get; set; }

        /// <summary>
        /// RefreshCalibrationHistory sets this to true only when at least one history entry could
        /// be listed and selected.
        /// </summary>
        public bool IsRestoreCorrectionEnabled
        {
            get { return _isRestoreCorrectionEnabled; }
            set { SetProperty(ref _isRestoreCorrectionEnabled, value); }
        }

        public string RestoreSettingsDescription { get; } = "Start a new calibration with these settings.";
        public string RestoreCorrectionDescription { get; } = "Restore the correction file from database to the file system.";

        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                SetProperty(ref _statusText, value);
            }
        }

        /// <summary>
        /// Mirrors the IsBusy value last reported by any submodel through
        /// OnSubmodelPropertyChanged; a missing or non-bool value counts as false.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }

        public bool IsExpertViewEnabled
        {
            get { return _isExpertViewEnabled; }
            set { SetProperty(ref _isExpertViewEnabled, value); }
        }

        #endregion

        #region Public Commands

        public DelegateCommand BrowseLogCommand { get; }
        public DelegateCommand ActivateLicenseCommand { get; }
        public DelegateCommand AboutCommand { get; }

        public DelegateCommand HomeCommand { get; }
        public DelegateCommand BackCommand { get; }

        public DelegateCommand NewCalibrationCommand { get; }
        public DelegateCommand AnalyzeCalibrationCommand { get; }
        public DelegateCommand HistoryCommand { get; }
        public DelegateCommand RestoreSettingsCommand { get; }
        public DelegateCommand RestoreCorrectionCommand { get; }

        public DelegateCommand DebugConfigurationCommand { get; }

        public DelegateCommand MaintenanceCommand { get; }

        public DelegateCommand SetupCommand { get; }
        public DelegateCommand ConfigImportExportCommand { get; }

        public DelegateCommand ConfigureDevicesCommand { get; }
        public DelegateCommand ConfigureWorkspacesCommand { get; }
        public DelegateCommand ConfigureImageProvidersCommand { get; }

        public DelegateCommand<MetroWindow> ConfirmDialogCommand { get; }
        public DelegateCommand<MetroWindow> CancelDialogCommand { get; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Stores the services and, when an event aggregator is given, subscribes the handlers that
        /// keep devices, workspaces, breadcrumbs and view flags in sync; then builds every command.
        /// No submodel or database work happens here, that is left to Initialize.
        /// </summary>
        public MainWindowViewModel(IEventAggregator eventAggregator, ILicenseManager licenseManager, RayguideDialogService rayguideDialogService, ConfigureDevicesDialogService configureDevicesDialogService, DeviceControllerService deviceControllerService)
        {
            this._eventAggregator = eventAggregator;
            this._licenseManager = licenseManager;
            this._rayguideDialogService = rayguideDialogService;
            this._configureDevicesDialogService = configureDevicesDialogService;
            this._deviceControllerService = deviceControllerService;

            // Without an aggregator no event is subscribed, so device, preference, breadcrumb and
            // restart events are not handled by this instance.
            if (_eventAggregator != null)
            {
                _eventAggregator.GetEvent<OpenDialogDeviceConfigurationEvent>().Subscribe(OnDeviceConfigurationRequested);
                _eventAggregator.GetEvent<DevicesChangedEvent>().Subscribe(OnDevicesChanged);
                _eventAggregator.GetEvent<ConfigureDevicesClosedEvent>().Subscribe(OnConfigureDevicesClosed);
                _eventAggregator.GetEvent<PreferencesUpdatedEvent>().Subscribe(OnPreferencesUpdated);
                _eventAggregator.GetEvent<RestartRayguideEvent>().Subscribe(OnRestartRequested);
                _eventAggregator.GetEvent<AddBreadcrumbEvent>().Subscribe(item => Breadcrumbs.Add(item));
                // Expects at least one breadcrumb to be present; RemoveAt on an empty collection
                // throws.
                _eventAggregator.GetEvent<RemoveLatestBreadcrumbEvent>().Subscribe(() => Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1));
                _eventAggregator.GetEvent<ReloadConfigurationEvent>().Subscribe(OnReloadConfiguration);
                _eventAggregator.GetEvent<ChangeExpertViewEvent>().Subscribe(() => IsExpertViewEnabled = !IsExpertViewEnabled);
                _eventAggregator.GetEvent<ChangeDebugModeEvent>().Subscribe(() => DebugConfiguration.Instance.ToggleDebugMode());
            }

            // Command setup
            ConfigureDevicesCommand = new DelegateCommand(() => _eventAggregator.GetEvent<OpenDialogDeviceConfigurationEvent>().Publish());
            ConfigureWorkspacesCommand = new DelegateCommand(() => OnConfigureWorkspaces());
            // Opens the log directory path through Process.Start.
            BrowseLogCommand = new DelegateCommand(() => Process.Start(SystemIO.Instance.LogDirectory));
            ActivateLicenseCommand = new DelegateCommand(OnActivateLicense);
            AboutCommand = new DelegateCommand(OnAbout);
            HomeCommand = new DelegateCommand(OnHome);
            NewCalibrationCommand = new DelegateCommand(OnNewCalibration);
            AnalyzeCalibrationCommand = new DelegateCommand(() => { PageIndex = (int)Tabs.Analyze; Breadcrumbs.Add("Analyze"); });
            // Selecting the first known controller goes through the ScanControllerToView setter,
            // which loads that controller's history; with no controllers the value is null and the
            // list is left unchanged.
            HistoryCommand = new DelegateCommand(() => { PageIndex = (int)Tabs.History; ScanControllerToView = ScanControllers.FirstOrDefault(); Breadcrumbs.Add("History"); });
            RestoreSettingsCommand = new DelegateCommand(OnRestoreSettings);
            RestoreCorrectionCommand = new DelegateCommand(OnRestoreCorrection);
            DebugConfigurationCommand = new DelegateCommand(() => { PageIndex = (int)Tabs.DebugConfiguration; Breadcrumbs.Add("Debug Configuration"); });
            MaintenanceCommand = new DelegateCommand(() => { PageIndex = (int)Tabs.Maintenance; Breadcrumbs.Add("Maintenance"); });
            SetupCommand = new DelegateCommand(OnSetup);
            ConfigImportExportCommand = new DelegateCommand(OnConfigImportExportCommand);
            ConfigureImageProvidersCommand = new DelegateCommand(OnConfigureImageProviders);
            ConfirmDialogCommand = new DelegateCommand<MetroWindow>((window) => OnConfirmDialog(window));
            CancelDialogCommand = new DelegateCommand<MetroWindow>((window) => OnCancelDialog(window));
        }

        /// <summary>
        /// Keeps trying until a database is open and both configurations are loaded from it.
        /// OpenOrRequestDatabasePath gets the requested path plus a message factory; when it
        /// returns false the previously open file is reopened instead. Any exception in an
        /// iteration replaces the factory with one describing that error and the loop runs again,
        /// with databasePath possibly already reset to the old file.
        /// </summary>
        internal void SwitchDatabase(string databasePath)
        {
            var currentDatabasePath = DatabaseAccess.Instance.Filename;
            // Factory for the prompt text; it receives the exception and names the requested path,
            // and is replaced after each caught failure so the next attempt reports the latest
            // error.
            Func<Exception, string> createExceptionMessage = (openException) =>
                "The database at \"" + databasePath + "\" " +
                    "cannot be opened due to the following error:\n" +
                    openException.Message + "\n\n" +
                "Please open a different database file or create a new database. " +
                "If you close this dialog the previously selected database will be used.";

            bool openedNewDatabase = false;
            while (!openedNewDatabase)
            {
                try
                {
                    // A false result falls back to the database that was open on entry, so the
                    // configuration below is reloaded from the old file rather than left
                    // half-switched.
                    if (!DatabaseAccess.Instance.OpenOrRequestDatabasePath(databasePath, createExceptionMessage))
                    {
                        databasePath = currentDatabasePath;
                        DatabaseAccess.Instance.Open(databasePath);
                    }

                    // We are loading the connections first because configurations from database might refer to connections.
                    ImageProviderConfigModel?.ReloadConfiguredImageProviders();

                    // Device configuration is loaded before workspaces, and openedNewDatabase is
                    // set only after both succeed; a throw from either leaves the flag false and
                    // repeats the loop.
                    LoadDeviceConfigurationFromDatabase();
                    LoadWorkspaceConfigurationsFromDatabase();
                    openedNewDatabase = true;
                }
                catch (DatabaseOpenException openException)
                {
                    // Captures openException so the next OpenOrRequestDatabasePath call can show
                    // why the open failed; the lambda ignores its own argument.
                    createExceptionMessage = (_) =>
                        "The database at \"" + databasePath + "\" cannot be opened due to the following error:\n" +
                            openException.Message + "\n\n" +
                        "Please open a different database file or create a new database. " +
                        "If you close this dialog the previously selected database will be used.";
                }
                catch (DatabaseCreateException createException)
                {
                    createExceptionMessage = (_) =>
                        "The database at \"" + databasePath + "\" cannot be created due to the following error:\n" +
                            createException.Message + "\n\n" +
                        "Please open a different database file or create a new database. " +
                        "If you close this dialog the previously selected database will be used.";
                }
                catch (Exception ex)
                {
                    createExceptionMessage = (_) =>
                        "An error was encountered:\n" +
                            ex.Message + "\n\n" +
                        "Please open a different database file or create a new database. " +
                        "If you close this dialog the previously selected database will be used.";
                }
            }
        }

        /// <summary>
        /// Builds the submodels, reads assembly metadata, blocks on a database version upgrade,
        /// loads device and workspace configuration, restores the saved user settings and
        /// calibration order, and finally subscribes to submodel and window events. The order
        /// matters: the submodels must exist before the database load because
        /// RefreshScanControllers and RefreshWorkspaces write into MarkModel, and the saved image
        /// provider is applied before the PropertyChanged handlers are attached.
        /// </summary>
        public void Initialize()
        {
            MarkerAPI.Logger.Info("Initializing main window view model");

            UpdateLicenseInfo();

            // The image-provider model is created first because its provider list is read by
            // SetLastSelectedImageProvider and its change event is forwarded to the other two
            // submodels below.
            ImageProviderConfigModel = new ImageProviderConfigViewModel(_rayguideDialogService);

            DeviceCalibrationModel = new DeviceCalibrationViewModel(_eventAggregator);
            MarkModel = new MarkViewModel(_eventAggregator, _licenseManager, _rayguideDialogService);
            MeasureModel = new MeasureViewModel(_eventAggregator, _rayguideDialogService);

            var assembly = Assembly.GetEntryAssembly();
            Version = assembly?.GetName().Version;
            CopyrightInfo = (assembly?.GetCustomAttribute(typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute)?.Copyright ?? "Unknown";
            // GetBuildDateTime falls back to the default DateTime when the entry assembly file is
            // missing, so the shown date can be the minimal 01/01/0001 in short form.
            BuildDate = GetBuildDateTime().ToShortDateString();

            // Load Database
            if (Application.Current != null)
            {
                // Explicit shutdown mode stops WPF from ending the application when an update
                // dialog closes while no other window is open; it is switched back after the
                // version matches.
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                while (DatabaseAccess.Instance.GetVersion() != DatabaseUpdate.DatabaseVersion)
                {
                    string currentFilename = DatabaseAccess.Instance.Filename;
                    UpdateDatabaseView updateDatabaseView = new UpdateDatabaseView(currentFilename, DatabaseAccess.Instance.GetVersion(), DatabaseUpdate.DatabaseVersion);

                    bool? dialogResult = updateDatabaseView.ShowDialog();
                    // Only an explicit false ends the application; true or null loops back and
                    // checks the database version again, so the dialog reappears until the
                    // versions agree.
                    if (dialogResult == false)
                    {
                        MarkerAPI.Logger.Info("The database update operation has been cancelled by the user.");
                        MarkerAPI.Logger.Info("Shutting down the application.");
                        Application.Current.Shutdown();
                        return;
                    }
                }

                // reset to normal shutdown mode
                Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
            }

            // Runs even when Application.Current is null, in which case no version check or
            // upgrade dialog happened.
            LoadDeviceConfigurationFromDatabase();
            LoadWorkspaceConfigurationsFromDatabase();

            // Load last user settings
            var userSettings = (UserSettings)MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.User);
            // calibrationSettings maps calibration name to its serialized config; it stays empty
            // when nothing was saved.
            Dictionary<string, string> calibrationSettings = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(userSettings.CalibrationSettings))
                calibrationSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(userSettings.CalibrationSettings);
            if (!String.IsNullOrEmpty(userSettings.MarkSettings))
                MarkModel.MarkSettings = JsonConvert.DeserializeObject<MarkSettings>(userSettings.MarkSettings);

            // Load all available calibrations from the assembly
            assembly = Assembly.GetAssembly(typeof(Calibrations));
            _allCalibrations = new ObservableCollection<ICalibration>();
            // Each available calibration type is instantiated once; a name missing from the saved
            // settings is seeded with the instance's own default GetConfig so the SetConfig call
            // below always has an entry.
            foreach (var calibration in Calibrations.GetAvailableCalibrations(assembly).Select(t => assembly.CreateInstance(t.FullName) as ICalibration))
            {
                _allCalibrations.Add(calibration);
                if (!calibrationSettings.ContainsKey(calibration.Name))
                    calibrationSettings.Add(calibration.Name, calibration.GetConfig());
                calibration.SetConfig(calibrationSettings[calibration.Name]);
            }

            // All available calibrations for the calibration history
            _historyCalibrations = Calibrations.GetAvailableCalibrations(assembly).Select(t => assembly.CreateInstance(t.FullName) as ICalibration);

            // The expert calibrations
            MarkModel.ExpertCalibrations = new ObservableCollection<ICalibration>();
            MarkModel.ExpertCalibrations.AddRange(_allCalibrations.Where(c => c.IsExpertCalibration));

            // Sort the available standard calibrations according to last usage
            MarkModel.AvailableCalibrations = new ObservableCollection<ICalibration>();
            // Saved names come first in their saved order and unknown names are skipped; the loop
            // after appends every other non-expert calibration in assembly order. Example: saved
            // ["B","A"], non-expert calibrations A, B, C give B, A, C.
            if (!String.IsNullOrEmpty(userSettings.CalibrationOrder))
            {
                var calibrationOrder = JsonConvert.DeserializeObject<List<string>>(userSettings.CalibrationOrder);
                foreach (var calibrationName in calibrationOrder)
                {
                    var calibration = _allCalibrations.Where(c => c.Name == calibrationName).SingleOrDefault();
                    if (calibration != null)
                        MarkModel.AvailableCalibrations.Add(calibration);
                }
            }
            foreach (var newCalibration in _allCalibrations.Except(MarkModel.ExpertCalibrations).Except(MarkModel.AvailableCalibrations))
                MarkModel.AvailableCalibrations.Add(newCalibration);

            // The first entry of the ordered list is preselected, or null when there are no
            // standard calibrations.
            MarkModel.SelectedCalibration = MarkModel.AvailableCalibrations.FirstOrDefault();

            // The saved workspace name is looked up again; if it no longer exists the first
            // workspace, or null, is chosen.
            MarkModel.SelectedWorkspace = MarkModel.WorkspaceConfigurations.SingleOrDefault(n => n.Name == userSettings.SelectedWorkspace) ?? MarkModel.WorkspaceConfigurations.FirstOrDefault();

            _selectedImageProvider = userSettings.ImageProvider;
            // Called before the PropertyChanged subscriptions below, so selecting the provider
            // here cannot echo back into OnSubmodelPropertyChanged.
            SetLastSelectedImageProvider();

            // Submodels
            DeviceCalibrationModel.PropertyChanged += OnSubmodelPropertyChanged;
            // Status, busy and image-provider selection changes from all three submodels are
            // funnelled into OnSubmodelPropertyChanged.
            MarkModel.PropertyChanged += OnSubmodelPropertyChanged;
            MeasureModel.PropertyChanged += OnSubmodelPropertyChanged;

            // Image provider
            ImageProviderConfigModel.ConfiguredProvidersChanged += DeviceCalibrationModel.OnConfiguredProvidersChanged;
            ImageProviderConfigModel.ConfiguredProvidersChanged += MeasureModel.OnConfiguredProvidersChanged;
            // This model's handler is attached after the two submodels', so when the configured
            // providers change the remembered selection is reapplied after the submodels have
            // updated their own lists.
            ImageProviderConfigModel.ConfiguredProvidersChanged += OnConfiguredProvidersChanged;

            if (Application.Current?.MainWindow != null)
            {
                // OnClosing may cancel the close and otherwise saves user settings, so it must run
                // on the main window's Closing event rather than after the window is gone.
                Application.Current.MainWindow.Closing += (sender, eventArgs) => OnClosing(eventArgs);
            }
        }

        /// <summary>
        /// Uses the last write time of the entry assembly file, converted from UTC to local time,
        /// as the build date.
        /// </summary>
        private static DateTime GetBuildDateTime()
        {
            var fileName = Assembly.GetEntryAssembly()?.Location;
            if (File.Exists(fileName))
            {
                DateTime lastModified = File.GetLastWriteTimeUtc(fileName);
                return lastModified.ToLocalTime();
            }
            // Default DateTime when the location is null, empty or the file does not exist.
            return new DateTime();
        }

        /// <summary>
        /// Derives the license label from the two feature flags and rebuilds LicenseItems from the
        /// product items reported for this product.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            License = "Demo";
            LicenseItems.Clear();
            var licenseStatus = _licenseManager.GetProductItems(LicenceProduct.SCANFIELD_MANAGER);
            bool hasSingle = licenseStatus.Any(n => n.Feature == LicenseFeature.SCANFIELD_MANAGER_SINGLE);
            bool hasMulti = licenseStatus.Any(n => n.Feature == LicenseFeature.SCANFIELD_MANAGER_MULTI);
            // Both features give "Full", only the single feature "Single Field", only the multi
            // feature "Multi Field"; neither keeps the "Demo" value set above.
            if (hasSingle && hasMulti)
                License = "Full";
            else if (hasSingle && !hasMulti)
                License = "Single Field";
            else if (!hasSingle && hasMulti)
                License = "Multi Field";

            // Groups items by distinct serial number; items whose text is "None" are left out, so
            // a serial number can appear with an empty item list.
            foreach (var serialNumber in licenseStatus.Select(x => x.SerialNumber).Distinct())
            {
                List<Tuple<string, string>> producItems = new List<Tuple<string, string>>();
                foreach (var productItem in licenseStatus.Where(x => x.SerialNumber == serialNumber && x.Text != "None"))
                {
                    // A maintenance range is shown only when both start and end differ from the
                    // default DateTime; otherwise the text is "none".
                    producItems.Add(Tuple.Create(productItem.Text, productItem.MaintenanceStart != new DateTime() && productItem.MaintenanceEnd != new DateTime() ? $"{productItem.MaintenanceStart:d} - {productItem.MaintenanceEnd:d}" : "none"));
                }
                LicenseItems.Add(Tuple.Create(serialNumber, producItems));
            }
        }

        /// <summary>
        /// Copies the device configuration from the database into the local devices file and then
        /// imports that file, so the device controller always reads the database state through the
        /// file.
        /// </summary>
        private void LoadDeviceConfigurationFromDatabase()
        {
            MarkerAPI.Logger.Info("Loading device configuration from database.");
            var deviceConfiguration = DatabaseAccess.Instance.LoadDeviceConfiguration();
            SystemIO.Instance.SaveDeviceConfiguration(deviceConfiguration);

            // While importing, OnDevicesChanged returns immediately; the IP snapshot is stale at
            // that moment and would otherwise be compared against the new devices. The finally
            // block clears the flag even if the import throws.
            _ignoreDeviceChanges = true;
            try
            {
                _deviceControllerService.ImportDeviceConfiguration(SystemIO.Instance.DevicesFile);
            }
            finally
            {
                _ignoreDeviceChanges = false;
            }

            // Rebuilds controller lists and the IP snapshot from the freshly imported devices, so
            // later change events compare against the new state.
            RefreshScanControllers();
        }

        /// <summary>
        /// Writes the workspace list from the database into device-level configuration under the
        /// key "WorkspaceConfiguration", then refreshes MarkModel's workspace list.
        /// </summary>
        internal void LoadWorkspaceConfigurationsFromDatabase()
        {
            MarkerAPI.Logger.Info("Loading workspace configurations from database.");
            List<WorkspaceConfiguration> workspaceConfigurations = DatabaseAccess.Instance.LoadWorkspaceConfigurations().ToList();
            MarkerAPI.ConfigurationManager.SaveConfiguration(workspaceConfigurations, "WorkspaceConfiguration", ConfigurationLevel.Device);
            // The cached entry for this key and level is removed after saving and before
            // RefreshWorkspaces loads the same key and level.
            MarkerAPI.ConfigurationManager.RemoveConfigurationFromCache("WorkspaceConfiguration", ConfigurationLevel.Device);
            RefreshWorkspaces();
        }

        /// <summary>
        /// Rebuilds both controller label lists and the label-to-IP map from the device manager's
        /// scan controllers; all three are cleared first so removed controllers disappear.
        /// </summary>
        internal void RefreshScanControllers()
        {
            ScanControllers.Clear();
            MarkModel.ScanControllers.Clear();
            _scanControllerIpAddresses.Clear();
            foreach (var scanController in MarkerAPI.DeviceManager.Devices.OfType<BaseScanController>())
            {
                var scanControllerShortName = scanController.PluginMetadata.ShortLabel;
                ScanControllers.Add(scanControllerShortName);
                MarkModel.ScanControllers.Add(scanControllerShortName);
                if (scanController.IPAddress == null)
                    scanController.IPAddress = new IPAddress(0).ToString();
                // Indexer assignment means a repeated short label keeps the last controller's
                // address instead of throwing.
                _scanControllerIpAddresses[scanControllerShortName] = scanController.IPAddress;
            }
        }

        /// <summary>
        /// Reloads workspaces from configuration and tries to keep the current selection by name,
        /// falling back to the first workspace; nothing happens before MarkModel exists.
        /// </summary>
        private void RefreshWorkspaces()
        {
            if (MarkModel != null)
            {
                MarkerAPI.Logger.Info("Updating workspace configurations");
                var selectedWorkspaceName = MarkModel.SelectedWorkspace?.Name;
                WorkspaceConfiguration[] allWorkspaceConfigurations = MarkerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>("WorkspaceConfiguration", ConfigurationLevel.Device).ToArray();
                MarkModel.WorkspaceConfigurations = new ObservableCollection<WorkspaceConfiguration>(allWorkspaceConfigurations);
                MarkModel.SelectedWorkspace = MarkModel.WorkspaceConfigurations.SingleOrDefault(n => n.Name == selectedWorkspaceName) ?? MarkModel.WorkspaceConfigurations.FirstOrDefault();
            }
        }

        /// <summary>
        /// Lists the correction files stored for ScanControllerToView, one entry per distinct file
        /// hash, and marks the entry whose hash matches the file currently on disk as active. Each
        /// stored file is written to a temporary file to read its field size and working distance.
        /// Expects ScanControllerToView to name a scan controller with at least one scan head.
        /// </summary>
        internal void RefreshCalibrationHistory()
        {
            CalibrationHistory.Clear();

            string currentCorrectionFileHash = null;
            var scanController = MarkerAPI.DeviceManager.GetDevice(ScanControllerToView) as BaseScanController;
            // Only the first scan head's correction file is considered; when it does not exist no
            // entry is marked active.
            if (File.Exists(scanController.ScanHeads.First()?.CorrectionFile))
            {
                var correction = new Correction(scanController.ScanHeads.First()?.CorrectionFile);
                currentCorrectionFileHash = correction.GetHash();
            }

            var changes = DatabaseAccess.Instance.GetCalibrationHistory(ScanControllerToView).ToArray();
            foreach (var change in changes)
            {
                // Several history changes can refer to the same correction file; only the first
                // one returned for a hash is listed.
                if (CalibrationHistory.Any(n => n.CorrectionFileChange.CorrectionFileHash == change.CorrectionFileHash))
                    continue;

                var correctionType = DatabaseAccess.Instance.GetCorrectionType(change.CorrectionFileHash);
                // Correction types this build cannot read are skipped, so the history can be
                // shorter than the stored change list.
                if (!CorrectionTypesManager.SupportsCorrectionType(correctionType))
                    continue;

                var extension = CorrectionTypesManager.GetFileExtension(correctionType);
                // GetTempFileName creates an empty file to reserve a unique name; the correction
                // is written to the same name with the extension of its correction type, so two
                // files exist and both are deleted in the finally block.
                var tempFileName = Path.GetTempFileName();
                var tempFile = Path.ChangeExtension(tempFileName, extension);
                try
                {
                    DatabaseAccess.Instance.LoadCorrectionFile(change.CorrectionFileHash, tempFile);
                    var correction = new FieldCorrection(tempFile);
                    // The parent is the first change in the returned array for the same controller
                    // and calibration ID with an earlier date; BasedOn gets a value only if that
                    // parent's entry was already added earlier in this loop, so it depends on the
                    // order GetCalibrationHistory returns.
                    var previous = changes.FirstOrDefault(n => n.ScanControllerName == change.ScanControllerName && n.CalID == change.CalID && DateTime.Compare(n.Date, change.Date) < 0);
                    var parentID = CorrectionInfo.HashToID(previous?.CorrectionFileHash);
                    var parent = CalibrationHistory.Where(n => n.ID == parentID).FirstOrDefault();
                    var parentDate = parent != null ? parent.CorrectionFileChange.Date.ToString() : null;
                    var info = new CorrectionInfo
                    {
                        BasedOn = parentDate,
                        CorrectionFileChange = change,
                        FieldSizeX = correction.FieldSizeX,
                        FieldSizeY = correction.FieldSizeY,
                        WorkingDistance = correction.OpticalParam.WorkingDistance,
                        IsActive = change.CorrectionFileHash == currentCorrectionFileHash,
                    };
                    CalibrationHistory.Add(info);
                }
                finally
                {
                    // The temporary copy and the empty file that reserved its name are removed
                    // even when loading or parsing fails.
                    File.Delete(tempFile);
                    File.Delete(tempFileName);
                }
            }

            // Selecting the first entry triggers UpdateHistorySettings through the setter; with an
            // empty list the selection becomes null and restoring is disabled.
            SelectedCorrectionItem = CalibrationHistory.FirstOrDefault();
            IsRestoreCorrectionEnabled = SelectedCorrectionItem != null;
        }

        /// <summary>
        /// Applies the remembered provider label to the measure and device calibration submodels,
        /// first replacing it with the first configured provider's label when it is no longer
        /// configured. Nothing happens when no providers are configured. The label must be present
        /// in both submodels' ImageProviders lists for the Single lookups to succeed.
        /// </summary>
        private void SetLastSelectedImageProvider()
        {
            if (this.ImageProviderConfigModel.ConfiguredImageProviders != null && this.ImageProviderConfigModel.ConfiguredImageProviders.Any())
            {
                // restore the last provider if it is still there
                if (!this.ImageProviderConfigModel.ConfiguredImageProviders.Select(n => n.Label).Contains(_selectedImageProvider))
                {
                    // The remembered label is overwritten here, so a provider that disappears is
                    // forgotten even if it comes back later.
                    _selectedImageProvider = this.ImageProviderConfigModel.ConfiguredImageProviders.First()?.Label;
                }
                if (_selectedImageProvider != null)
                {
                    _handleSubmodelChanges = false; // we do not want our selection to propagate back to the user settings
                    try
                    {
                        this.MeasureModel.SelectedImageProvider = this.MeasureModel.ImageProviders.Single(p => p.Label == _selectedImageProvider);
                        this.DeviceCalibrationModel.SelectedImageProvider = this.DeviceCalibrationModel.ImageProviders.Single(p => p.Label == _selectedImageProvider);
                    }
                    finally
                    {
                        _handleSubmodelChanges = true;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribed in Initialize to ImageProviderConfigModel's change event, after the two
        /// submodels' handlers.
        /// </summary>
        public void OnConfiguredProvidersChanged(object sender, EventArgs e)
        {
            SetLastSelectedImageProvider();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Relays three properties by name, reading the current value from the sender by reflection
        /// so any submodel exposing them works. A change to SelectedImageProvider becomes the
        /// remembered label and is pushed to the other submodels; StatusText and IsBusy are
        /// mirrored directly. Ignored while SetLastSelectedImageProvider is assigning the selection
        /// itself.
        /// </summary>
        private void OnSubmodelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_handleSubmodelChanges)
            {
                return;
            }
            
            if (e.PropertyName == "SelectedImageProvider")
            {
                // A null provider or a provider without a label leaves the remembered selection
                // unchanged.
                var label = (sender.GetType().GetProperty(e.PropertyName).GetValue(sender) as IImageProvider)?.Label;
                if (label != null)
                {
                    _selectedImageProvider = label;
                    SetLastSelectedImageProvider();
                }
            }
            else if (e.PropertyName == "StatusText")
            {
                StatusText = sender.GetType().GetProperty(e.PropertyName).GetValue(sender) as string;
            }
            else if(e.PropertyName == "IsBusy")
            {
                var processingValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender) as bool?;
                IsBusy = processingValue ?? false;
            }
        }

        /// <summary>
        /// Lets the user pick a license update file, activates it through the license manager and
        /// refreshes the license label and items; a cancelled file dialog changes nothing.
        /// </summary>
        private void OnActivateLicense()
        {
            var fileDialog = new RayguideOpenFileDialog();
            fileDialog.Dialog.Title = "Open Wibu Remote Context File";
            fileDialog.Dialog.DefaultExtension = "WibuCmRaU";
            fileDialog.Filter = "Wibu Remote Update File (*.WibuCmRaU)|*.WibuCmRaU";
            if (!fileDialog.ShowDialog())
            {
                return;
            }

            // The returned name is only used in the confirmation message.
            var name = MarkerAPI.LicenseManager.ActivateLicence(fileDialog.FileName);
            UpdateLicenseInfo();
            ShowMessageBox("License Avtivation", $"Sucessfully updated licence: {name}");
        }

        private void OnAbout()
        {
            // The main window is dimmed while the modal version dialog is open and restored in
            // finally, also when the dialog throws.
            var dlg = new VersionDialog
            {
                DataContext = this,
                Owner = Application.Current.MainWindow,
                MarkerDirectory = MarkerAPI.ConfigurationManager.MarkerDirectory,
            };
            try
            {
                Application.Current.MainWindow.Opacity = 0.5;
                if (!dlg.ShowDialog().GetValueOrDefault(false))
                {
                    return;
                }
            }
            finally
            {
                Application.Current.MainWindow.Opacity = 1;
            }
        }

        /// <summary>
        /// Returns to the start page and resets the submodels' page positions and measure state,
        /// clears the breadcrumb trail and the status text. OnRestoreSettings relies on this reset
        /// before switching to the new-calibration page.
        /// </summary>
        private void OnHome()
        {
            this.PageIndex = (int)Tabs.Main;
            this.DeviceCalibrationModel.TabIndex = 0;
            this.MarkModel.PageIndex = 0;
            this.MeasureModel.ResetMeasureState();
            Breadcrumbs.Clear();
            StatusText = "";

        }

        /// <summary>
        /// Shows setup dialog.
        /// </summary>
        private void OnSetup()
        {
            // The database path and pass criteria are read from local-level user settings and the
            // database before the dialog opens; the callback compares against these values.
            try
            {
                // Load user settings
                var userSettings = (UserSettings)MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.Local);

                var setupDialogParameters = new DialogParameters
                {
                    {"InternalTitle", "Setup"},
                    {"ResizeMode",  DialogResizeMode.CanMinimize },
                    {"ConfirmationType", ConfirmationType.Ok },
                    {"DatabasePath", userSettings.DatabasePath },
                    {"PassCriteria", DatabaseAccess.Instance.LoadPassCriteria() }
                };

                // Show setup dialog
                MarkerAPI.Logger.Trace("Showing SetupDialog.");

                Application.Current.MainWindow.Opacity = 0.5;
                // Only the action at index 0 counts as OK; any other result, or a missing index,
                // leaves pass criteria and database untouched.
                _rayguideDialogService.ShowDialog("SetupDialog", setupDialogParameters, (r) =>
                {
                    // OK clicked
                    if (r.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) &&
                        selectedActionIndex == 0)
                    {
                        // Check for changes in pass criteria
                        if (r.Parameters.TryGetValue("PassCriteria", out PassCriteria passCriteria))
                        {
                            // Pass criteria are compared as serialized JSON, so the database is
                            // written only when some field's serialized value differs.
                            var oldPassCriteria = JsonConvert.SerializeObject(DatabaseAccess.Instance.LoadPassCriteria());
                            var newPassCriteria = JsonConvert.SerializeObject(passCriteria);
                            if (oldPassCriteria != null && newPassCriteria != null && !oldPassCriteria.Equals(newPassCriteria))
                            {
                                DatabaseAccess.Instance.UpdatePassCriteria(passCriteria);
                            }
                        }

                        // Check for changes in the database path
                        if (r.Parameters.TryGetValue("DatabasePath", out string databasePath) &&
                            databasePath != userSettings.DatabasePath)
                        {
                            var oldDatabasePath = userSettings.DatabasePath;
                            // SwitchDatabase may end up back on the previous file if the new one
                            // cannot be opened; the loop below then checks whatever file is open.
                            SwitchDatabase(databasePath);

                            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                            // Repeats until the open database has the expected version, showing
                            // the update view each time; explicit shutdown mode keeps the
                            // application alive when that view closes.
                            while (DatabaseAccess.Instance.GetVersion() != DatabaseUpdate.DatabaseVersion)
                            {
                                var updateDatabaseView = new UpdateDatabaseView(DatabaseAccess.Instance.Filename, DatabaseAccess.Instance.GetVersion(), DatabaseUpdate.DatabaseVersion);
                                var dialogResult = updateDatabaseView.ShowDialog();
                                // The path saved since differs when another file was opened in the
                                // update view.
                                userSettings = (UserSettings)MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.Local);
                                // A path different from the one requested means another file was
                                // chosen in the update view and is switched to; otherwise a
                                // cancelled or dismissed update reverts to the database that was
                                // open before the setup dialog.
                                if (userSettings.DatabasePath != databasePath)
                                    SwitchDatabase(userSettings.DatabasePath);
                                else if (!dialogResult.HasValue || !dialogResult.Value)
                                    SwitchDatabase(oldDatabasePath);
                            }

                            // reset to normal shutdown mode
                            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
                        }
                    }
                });
            }
            finally
            {
                Application.Current.MainWindow.Opacity = 1;
            }
        }

        /// <summary>
        /// Reads two configuration files and writes their text into the database as device and
        /// workspace configuration; the locally loaded configuration is not reloaded here.
        /// </summary>
        internal void ImportRayguideConfig(string rayguideDevicesPath, string rayguideWorkspacesPath)
        {
            var preferences = File.ReadAllText(rayguideDevicesPath);
            var workspaces = File.ReadAllText(rayguideWorkspacesPath);
            DatabaseAccess.Instance.UpdateDeviceConfiguration(preferences);
            DatabaseAccess.Instance.UpdateWorkspaceConfigurations(workspaces);
        }

        /// <summary>
        /// Opens the import/export wizard with Previous initially disabled, Next as the default
        /// action and Cancel as the only action that ends the interaction; the main window is
        /// dimmed until the call returns.
        /// </summary>
        private void OnConfigImportExportCommand()
        {
            try
            {
                MarkerAPI.Logger.Trace("Showing ConfigImportExportDialog.");
                Application.Current.MainWindow.Opacity = 0.5;

                List<ConfirmationAction> confirmationActions = new List<ConfirmationAction>
                {
                    new ConfirmationAction() { Title = "Previous", IsInteractionEnd = false, IsEnabled = false  },
                    new ConfirmationAction() { Title = "Next", IsInteractionEnd = false, IsDefaultHandler = true },
                    new ConfirmationAction() { Title = "Cancel", IsInteractionEnd = true },
                };

                var dialogParameters = new DialogParameters
                {
                    {"InternalTitle", "Import and Export Configuration Wizard"},
                    {"ResizeMode",  DialogResizeMode.CanMinimize },
                    { "ConfirmationType", ConfirmationType.List },
                    {"Actions", confirmationActions },
                };

                _rayguideDialogService.ShowDialog("ConfigImportExportDialog", dialogParameters);
            }
            finally
            {
                Application.Current.MainWindow.Opacity = 1;
            }
        }

        /// <summary>
        /// Snapshots the local device configuration text so OnConfigureDevicesClosed can tell
        /// whether the dialog changed anything.
        /// </summary>
        internal void RememberDeviceConfiguration()
        {
            _oldDeviceConfiguration = SystemIO.Instance.LoadDeviceConfiguration();
        }

        /// <summary>
        /// Pulls any newer device or workspace configuration from the database, takes the snapshot,
        /// and shows the device dialog; its close callback publishes ConfigureDevicesClosedEvent,
        /// which OnConfigureDevicesClosed handles.
        /// </summary>
        private void OnDeviceConfigurationRequested()
        {
            if(DatabaseAccess.Instance.HasDeviceConfigurationChanged())
            {
                LoadDeviceConfigurationFromDatabase();
            }

            if (DatabaseAccess.Instance.HasWorkspaceConfigurationChanged())
            {
                LoadWorkspaceConfigurationsFromDatabase();
            }

            // The snapshot is taken after the database sync, so a reload from the database is not
            // later mistaken for a user edit.
            RememberDeviceConfiguration();

            var dialogParameters = new DialogParameters
            {
                { "ConfirmationType", ConfirmationType.List },
                { "Actions", new List<ConfirmationAction>() }
            };

            MarkerAPI.Logger.Trace("Showing ConfigureDevicesRequest.");

            try
            {
                // Exceptions from showing the dialog are logged and not rethrown; in that case the
                // closed event is not published from here.
                _configureDevicesDialogService.ShowDialog("ConfigureDevicesRequest", dialogParameters, x => _eventAggregator.GetEvent<ConfigureDevicesClosedEvent>().Publish());
            }
            catch (Exception ex)
            {
                MarkerAPI.Logger.Error(ex, "Failed showing device configuration dialog.");
            }
        }

        /// <summary>
        /// Detects a renamed scan controller and renames its history in the database, then rebuilds
        /// the controller lists. A rename is recognised when exactly one label is new, exactly one
        /// old label is gone, and the new controller has the same IP address as the old one had.
        /// Example: before {A: address X}, after only B with address X, so history of A is moved to
        /// B.
        /// </summary>
        internal void OnDevicesChanged()
        {
            if (_ignoreDeviceChanges)
                return;

            var controllers = MarkerAPI.DeviceManager.Devices.OfType<BaseScanController>().Select(s => s.PluginMetadata.ShortLabel).ToList();

            // Are there changes?
            var newControllerName = controllers.SingleOrDefault(s => !_scanControllerIpAddresses.ContainsKey(s));
            // The IP map still describes the state before this change, since
            // RefreshScanControllers is only called at the end.
            var deletedControllerName = _scanControllerIpAddresses.Keys.SingleOrDefault(s => !controllers.Contains(s));
            var newControllerIpAddress = newControllerName != null ? (MarkerAPI.DeviceManager.GetDevice(newControllerName) as BaseScanController).IPAddress : null;
            if (newControllerName != null && deletedControllerName != null && newControllerIpAddress == _scanControllerIpAddresses[deletedControllerName])
            {
                DatabaseAccess.Instance.RenameScanController(deletedControllerName, newControllerName);
            }

            RefreshScanControllers();
        }

        /// <summary>
        /// Compares the local device configuration with the snapshot taken before the dialog; if
        /// nothing changed it returns. If another instance changed devices or workspaces in the
        /// database meanwhile, the user is warned and the database state replaces the local edits.
        /// Otherwise both local device and workspace configurations are written to the database and
        /// the lists refreshed.
        /// </summary>
        internal void OnConfigureDevicesClosed()
        {
            // Plain string equality of the two configuration texts decides whether the dialog made
            // changes.
            if (_oldDeviceConfiguration == SystemIO.Instance.LoadDeviceConfiguration())
            {
                // unchanged
                return;
            }

            // Device changes in the database are checked first; a workspace conflict is only
            // handled when the device configuration is unchanged.
            if (DatabaseAccess.Instance.HasDeviceConfigurationChanged())
            {
                string message = "The device configuration in the database has been changed by another instance. Changes will be reloaded from database.\n" +
                                 " Please repeat your changes in the \"Configure devices...\" dialog.\n";

                ShowMessageBox("Warning", message);
                LoadDeviceConfigurationFromDatabase();
            }
            else if (DatabaseAccess.Instance.HasWorkspaceConfigurationChanged())
            {
                string message = "The workspace configuration in the database has been changed by another instance. Changes will be reloaded from database.\n" +
                                 " Please repeat your changes in the \"Configure devices...\" dialog.\n";

                ShowMessageBox("Warning", message);
                LoadWorkspaceConfigurationsFromDatabase();
            }
            else
            {
                // No conflict: the local files become the database state, devices first, then
                // workspaces.
                var deviceConfiguration = SystemIO.Instance.LoadDeviceConfiguration();
                DatabaseAccess.Instance.UpdateDeviceConfiguration(deviceConfiguration);

                var workspaceConfigurations = MarkerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
                DatabaseAccess.Instance.UpdateWorkspaceConfigurations(workspaceConfigurations);

                RefreshScanControllers();
                RefreshWorkspaces();
                // The history page is pointed at the first controller again, because the
                // previously viewed controller may have been renamed or removed.
                if (PageIndex == (int)Tabs.History)
                    ScanControllerToView = ScanControllers.FirstOrDefault();
            }
        }

        /// <summary>
        /// Reacts to edited preferences by writing changed workspace configurations to the
        /// database, unless the database was changed elsewhere, in which case the database state
        /// wins and the user is warned. Here the workspace conflict is checked before the device
        /// conflict.
        /// </summary>
        private void OnPreferencesUpdated()
        {
            var workspaceConfigurations = MarkerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>("WorkspaceConfiguration", ConfigurationLevel.Device);
            // Both sides are compared as serialized JSON; equal text means the preferences did not
            // touch workspaces and nothing is written.
            if (JsonConvert.SerializeObject(workspaceConfigurations) == JsonConvert.SerializeObject(MarkModel.WorkspaceConfigurations))
                return;

            if (DatabaseAccess.Instance.HasWorkspaceConfigurationChanged())
            {
                string message = "The workspace configuration in the database has been changed by another instance. Changes will be reloaded from database.\n" +
                                 " Please repeat your changes in the \"Configure devices...\" dialog.\n";

                ShowMessageBox("Warning", message);
                LoadWorkspaceConfigurationsFromDatabase();
            }
            else if (DatabaseAccess.Instance.HasDeviceConfigurationChanged())
            {
                string message = "The device configuration in the database has been changed by another instance. Changes will be reloaded from database.\n" +
                                 " Please repeat your changes in the \"Configure devices...\" dialog.\n";

                ShowMessageBox("Warning", message);
                LoadDeviceConfigurationFromDatabase();
            }
            else
            {
                DatabaseAccess.Instance.UpdateWorkspaceConfigurations(workspaceConfigurations);
                RefreshWorkspaces();
            }
        }

        /// <summary>
        /// Shows the image-provider dialog bound to the shared ImageProviderConfigModel, so its
        /// edits raise ConfiguredProvidersChanged for all subscribers; the main window stays dimmed
        /// until it closes.
        /// </summary>
        private void OnConfigureImageProviders()
        {
            ImageProviderConfigDialog configDialog = new ImageProviderConfigDialog
            {
                DataContext = ImageProviderConfigModel,
                Owner = Application.Current.MainWindow
            };

            try
            {
                Application.Current.MainWindow.Opacity = 0.5;
                configDialog.ShowDialog();
            }
            finally
            {
                Application.Current.MainWindow.Opacity = 1;
            }
        }

        /// <summary>
        /// Starts a new process of the application's executable with the "-r" argument and then
        /// shuts this instance down with exit code 0.
        /// </summary>
        private void OnRestartRequested()
        {
            MarkerAPI.Logger.Info("Restarting application...");
            Process.Start(Application.ResourceAssembly.Location, "-r");
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Reloads devices and workspaces from the database; ReloadedConfigurationEvent is
        /// published in finally, so listeners are notified even when loading throws, and the
        /// exception still propagates.
        /// </summary>
        private void OnReloadConfiguration()
        {
            try
            {
                LoadDeviceConfigurationFromDatabase();
                LoadWorkspaceConfigurationsFromDatabase();
            }
            finally
            {
                _eventAggregator.GetEvent<ReloadedConfigurationEvent>().Publish();
            }
        }

        /// <summary>
        /// Shows workspace configuration dialog.
        /// </summary>
        private void OnConfigureWorkspaces()
        {
            // Any newer database state is loaded before the dialog opens, so edits start from the
            // latest shared configuration.
            if (DatabaseAccess.Instance.HasDeviceConfigurationChanged())
            {
                LoadDeviceConfigurationFromDatabase();
            }

            if (DatabaseAccess.Instance.HasWorkspaceConfigurationChanged())
            {
                LoadWorkspaceConfigurationsFromDatabase();
            }

            // OK and Cancel close the dialog, Apply keeps it open; Cancel is the cancel handler
            // and OK the default.
            var confirmationActions = new List<ConfirmationAction>
            {
                new ConfirmationAction() { Title = "OK", IsInteractionEnd = true, IsDefaultHandler = true },
                new ConfirmationAction() { Title = "Cancel", IsInteractionEnd = true, IsCancelHandler = true },
                new ConfirmationAction() { Title = "Apply", IsInteractionEnd = false, IsCancelHandler = false },
            };

            var dialogParameters = new DialogParameters
            {
                { "InternalTitle", "Job presets" },
                { "ConfirmationType", ConfirmationType.List },
                { "Actions", confirmationActions },
                { "ShowMotfTab", false },
                { "ShowOptimizationTab", false},
                { "ShowScannerCornerRadius", true }
            };

            // The current workspace is preselected in the dialog when there is one.
            if (MarkModel.SelectedWorkspace != null)
            {
                dialogParameters.Add("WorkspaceNameToSelect", MarkModel.SelectedWorkspace.Name);
            }

            _rayguideDialogService.ShowDialog("WorkspaceConfiguration", dialogParameters);
        }
        
        /// <summary>
        /// New calibration started.
        /// </summary>
        private void OnNewCalibration()
        {
            // Refreshes controllers and workspaces each time the page opens, so the
            // new-calibration page lists current devices.
            PageIndex = (int)Tabs.New;
            Breadcrumbs.Add("New");
            RefreshScanControllers();
            RefreshWorkspaces();
        }

        /// <summary>
        /// Shows and displays the message.
        /// </summary>
        private void ShowMessageBox(string title, string content)
        {
            MessageBox.Show(content, title, MessageBoxButton.OK);
        }

        /// <summary>
        /// Gets the version of the given settings.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>The version.</returns>
        private static int GetVersion(string settings)
        {
            // Reads the "Version" entry of a flat JSON string dictionary. Example:
            // {"Version":"4","Speed":"10"} gives 4; null or invalid JSON, a missing key or a
            // non-numeric value all give 0.
            try
            {
                var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(settings);
                string version = deserialized["Version"];
                return Int32.Parse(version);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Shows the confirmation dialog and returns true on Yes.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        /// <returns>True on Yes.</returns>
        private bool IsConfirmationDialogOK(string title, string message)
        {
            // Only the first action, "Ok", makes the result true; "Cancel" or closing without a
            // selection leaves it false.
            var confirmationActions = new List<ConfirmationAction>
            {
                new ConfirmationAction() { Title = "Ok", IsInteractionEnd = true, IsDefaultHandler = true },
                new ConfirmationAction() { Title = "Cancel", IsInteractionEnd = true }
            };

            var dialogParameters = new DialogParameters
            {
                { "InternalTitle", title },
                { "Content", message },
                { "ConfirmationType", ConfirmationType.List },
                { "Actions", confirmationActions },
                { "ResizeMode", DialogResizeMode.CanMinimize }
            };

            bool retVal = false;
            // Dispatcher.Invoke runs the delegate on the UI thread and waits for it, so callers on
            // other threads can use this; retVal is set inside the dialog callback.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _rayguideDialogService.ShowDialog("GeneralDialog", dialogParameters, (IDialogResult x) =>
                {
                    // OK clicked
                    if (x.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) &&
                        selectedActionIndex == 0)
                    {
                        retVal = true;
                    }
                });
            }));

            return retVal;
        }

        /// <summary>
        /// Called on restore settings button pushed, sets start settings and switch to new calibration page.
        /// </summary>
        private void OnRestoreSettings()
        {
            // Expects a selected history item; its calibration ID identifies the stored job and
            // plate.
            var calID = _selectedCorrectionItem.CorrectionFileChange.CalID;
            var job = DatabaseAccess.Instance.LoadJob(calID);

            // Load version from history and current version
            int historyVersion = MainWindowViewModel.GetVersion(job.Parameters);
            // SelectedHistoryCalibration holds the merged config, whose Version comes from the
            // current calibration, so this compares the stored job's version with the current one.
            int currentVersion = MainWindowViewModel.GetVersion(SelectedHistoryCalibration.GetConfig());

            // Only shows the warning message box if versions are different
            if (historyVersion != currentVersion)
            {
                var warning = "Versions of \"Calibration Pattern\" settings are different!\n\n" +
                    "Old parameters that no longer exist in the new version are ignored.\n" +
                    "New parameters that not exist in the old version are initialized with the default value.\n\n" +
                    "Do you want to continue?";
                if (!IsConfirmationDialogOK("Warning", warning))
                {
                    return;
                }
            }

            // Load version from history and current version. HistoryMarkSettings carries the
            // current version after the merge, so the stored plate gives the history version.
            var historyMarkVersion = DatabaseAccess.Instance.LoadPlate(DatabaseAccess.Instance.GetAssociatedPlateIDs(calID).First()).MarkSettings.Version;
            // The mark settings version check follows the same pattern; declining either warning
            // leaves all settings unchanged.
            var currentMarkVersion = MarkModel.MarkSettings.Version;

            // Only shows the warning message box if versions are different
            if (historyMarkVersion != currentMarkVersion)
            {
                var warning = "Versions of \"Deflection Unit\" and \"Laser\" settings are different!\n\n" +
                    "Old parameters that no longer exist in the new version are ignored.\n" +
                    "New parameters that not exist in the old version are initialized with the default value.\n\n" +
                    "Do you want to continue?";
                if (!IsConfirmationDialogOK("Warning", warning))
                {
                    return;
                }
            }

            // Set parameters from history
            ICalibration calibration = _allCalibrations.FirstOrDefault(c => c.Name == job.CalibrationType);
            // The merged history config is applied to the live calibration instance of the job's
            // type, which OnClosing later saves in user settings.
            calibration.SetConfig(SelectedHistoryCalibration.GetConfig());
            // After this MarkModel.MarkSettings and HistoryMarkSettings refer to the same object
            // until UpdateHistorySettings creates a new one.
            MarkModel.MarkSettings = HistoryMarkSettings;

            // Switch to the new calibration page
            OnHome();
            // OnHome clears breadcrumbs and resets submodel pages first, so the trail ends up as
            // just "New" before the calibration is launched.
            OnNewCalibration();
            MarkModel.OnLaunchCalibration(calibration);
        }

        /// <summary>
        /// Called on restore correction button pushed, restore correction file.
        /// </summary>
        private void OnRestoreCorrection()
        {
            // Ask user
            var controller = MarkerAPI.DeviceManager.GetDevice(typeof(BaseScanController), ScanControllerToView) as BaseScanController;
            // Only the first scan head of the viewed controller receives the restored file.
            var matchedChannel = controller.ScanHeads.First();
            string destination = matchedChannel.CorrectionFile;
            var warning = "Do you want to restore the selected correction?\n\n" +
                "This will overwrite the current correction at:\n'" + destination + "'\n\n" +
                "The restored correction will also be uploaded to the selected card.";
            if (IsConfirmationDialogOK("Warning", warning))
            {
                var selectedItemHash = SelectedCorrectionItem.CorrectionFileChange.CorrectionFileHash;
                // The stored file is written straight over the current correction path, then the
                // controller configuration is updated, which uses the new file.
                DatabaseAccess.Instance.LoadCorrectionFile(SelectedCorrectionItem.CorrectionFileChange.CorrectionFileHash, destination);
                controller.UpdateScanHeadConfiguration();
                RefreshCalibrationHistory();
                // Refreshing the history resets the selection to the first entry, so the restored
                // item is selected again by its hash; that hash must still be in the list.
                SelectedCorrectionItem = CalibrationHistory.Single(n => n.CorrectionFileChange.CorrectionFileHash == selectedItemHash);
            }
        }

        /// <summary>
        /// Keeps every key of baseSettings and takes the value from toMergeSettings when it has the
        /// same key, except "Version", which always keeps the base value; keys only in
        /// toMergeSettings are dropped. Example: base {"Version":"3","A":"1","B":"2"} and merge
        /// {"Version":"2","A":"5","C":"9"} give {"Version":"3","A":"5","B":"2"}. Both inputs must
        /// be flat JSON objects of string values.
        /// </summary>
        private static string MergeSettings(string baseSettings, string toMergeSettings)
        {
            var excludeParameters = new string[] { "Version" };
            var baseDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(baseSettings);
            var result = new Dictionary<string, string>();
            var mergeDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(toMergeSettings);
            foreach (var kvp in baseDictionary)
            {
                string value = kvp.Value;
                if (!excludeParameters.Contains(kvp.Key))
                {
                    foreach (var kvpMerge in mergeDictionary)
                    {
                        // Get value from later version
                        if (kvp.Key.Equals(kvpMerge.Key))
                        {
                            value = kvpMerge.Value;
                        }
                    }
                }
                result.Add(kvp.Key, value);
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Builds the settings shown for the selected history item: the current calibration config
        /// and current mark settings are used as the base, and values stored with the item's job
        /// and first plate override them via MergeSettings. The result keeps current keys and
        /// version, so parameters added later get current values and removed ones are ignored.
        /// </summary>
        private void UpdateHistorySettings()
        {
            if (_selectedCorrectionItem != null)
            {
                // Load old calibration settings and old mark settings
                var job = DatabaseAccess.Instance.LoadJob(_selectedCorrectionItem.CorrectionFileChange.CalID);
                // Only the first plate associated with the calibration supplies the old mark
                // settings.
                var plateID = DatabaseAccess.Instance.GetAssociatedPlateIDs(_selectedCorrectionItem.CorrectionFileChange.CalID).ToList().First();
                var plate = DatabaseAccess.Instance.LoadPlate(plateID);

                // Load new calibration settings and new mark settings
                ICalibration newCalibration = _allCalibrations.FirstOrDefault(c => c.Name == job.CalibrationType);

                // Load old calibration settings
                SelectedHistoryCalibration = _historyCalibrations.FirstOrDefault(c => c.Name == job.CalibrationType);

                // Merge old calibration settings with current new settings
                string calibrationConfig = newCalibration.GetConfig();
                // The stored job parameters override values of the current config; keys the
                // current calibration no longer has are dropped.
                calibrationConfig = MergeSettings(calibrationConfig, job.Parameters);

                // Set calibration config
                SelectedHistoryCalibration.SetConfig(calibrationConfig);
                // SetConfig changes the instance already assigned above, so the change is
                // announced explicitly for bindings.
                RaisePropertyChanged("SelectedHistoryCalibration");

                // Merge old mark settings with current settings
                string markConfig = JsonConvert.SerializeObject(MarkModel.MarkSettings);
                string markSettings = JsonConvert.SerializeObject(plate.MarkSettings);
                markConfig = MergeSettings(markConfig, markSettings);

                // Set mark settings
                HistoryMarkSettings = new MarkSettings();
                // LoadFromJSON fills the object after it was assigned, so the property change is
                // raised again for the loaded values.
                HistoryMarkSettings.LoadFromJSON(markConfig);
                RaisePropertyChanged("HistoryMarkSettings");
            }
        }

        /// <summary>
        /// Setting DialogResult before Close makes a ShowDialog caller receive true; OnCancelDialog
        /// does the same with false.
        /// </summary>
        private void OnConfirmDialog(MetroWindow window)
        {
            window.DialogResult = true;
            window.Close();
        }

        private void OnCancelDialog(MetroWindow window)
        {
            window.DialogResult = false;
            window.Close();
        }
        #endregion

        #region IMAGE_FILE_HEADER
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, matching the field order of the
        /// PE/COFF file header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGE_FILE_HEADER
        {
            public UInt16 Machine;
            public UInt16 NumberOfSections;
            public UInt32 TimeDateStamp;
            public UInt32 PointerToSymbolTable;
            public UInt32 NumberOfSymbols;
            public UInt16 SizeOfOptionalHeader;
            public UInt16 Characteristics;
        };
        #endregion

        /// <summary>
        /// Stops any running marking or preview, may cancel the close while the marking view is
        /// open, and otherwise saves provider, calibration order, calibration configs, mark
        /// settings and workspace to user-level settings.
        /// </summary>
        internal void OnClosing(System.ComponentModel.CancelEventArgs eventArgs)
        {
            // Either a running mark or a running preview is cancelled before anything is saved.
            if (MarkModel.MarkingInProgress || MarkModel.PreviewInProgress)
            {
                MarkModel.CancelPattern();
            }

            // Closing is cancelled on the marking view unless the mark model agrees to leave it,
            // and then nothing is saved.
            if (PageIndex == (int)Tabs.New && MarkModel.PageIndex == MarkViewModel.MarkingPage)
            {
                if (MarkModel.ShouldExitMarkingView())
                    MarkModel.ResetMarkingView();
                else
                {
                    eventArgs.Cancel = true;
                    return;
                }
            }

            // remember calibration order of calibration shown
            var calibrationConfigs = new Dictionary<string, string>();
            // Configs are read from the live instances, which include edits made in the session
            // and any restored history settings.
            foreach (var calibration in _allCalibrations)
            {
                // also remember calibration settings, because they may have been changed
                calibrationConfigs[calibration.Name] = calibration.GetConfig();
            }

            MeasureModel.ResetMeasureState();

            // Save last user settings
            var userSettings = (UserSettings)MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.User);
            userSettings.ImageProvider = _selectedImageProvider;
            // Expert calibrations are excluded from the saved order, since Initialize appends them
            // to a separate list.
            userSettings.CalibrationOrder = JsonConvert.SerializeObject(MarkModel.AvailableCalibrations.Except(MarkModel.ExpertCalibrations).Select(c => c.Name).ToList());
            userSettings.CalibrationSettings = JsonConvert.SerializeObject(calibrationConfigs);
            userSettings.MarkSettings = JsonConvert.SerializeObject(MarkModel.MarkSettings);
            userSettings.SelectedWorkspace = MarkModel.SelectedWorkspace?.Name;
            // Settings are loaded and saved at user level, unlike OnSetup, which reads the local
            // level.
            MarkerAPI.ConfigurationManager.SaveConfiguration<UserSettingsBase64>(userSettings, "UserSettings", ConfigurationLevel.User);
        }

        #region Private Fields
        private readonly IEventAggregator _eventAggregator;
        private readonly ILicenseManager _licenseManager;
        private readonly RayguideDialogService _rayguideDialogService;
        private readonly ConfigureDevicesDialogService _configureDevicesDialogService;
        private readonly DeviceControllerService _deviceControllerService;
        private ObservableCollection<ICalibration> _allCalibrations;
        /// <summary>
        /// Built from a deferred LINQ query, so each enumeration creates fresh calibration
        /// instances separate from _allCalibrations; every lookup in UpdateHistorySettings
        /// therefore gets a new object.
        /// </summary>
        private IEnumerable<ICalibration> _historyCalibrations;
        private ICalibration _selectedHistoryCalibration;

        /// <summary>
        /// Device configuration text captured by RememberDeviceConfiguration when the device dialog
        /// opens; null until then.
        /// </summary>
        private string _oldDeviceConfiguration;

        #endregion

        private string _scanControllerToView;
        private CorrectionInfo _selectedCorrectionItem;
        /// <summary>
        /// Label of the remembered image provider; restored from and saved to user settings and
        /// kept in step with the submodels' selection.
        /// </summary>
        private string _selectedImageProvider;
        private int _pageIndex;

        private bool _isRestoreCorrectionEnabled;

        private bool _isExpertViewEnabled;

        /// <summary>
        /// Cleared only while SetLastSelectedImageProvider assigns selections, so those assignments
        /// are not treated as user choices.
        /// </summary>
        private bool _handleSubmodelChanges = true;

        /// <summary>
        /// Set only during the device import in LoadDeviceConfigurationFromDatabase.
        /// </summary>
        private bool _ignoreDeviceChanges;

        private string _statusText;
        /// <summary>
        /// One row of the history list: a stored correction file change plus its field size and
        /// working distance, whether it is the file currently in use, and the date of the entry it
        /// is based on.
        /// </summary>
        public class CorrectionInfo
        {
            /// <summary>
            /// Derived from the first eight characters of the file hash; it is the key used to find
            /// a parent entry in RefreshCalibrationHistory.
            /// </summary>
            public string ID { get => HashToID(CorrectionFileChange.CorrectionFileHash); }

            public string BasedOn { get; set; }

            public CorrectionFileChange CorrectionFileChange { get; set; }

            public double FieldSizeX { get; set; }

            public double FieldSizeY { get; set; }

            public double WorkingDistance { get; set; }

            /// <summary>
            /// A NaN working distance counts as not defined.
            /// </summary>
            public bool IsWorkingDistanceDefined { get => !Double.IsNaN(WorkingDistance); }

            public bool IsActive { get; set; }

            /// <summary>
            /// A null hash gives a null ID; otherwise the hash must have at least eight characters
            /// for Substring to succeed.
            /// </summary>
            public static string HashToID(string hash)
            {
                return hash?.Substring(0, 8);
            }
        }

        private bool _isBusy;
    }
}
