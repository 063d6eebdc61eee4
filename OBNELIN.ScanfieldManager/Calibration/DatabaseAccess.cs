using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LiteDB;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The program's database: a LiteDB file opened in shared mode, so that other instances may use
    /// the same file. Collections: "Configuration" (documents { _id: name, Value: JSON text,
    /// Revision }), "CorrectionFileChanges", "CalibrationJobs", "CalibrationPlates", and the file
    /// storage holding each correction file by hash with metadata { CorrectionType }.
    /// </summary>
    public sealed class DatabaseAccess : IDisposable
    {
        internal const string ConfigurationCollection = "Configuration";
        internal const string DevicesKey = "Devices";
        internal const string WorkspacesKey = "Workspaces";
        internal const string PassCriteriaKey = "PassCriteria";
        private const string HistoryCollection = "CorrectionFileChanges";
        private const string JobCollection = "CalibrationJobs";
        private const string PlateCollection = "CalibrationPlates";
        private const string CorrectionTypeKey = "CorrectionType";

        /// <summary>
        /// The text that a LiteDB file holds at byte 32 of its header page.
        /// </summary>
        private const string LiteDBHeader = "** This is a LiteDB file **";

        private LiteDatabase _database;
        private Action<string> _autoSave;
        private int? _deviceRevision;
        private int? _workspaceRevision;

        private DatabaseAccess()
        {
        }

        public static DatabaseAccess Instance { get; } = new DatabaseAccess();

        /// <summary>
        /// The database file last opened or tried.
        /// </summary>
        public string Filename { get; private set; }

        public bool IsOpen => _database != null;

        /// <summary>
        /// The action is called with the path after each successful open or create.
        /// </summary>
        public void SetAutoSave(Action<string> autoSave)
        {
            _autoSave = autoSave;
        }

        /// <summary>
        /// Opens an existing database file; the version is not checked.
        /// </summary>
        /// <exception cref="DatabaseOpenException">The file is missing or is not a database.</exception>
        public void Open(string path)
        {
            Connect(path, true, database => database.GetCollectionNames().ToList(), e => new DatabaseOpenException(e));
        }

        /// <summary>
        /// Opens the file at the path, or creates the database there when no file exists yet. When
        /// the path is empty or that fails, asks the user with the message to open or create
        /// another file; false when the user cancels. A failure of the file chosen then reaches the
        /// caller as DatabaseOpenException or DatabaseCreateException.
        /// </summary>
        public bool OpenOrRequestDatabasePath(string path, string message)
        {
            return OpenOrRequestDatabasePath(path, _ => message);
        }

        /// <summary>
        /// As OpenOrRequestDatabasePath(string, string), with the message built from the error of
        /// the path (one that says no database file is given when the path is empty).
        /// </summary>
        public bool OpenOrRequestDatabasePath(string path, Func<Exception, string> message)
        {
            Exception error = new FileNotFoundException("No database file is given.");
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    OpenOrCreate(path);
                    return true;
                }
                catch (Exception e) when (e is DatabaseOpenException || e is DatabaseCreateException)
                {
                    error = e;
                }
            }

            var chosenPath = RequestDatabasePath(message(error), out var create);
            if (chosenPath == null)
            {
                return false;
            }
            if (create)
            {
                Create(chosenPath);
            }
            else
            {
                Open(chosenPath);
            }
            return true;
        }

        public int GetVersion()
        {
            return _database.UserVersion;
        }

        public string LoadDeviceConfiguration()
        {
            return LoadConfiguration(DevicesKey, out _deviceRevision);
        }

        public void UpdateDeviceConfiguration(string json)
        {
            _deviceRevision = UpdateConfiguration(DevicesKey, json);
        }

        public IEnumerable<WorkspaceConfiguration> LoadWorkspaceConfigurations()
        {
            var json = LoadConfiguration(WorkspacesKey, out _workspaceRevision);
            return JsonConvert.DeserializeObject<List<WorkspaceConfiguration>>(json ?? "[]");
        }

        public void UpdateWorkspaceConfigurations(string json)
        {
            _workspaceRevision = UpdateConfiguration(WorkspacesKey, json);
        }

        public void UpdateWorkspaceConfigurations(List<WorkspaceConfiguration> workspaceConfigurations)
        {
            UpdateWorkspaceConfigurations(JsonConvert.SerializeObject(workspaceConfigurations));
        }

        /// <summary>
        /// True when the stored device configuration is not the one this instance last loaded or
        /// wrote, e.g. another instance has changed it.
        /// </summary>
        public bool HasDeviceConfigurationChanged()
        {
            return GetRevision(DevicesKey) != _deviceRevision;
        }

        public bool HasWorkspaceConfigurationChanged()
        {
            return GetRevision(WorkspacesKey) != _workspaceRevision;
        }

        public PassCriteria LoadPassCriteria()
        {
            var json = LoadConfiguration(PassCriteriaKey, out _);
            return json == null ? null : JsonConvert.DeserializeObject<PassCriteria>(json);
        }

        public void UpdatePassCriteria(PassCriteria passCriteria)
        {
            UpdateConfiguration(PassCriteriaKey, JsonConvert.SerializeObject(passCriteria));
        }

        /// <summary>
        /// The calibration job with that CalID, or null.
        /// </summary>
        public CalibrationJob LoadJob(int calID)
        {
            return _database.GetCollection<CalibrationJob>(JobCollection).FindById(calID);
        }

        public IEnumerable<int> GetAssociatedPlateIDs(int calID)
        {
            return _database.GetCollection<CalibrationPlate>(PlateCollection).Find(p => p.CalID == calID).Select(p => p.Id).ToList();
        }

        public CalibrationPlate LoadPlate(int id)
        {
            return _database.GetCollection<CalibrationPlate>(PlateCollection).FindById(id);
        }

        /// <summary>
        /// The correction file changes of the scan controller, oldest first.
        /// </summary>
        public IEnumerable<CorrectionFileChange> GetCalibrationHistory(string controller)
        {
            return _database.GetCollection<CorrectionFileChange>(HistoryCollection)
                .Find(c => c.ScanControllerName == controller)
                .OrderBy(c => c.Date)
                .ToList();
        }

        /// <summary>
        /// The correction type (e.g. "Text") of the stored correction file, or null.
        /// </summary>
        public string GetCorrectionType(string hash)
        {
            var file = _database.FileStorage.FindById(hash);
            return file?.Metadata[CorrectionTypeKey].AsString;
        }

        /// <summary>
        /// Writes the stored correction file to the destination, replacing it.
        /// </summary>
        public void LoadCorrectionFile(string hash, string destination)
        {
            using (var stream = File.Create(destination))
            {
                _database.FileStorage.Download(hash, stream);
            }
        }

        /// <summary>
        /// Moves the calibration history of a scan controller to its new name.
        /// </summary>
        public void RenameScanController(string oldName, string newName)
        {
            var history = _database.GetCollection(HistoryCollection);
            foreach (var change in history.Find(Query.EQ(nameof(CorrectionFileChange.ScanControllerName), oldName)).ToList())
            {
                change[nameof(CorrectionFileChange.ScanControllerName)] = newName;
                history.Update(change);
            }
        }

        public void Dispose()
        {
            _database?.Dispose();
            _database = null;
        }

        /// <summary>
        /// Runs DatabaseUpdate on the open database.
        /// </summary>
        internal void Update(CancellationToken token)
        {
            DatabaseUpdate.Update(_database, token);
        }

        /// <summary>
        /// Creates the database through DatabaseUpdate. An existing file at the path is opened and
        /// brought up to date, not replaced.
        /// </summary>
        /// <exception cref="DatabaseCreateException">The file cannot be written.</exception>
        internal void Create(string path)
        {
            Connect(path, false, database => DatabaseUpdate.Update(database, CancellationToken.None), e => new DatabaseCreateException(e));
        }

        private void OpenOrCreate(string path)
        {
            if (File.Exists(path))
            {
                Open(path);
            }
            else
            {
                Create(path);
            }
        }

        /// <summary>
        /// Closes the current database, then connects to the file at the path (which must be an
        /// existing database file when existing) and checks it with prepare; any failure leaves no
        /// database open and is thrown wrapped by wrap.
        /// </summary>
        private void Connect(string path, bool existing, Action<LiteDatabase> prepare, Func<Exception, Exception> wrap)
        {
            Dispose();
            Filename = path;
            _deviceRevision = null;
            _workspaceRevision = null;
            LiteDatabase database = null;
            try
            {
                if (existing)
                {
                    CheckHeader(path);
                }
                database = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Shared });
                prepare(database);
            }
            catch (Exception e)
            {
                database?.Dispose();
                throw wrap(e);
            }
            _database = database;
            _autoSave?.Invoke(path);
        }

        /// <summary>
        /// LiteDB would take a file shorter than one page for a new database and overwrite it, so
        /// the file's header is checked first.
        /// </summary>
        private static void CheckHeader(string path)
        {
            var header = new byte[32 + LiteDBHeader.Length];
            int read;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                read = stream.Read(header, 0, header.Length);
            }
            if (read < header.Length || Encoding.ASCII.GetString(header, 32, LiteDBHeader.Length) != LiteDBHeader)
            {
                throw new InvalidDataException($"The file \"{path}\" is not a database.");
            }
        }

        private string LoadConfiguration(string name, out int? revision)
        {
            var document = _database.GetCollection(ConfigurationCollection).FindById(name);
            revision = document?["Revision"].AsInt32;
            return document?["Value"].AsString;
        }

        /// <summary>
        /// Stores the value with the next revision and returns that revision.
        /// </summary>
        private int UpdateConfiguration(string name, string value)
        {
            var revision = (GetRevision(name) ?? 0) + 1;
            _database.GetCollection(ConfigurationCollection).Upsert(new BsonDocument { ["_id"] = name, ["Value"] = value, ["Revision"] = revision });
            return revision;
        }

        private int? GetRevision(string name)
        {
            return _database.GetCollection(ConfigurationCollection).FindById(name)?["Revision"].AsInt32;
        }

        /// <summary>
        /// Asks the user to open an existing file (Yes) or create a new one (No); null on Cancel.
        /// A line under the message tells which button does what. Kept apart so that only this
        /// method touches WPF types.
        /// </summary>
        private static string RequestDatabasePath(string message, out bool create)
        {
            const string filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*";
            message += "\nYes: open an existing database file. No: create a new database. Cancel: give up.";
            while (true)
            {
                var result = System.Windows.MessageBox.Show(message, "Database", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                create = result == System.Windows.MessageBoxResult.No;
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    var openFileDialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
                    if (openFileDialog.ShowDialog() == true)
                    {
                        return openFileDialog.FileName;
                    }
                }
                else if (create)
                {
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = Path.GetFileName(SystemIO.Instance.DatabaseFile),
                        InitialDirectory = Path.GetDirectoryName(SystemIO.Instance.DatabaseFile),
                        Filter = filter,
                    };
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        return saveFileDialog.FileName;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
