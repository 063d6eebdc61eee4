// Stand-in for Prism's application base (Prism.Unity.PrismApplication): builds the container, the
// modules and the shell in the order the App's overrides rely on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        private readonly Container _container = new Container();
        private readonly IModuleCatalog _moduleCatalog = new ModuleCatalog();
        private readonly HashSet<string> _initializedModules = new HashSet<string>();

        public IContainerProvider Container => _container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ConfigureViewModelLocator();
            Initialize();
            OnInitialized();
        }

        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => Container.Resolve(type));
        }

        protected virtual void Initialize()
        {
            // Only these two services are registered before RegisterTypes, unlike Prism, which
            // also registers the module catalog, dialog service, region manager and other required
            // types.
            _container.RegisterInstance<IContainerProvider>(_container);
            _container.RegisterSingleton<IEventAggregator, EventAggregator>();
            RegisterTypes(_container);
            ConfigureModuleCatalog(_moduleCatalog);

            var shell = CreateShell();
            if (shell != null)
            {
                ViewModelLocationProvider.AutoWireViewModel(shell, (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel);
                MainWindow = shell;
            }
            InitializeModules();
        }

        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected abstract Window CreateShell();

        /// <summary>
        /// Initializes each module of the catalog once, the modules it depends on first.
        /// </summary>
        protected void InitializeModules()
        {
            foreach (var module in _moduleCatalog.Modules)
            {
                InitializeModule(module);
            }
        }

        private void InitializeModule(ModuleInfo moduleInfo)
        {
            // A module is marked before its dependencies run, so a dependency cycle is silently
            // cut short here, whereas Prism throws CyclicDependencyFoundException.
            if (!_initializedModules.Add(moduleInfo.ModuleName))
            {
                return;
            }
            foreach (var dependency in moduleInfo.DependsOn)
            {
                InitializeModule(_moduleCatalog.Modules.Single(m => m.ModuleName == dependency));
            }
            var module = (IModule)Container.Resolve(Type.GetType(moduleInfo.ModuleType, true));
            module.RegisterTypes(_container);
            module.OnInitialized(Container);
        }
    }
}
