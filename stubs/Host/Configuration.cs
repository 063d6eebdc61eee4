// Stand-in for the host's configuration (OBNELIN.Marker.Configuration): one JSON file per name and
// level, below one folder per level, read through a cache.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Configuration
{
    public enum ConfigurationLevel
    {
        Local,
        User,
        Machine,
        Device,
    }

    public class LoggerConfiguration
    {
        public bool ArchiveOldFileOnStartup { get; set; } = true;

        public long ArchiveAboveSize { get; set; }

        public string FileName { get; set; }
    }

    public class ApplicationConfiguration
    {
        public string Language { get; set; }

        public LoggerConfiguration LoggerConfiguration { get; set; } = new LoggerConfiguration();
    }

    /// <summary>
    /// A job preset of the host.
    /// </summary>
    public class WorkspaceConfiguration
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The host's settings shared between its programs; this program only stores the defaults.
    /// </summary>
    public class SharedConfiguration
    {
    }

    public class ConfigurationManager
    {
        private const string WorkspaceConfigurationName = "WorkspaceConfiguration";
        private readonly string _rootDirectory;
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        public ConfigurationManager(string rootDirectory)
        {
            _rootDirectory = rootDirectory;
        }

        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public string MarkerDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Returns null when nothing is stored under that name and level.
        /// </summary>
        public T LoadConfiguration<T>(string name, ConfigurationLevel level) where T : class
        {
            var path = GetPath(name, level);
            lock (_cache)
            {
                if (!_cache.TryGetValue(path, out var json))
                {
                    json = File.Exists(path) ? File.ReadAllText(path) : null;
                    _cache[path] = json;
                }
                return json == null ? null : JsonConvert.DeserializeObject<T>(json);
            }
        }

        public void SaveConfiguration<T>(T configuration, string name, ConfigurationLevel level)
        {
            var path = GetPath(name, level);
            var json = JsonConvert.SerializeObject(configuration, Formatting.Indented);
            lock (_cache)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
                _cache[path] = json;
            }
        }

        public void RemoveConfigurationFromCache(string name, ConfigurationLevel level)
        {
            lock (_cache)
            {
                _cache.Remove(GetPath(name, level));
            }
        }

        public ApplicationConfiguration LoadApplicationConfiguration(ConfigurationLevel level)
            => LoadConfiguration<ApplicationConfiguration>("Application", level) ?? new ApplicationConfiguration();

        public void SaveApplicationConfiguration(ApplicationConfiguration configuration, ConfigurationLevel level)
            => SaveConfiguration(configuration, "Application", level);

        /// <summary>
        /// The workspaces stored at device level, as JSON.
        /// </summary>
        public string LoadWorkspaceConfigurations()
        {
            var workspaces = LoadConfiguration<List<WorkspaceConfiguration>>(WorkspaceConfigurationName, ConfigurationLevel.Device)
                ?? new List<WorkspaceConfiguration>();
            return JsonConvert.SerializeObject(workspaces);
        }

        private string GetPath(string name, ConfigurationLevel level)
            => Path.Combine(_rootDirectory, level.ToString(), name + ".json");
    }
}
