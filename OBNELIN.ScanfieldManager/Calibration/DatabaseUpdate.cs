using System;
using System.Threading;
using LiteDB;
using Newtonsoft.Json;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The steps that bring a database to DatabaseVersion; the version is kept in the file's
    /// user version. A new database is created through the same steps.
    /// </summary>
    public static class DatabaseUpdate
    {
        public const int DatabaseVersion = 1;

        /// <summary>
        /// Step i brings a database from version i to i + 1.
        /// </summary>
        private static readonly Action<LiteDatabase>[] _steps =
        {
            WriteDefaults,
        };

        /// <summary>
        /// Runs the missing steps in order. The token is checked before each step, and the version
        /// is raised only after its step has run.
        /// </summary>
        internal static void Update(LiteDatabase database, CancellationToken token)
        {
            for (var version = database.UserVersion; version < DatabaseVersion; version++)
            {
                token.ThrowIfCancellationRequested();
                _steps[version](database);
                database.UserVersion = version + 1;
            }
        }

        /// <summary>
        /// Version 0 to 1: an empty device list, an empty workspace list and default pass criteria
        /// where nothing is stored.
        /// </summary>
        private static void WriteDefaults(LiteDatabase database)
        {
            var configuration = database.GetCollection(DatabaseAccess.ConfigurationCollection);
            foreach (var (name, value) in new[]
            {
                (DatabaseAccess.DevicesKey, "[]"),
                (DatabaseAccess.WorkspacesKey, "[]"),
                (DatabaseAccess.PassCriteriaKey, JsonConvert.SerializeObject(new PassCriteria())),
            })
            {
                if (configuration.FindById(name) == null)
                {
                    configuration.Insert(new BsonDocument { ["_id"] = name, ["Value"] = value, ["Revision"] = 1 });
                }
            }
        }
    }
}
