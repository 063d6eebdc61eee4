using System;
using System.IO;
using NLog;
using NLog.Targets;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// The running session of the program.
    /// </summary>
    public sealed class Session
    {
        private readonly DateTime _startTime = DateTime.Now;

        private Session()
        {
        }

        public static Session Instance { get; } = new Session();

        /// <summary>
        /// Adds a log file for this session, named with its start time, in SystemIO.LogDirectory to
        /// the existing NLog configuration.
        /// </summary>
        public void InitializeSessionLogger()
        {
            var target = new FileTarget("session")
            {
                FileName = Path.Combine(SystemIO.Instance.LogDirectory, $"Session_{_startTime:yyyyMMdd_HHmmss}.log"),
            };
            var config = LogManager.Configuration ?? new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
        }
    }
}
