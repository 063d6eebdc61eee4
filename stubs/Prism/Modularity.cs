// Stand-in for Prism's modules (namespace Prism.Modularity).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    public class ModuleInfo
    {
        public string ModuleName { get; set; }

        /// <summary>
        /// The assembly-qualified name of the module type.
        /// </summary>
        public string ModuleType { get; set; }

        public Collection<string> DependsOn { get; set; } = new Collection<string>();
    }

    public interface IModuleCatalog
    {
        IEnumerable<ModuleInfo> Modules { get; }

        IModuleCatalog AddModule(ModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> _modules = new List<ModuleInfo>();

        public IEnumerable<ModuleInfo> Modules => _modules;

        public IModuleCatalog AddModule(ModuleInfo moduleInfo)
        {
            _modules.Add(moduleInfo);
            return this;
        }
    }
}
