/*
 * Starts the Prism/WPF application. OnStartup removes a leftover devices file, registers converter
 * namespaces, sets the chart key, writes configuration defaults and logs assembly versions. It
 * then blocks until a database is open, fixes the WPF language and starts loading permissions on a
 * background task before handing over to base.OnStartup. Prism then calls the overrides below to
 * map views to view models, register services and dialogs, catalog three dependent modules, build
 * the shell and initialize the main view models. OnInitialized waits for the permission task and
 * publishes its result, and OnExit disposes the shared API and database.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Reflection;
using System.Windows.Threading;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Unity;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Arction.Wpf.ChartingMVVM;
using OBNELIN.Marker;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using OBNELIN.SPICE3;
using Newtonsoft.Json;
using Prism.Events;
using QuickConverter;

namespace ScanfieldManager
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Created and started in OnStartup and waited on in OnInitialized; that Wait also
        /// guarantees that the value the task writes to _isValidPermission on its own thread is
        /// complete when it is read.
        /// </summary>
        private Task _loadPermissionTask;
        /// <summary>
        /// Result of the background permission load; it has meaning only after _loadPermissionTask
        /// has completed.
        /// </summary>
        private bool _isValidPermission;

        /// <summary>
        /// Maps each of these six view types to its view model explicitly, so they get their view
        /// models from these registrations rather than from Prism's naming convention.
        /// </summary>
        protected override void ConfigureViewModelLocator()
        {
            base.ConfigureViewModelLocator();
            ViewModelLocationProvider.Register<MainWindow, MainWindowViewModel>();
            ViewModelLocationProvider.Register<SetupDialog, SetupDialogViewModel>();
            ViewModelLocationProvider.Register<DeviceDirectoryView, DeviceDirectoryViewModel>();
            ViewModelLocationProvider.Register<ActiveDevicesView, ActiveDevicesViewModel>();
            ViewModelLocationProvider.Register<JobElementDirectoryView, JobElementDirectoryViewModel>();
            ViewModelLocationProvider.Register<JobDefinitionView, JobDefinitionViewModel>();
        }

        /// <summary>
        /// The dependencies make Prism initialize PluginModule first, then Renderer2DModule, which
        /// depends on it, and then MainModule, which depends on both. Every name in DependsOn must
        /// match a ModuleName in the catalog.
        /// </summary>
        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            base.ConfigureModuleCatalog(moduleCatalog);
            var modulePlugin = typeof(PluginModule);
            var module2D = typeof(Renderer2DModule);
            var moduleMain = typeof(MainModule);
            var modules = new List<ModuleInfo>
            {
                new ModuleInfo()
                {
                    ModuleName = modulePlugin.Name,
                    ModuleType = modulePlugin.AssemblyQualifiedName,
                },
                new ModuleInfo()
                {
                    ModuleName = module2D.Name,
                    ModuleType = module2D.AssemblyQualifiedName,
                    DependsOn = new Collection<string>() { modulePlugin.Name },
                },
                new ModuleInfo()
                {
                    ModuleName = moduleMain.Name,
                    ModuleType = moduleMain.AssemblyQualifiedName,
                    DependsOn = new Collection<string>() { module2D.Name, modulePlugin.Name },
                },
            };
            foreach (var module in modules)
            {
                moduleCatalog.AddModule(module);
            }

            InitializeModules();
        }
        /// <summary>
        /// MainWindowViewModel is a singleton, so Initialize sets up the very view model that the
        /// shell shows. The host modules register their services; the API and its licence manager
        /// come from Calibrations.MarkerAPI.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Both instances come from the static Calibrations.MarkerAPI, so the container hands
            // out the same API object and licence manager that the static startup helpers below
            // use.
            containerRegistry.RegisterInstance(Calibrations.MarkerAPI);
            containerRegistry.RegisterInstance(Calibrations.MarkerAPI.LicenseManager);
            containerRegistry.RegisterSingleton<MainWindowViewModel>();
            containerRegistry.RegisterDialog<SetupDialog, SetupDialogViewModel>();
            containerRegistry.RegisterDialog<ConfigImportExportDialog, ConfigImportExportDialogViewModel>();
        }
        protected override Window CreateShell()
        {
            // Resolving through the container lets MainWindow's constructor dependencies be
            // injected.
            return Container.Resolve<MainWindow>();
        }
        /// <summary>
        /// Top-level handler for UI-thread exceptions. It logs the full exception, then shows one
        /// message built from the outer exception and every inner one. For example, an error "A"
        /// wrapping "B" shows the header followed by "\nA\nB".
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = "The following error has occurred:\n";
            Exception ex = e.Exception;
            Calibrations.MarkerAPI.Logger.Error(ex.ToString());

            while (ex != null)
            {
                message += "\n" + ex.Message;
                ex = ex.InnerException;
            }
            MessageBox.Show(message, "ERROR");

            // Marking the exception handled keeps the application running after the message box
            // closes.
            e.Handled = true;

            // If the failure happened before any main window existed, the application is shut down
            // instead of continuing without a window.
            if (MainWindow == null)
            {
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Registers the namespaces of Visibility and SolidColorBrush with QuickConverter's
        /// tokenizer, so converter expressions in XAML can refer to those types; OnStartup calls
        /// this before any window is created.
        /// </summary>
        internal static void SetupConverters() {
            // Enable using the equation tokenizer the entire window.
            EquationTokenizer.AddNamespace(typeof(Visibility));
            EquationTokenizer.AddNamespace(typeof(System.Windows.Media.SolidColorBrush));
        }

        /// <summary>
        /// Passes the deployment key to LightningChart; OnStartup does this before any chart
        /// control can be created.
        /// </summary>
        internal static void SetupChartLicense() {
            var lgxPath = "<LIGHTNINGCHART_DEPLOYMENT_KEY>";
            LightningChart.SetDeploymentKey(lgxPath);
        }

        /// <summary>
        /// Loads the local application configuration, adjusts its logger archiving settings, saves
        /// it back and applies its Language, if set, as the UI culture. An unknown culture name
        /// makes GetCultureInfo throw, which ends startup through OnStartup's handler. The Gui and
        /// Shared sections are each loaded at Local and Machine level, replaced by a new default
        /// when missing, and saved, so both sections exist at both levels afterwards.
        /// </summary>
        internal static void SetupConfiguration() {
            // setup configuration requirements
            var configUser = Calibrations.MarkerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Local);
            configUser.LoggerConfiguration.ArchiveOldFileOnStartup = false;
            configUser.LoggerConfiguration.ArchiveAboveSize = 10485760;
            Calibrations.MarkerAPI.ConfigurationManager.SaveApplicationConfiguration(configUser, ConfigurationLevel.Local);

            //set the language
            var language = configUser.Language;
            if (!string.IsNullOrWhiteSpace(language))
            {
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language);
            }
            var guiConfigLocal = Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Local) ?? new GuiConfiguration();
            Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration(guiConfigLocal, "Gui", ConfigurationLevel.Local);

            // No need to load the device in the SFM at all
            var guiConfig = Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui",
        ConfigurationLevel.Machine) ?? new GuiConfiguration();
            // At machine level, device loading on startup is switched off and the notification
            // logger file name is cleared, overwriting whatever was saved there before.
            guiConfig.DisableDeviceLoadingOnStartup = true;
            guiConfig.NotificationLoggerConfiguration.FileName = "";
            Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration(guiConfig, "Gui", ConfigurationLevel.Machine);

            var sharedConfigUser = Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<OBNELIN.Marker.Configuration.SharedConfiguration>("Shared", ConfigurationLevel.Local) ?? new OBNELIN.Marker.Configuration.SharedConfiguration();
            Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration(sharedConfigUser, "Shared", ConfigurationLevel.Local);

            var sharedConfigMach = Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<OBNELIN.Marker.Configuration.SharedConfiguration>("Shared", ConfigurationLevel.Machine) ?? new OBNELIN.Marker.Configuration.SharedConfiguration();
            Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration(sharedConfigMach, "Shared", ConfigurationLevel.Machine);

        }

        /// <summary>
        /// Writes the name and version of the application, MarkerAPI and ScannerConfig assemblies
        /// to the log between two separator lines.
        /// </summary>
        internal static void LogAssemblyVersions() {

            Assembly mainAssembly = Assembly.GetAssembly(typeof(App));
            AssemblyName mainAssemblyName = mainAssembly.GetName();

            Assembly apiAssembly = Assembly.GetAssembly(typeof(MarkerAPI));
            AssemblyName apiAssemblyName = apiAssembly.GetName();

            Assembly coreAssembly = Assembly.GetAssembly(typeof(ScannerConfig));
            AssemblyName coreAssemblyName = coreAssembly.GetName();

            Calibrations.MarkerAPI.Logger.Info("-----------------------------------");
            Calibrations.MarkerAPI.Logger.Info(string.Format("{0} {1}", mainAssemblyName.Name, mainAssemblyName.Version));
            Calibrations.MarkerAPI.Logger.Info(string.Format("{0} {1}", apiAssemblyName.Name, apiAssemblyName.Version));
            Calibrations.MarkerAPI.Logger.Info(string.Format("{0} {1}", coreAssemblyName.Name, coreAssemblyName.Version));
            Calibrations.MarkerAPI.Logger.Info("-----------------------------------");
        }

        /// <summary>
        /// Blocks startup until DatabaseAccess has an open database. The callback registered first
        /// writes any newly chosen database path into the local UserSettings, which is where the
        /// DatabasePath read below comes from on the next start.
        /// </summary>
        internal static void SetupDatabase() {
            Action<string> SaveDatabasePathToSettingsMethod = (string databaseToSavePath) =>
            {
                UserSettings userSettings = (UserSettings)Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.Local);
                userSettings.DatabasePath = databaseToSavePath;
                Calibrations.MarkerAPI.ConfigurationManager.SaveConfiguration((UserSettingsBase64)userSettings, "UserSettings", ConfigurationLevel.Local);
            };
            DatabaseAccess.Instance.SetAutoSave(SaveDatabasePathToSettingsMethod);

            UserSettings settings = (UserSettings)Calibrations.MarkerAPI.ConfigurationManager.LoadConfiguration<UserSettingsBase64>("UserSettings", ConfigurationLevel.Local);

            string databasePath = settings.DatabasePath;

            string messageBoxText;
            // The first prompt depends on whether a path was stored: none gives a generic request,
            // while a stored path is named in the message.
            if (string.IsNullOrEmpty(databasePath))
            {
                messageBoxText = "This application requires a database to run.\nPlease open a database file or create a new database.";
            }
            else
            {
                messageBoxText = $"Could not open the database at path \"{databasePath}.\"\nPlease open a database file or create a new database.";
            }

            // We want to loop forever so that we make sure the database gets set for this session
            // What this routine does is make sure that we can continue as expected and open a database
            // In the event none can open, then shut down the program
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Each pass tries to open databasePath or asks the user for one. A false return throws
            // ApplicationException, which is not caught here and ends startup through OnStartup's
            // handler.
            while (!DatabaseAccess.Instance.IsOpen)
            {
                try
                {
                    if (!DatabaseAccess.Instance.OpenOrRequestDatabasePath(databasePath, messageBoxText))
                    {
                        throw new ApplicationException("The operation has been cancelled by the user.");
                    }

                }
                catch (DatabaseOpenException e)
                {
                    // A failed open does not stop the loop: a warning is logged, the next prompt
                    // shows the error text, and the next attempt starts from
                    // DatabaseAccess.Instance.Filename.
                    Calibrations.MarkerAPI.Logger.Warn("Could not setup the database.");
                    Calibrations.MarkerAPI.Logger.Warn($"Exception encountered: {e.InnerException}");

                    messageBoxText = "The database at the path provided could not be opened due to the following error.\n"
                        + e.Message +
                        "\n\nPlease open a database file or create a new database.";

                    databasePath = DatabaseAccess.Instance.Filename;
                }
            }
            // Under OnLastWindowClose, a prompt window that opened and closed before the main
            // window existed would end the application; the explicit mode set above prevents that,
            // and the default is restored once a database is open.
            Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        /// <summary>
        /// After base.Initialize, the MainWindowViewModel singleton is initialized first and
        /// MainViewModel second.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            var mainWindowVM = Container.Resolve<MainWindowViewModel>();
            mainWindowVM.Initialize();

            var viewMain = Container.Resolve<MainViewModel>();

            viewMain.Initialize();
        }
        /// <summary>
        /// Prism calls this once initialization is done. It blocks the UI thread until the
        /// permission task from OnStartup finishes, then publishes whether the permission is valid
        /// through InitializePermissionEvent. If the task threw, Wait rethrows the exception
        /// wrapped in an AggregateException.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Calibrations.MarkerAPI.Logger.Debug("Waiting for permission initialization.");
            _loadPermissionTask.Wait();
            Calibrations.MarkerAPI.Logger.Debug("Permission is initialized.");
            var eventAggregator = Container.Resolve<IEventAggregator>();
            eventAggregator.GetEvent<InitializePermissionEvent>().Publish(_isValidPermission);
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Null-conditional calls skip disposal when startup failed before either object
            // existed.
            Calibrations.MarkerAPI?.Dispose();
            DatabaseAccess.Instance?.Dispose();
        }


        /// <summary>
        /// The order matters here. Configuration and the database are ready before base.OnStartup
        /// lets Prism build modules and the shell, and the permission task exists before
        /// OnInitialized waits on it. Deleting DevicesFile removes any copy left from an earlier
        /// run; the import dialog reads device JSON from that same path.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {

                if (File.Exists(SystemIO.Instance.DevicesFile))
                    File.Delete(SystemIO.Instance.DevicesFile);

                // Setup Converters
                SetupConverters();

                // License for charts
                SetupChartLicense();

                // Logger, language and configuration defaults
                SetupConfiguration();

                // Log information for debug
                LogAssemblyVersions();

                // If needed, set up the database that runs through the application
                SetupDatabase();

                // Sets the default Language of every FrameworkElement from CurrentCulture, so WPF
                // bindings format numbers and dates by that culture instead of en-US. This uses
                // CurrentCulture, not the CurrentUICulture set in SetupConfiguration, and it can
                // be overridden only once per type.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        System.Windows.Markup.XmlLanguage.GetLanguage(
                            System.Globalization.CultureInfo.CurrentCulture.Name)));

                // LoadPermission(false) and SavePermission run on a pool thread while the rest of
                // startup continues; the result is read only after OnInitialized has waited.
                RayguidePermissionManager permissionManager = new RayguidePermissionManager();
                // start permission load in dedicated task in background. It will be evaluated later
                _loadPermissionTask = new Task(() =>
                {
                    _isValidPermission = permissionManager.LoadPermission(false);
                    permissionManager.SavePermission();
                });
                _loadPermissionTask.Start();

                Session.Instance.InitializeSessionLogger();

                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                Calibrations.MarkerAPI.Logger.Error(ex.ToString());
                MessageBox.Show(ex.Message, "An exception occurred, application will be closed.");
                Current.Shutdown();
            }
        }
    }
}
