/*
 * Exercises the DatabaseAccess singleton against a throwaway LiteDB file for each test. The tests
 * cover creating, opening and versioning the file, storing configuration, reading calibration
 * history, correction files, jobs and plates, updating an old file through
 * DatabaseAccessViewModel, and failing on bad paths. Several tests write data through a second
 * shared connection from Connect, acting as another program using the same file, and then check
 * what the singleton sees. The singleton outlives each test, so Dispose closes it after every one
 * and the next test starts with no open database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using OBNELIN.Marker.Configuration;
using OBNELIN.ScanfieldManager.Calibration;
using Xunit;

// DatabaseAccess is a singleton: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanfieldManager.Tests
{
    public class CoreDatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own file name under
        /// the temp folder.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        private static DatabaseAccess Database => DatabaseAccess.Instance;

        /// <summary>
        /// Closing the singleton before deleting the file keeps a later test from inheriting an
        /// open connection; File.Delete does nothing if the test never created the file.
        /// </summary>
        public void Dispose()
        {
            Database.Dispose();
            File.Delete(_path);
        }

        /// <summary>
        /// Shared mode lets this second LiteDatabase open the file while the singleton also has it
        /// open.
        /// </summary>
        private LiteDatabase Connect() => new LiteDatabase(new ConnectionString { Filename = _path, Connection = ConnectionType.Shared });

        [Fact]
        public void CreateOpenAndVersion()
        {
            string saved = null;
            // The auto-save callback receives the path whenever a database is opened or created,
            // and the test checks this after both OpenOrRequestDatabasePath and Open.
            Database.SetAutoSave(path => saved = path);

            Assert.True(Database.OpenOrRequestDatabasePath(_path, "not shown"));
            Assert.True(Database.IsOpen);
            Assert.Equal(_path, saved);
            // A newly created file carries the current schema version, and reopening it below
            // reads the same version back as 1.
            Assert.Equal(DatabaseUpdate.DatabaseVersion, Database.GetVersion());

            Database.Dispose();
            Assert.False(Database.IsOpen);
            saved = null;
            Database.Open(_path);
            Assert.Equal(_path, Database.Filename);
            Assert.Equal(_path, saved);
            Assert.Equal(1, Database.GetVersion());
            Database.SetAutoSave(null);
        }

        [Fact]
        public void ConfigurationRoundTripAndChangeByAnotherConnection()
        {
            Database.Create(_path);
            // The device configuration is stored as the raw JSON string and returned unchanged,
            // while workspace configurations round-trip as objects.
            Database.UpdateDeviceConfiguration("[{\"Name\":\"C1\"}]");
            Database.UpdateWorkspaceConfigurations(new List<WorkspaceConfiguration> { new WorkspaceConfiguration { Name = "W1" } });
            Assert.Equal("[{\"Name\":\"C1\"}]", Database.LoadDeviceConfiguration());
            Assert.Equal("W1", Database.LoadWorkspaceConfigurations().Single().Name);
            // Right after the singleton's own writes, neither change flag is set.
            Assert.False(Database.HasDeviceConfigurationChanged());
            Assert.False(Database.HasWorkspaceConfigurationChanged());

            using (var other = Connect())
            {
                var configuration = other.GetCollection("Configuration");
                var devices = configuration.FindById("Devices");
                // Raising the Revision field of the "Devices" document from outside sets only the
                // device flag, and loading that configuration again clears it, so the flag follows
                // the revision the singleton last read.
                devices["Revision"] = devices["Revision"].AsInt32 + 1;
                configuration.Update(devices);
            }
            Assert.True(Database.HasDeviceConfigurationChanged());
            Assert.False(Database.HasWorkspaceConfigurationChanged());
            Database.LoadDeviceConfiguration();
            Assert.False(Database.HasDeviceConfigurationChanged());

            // Three distinct values show that each criterion is stored in its own field and none
            // are swapped.
            Database.UpdatePassCriteria(new PassCriteria { ZCalibrationMaxDeviation = 0.1, SingleFieldXYMaxDeviation = 0.2, MultiFieldXYMaxDeviation = 0.3 });
            var passCriteria = Database.LoadPassCriteria();
            Assert.Equal(new[] { 0.1, 0.2, 0.3 }, new[] { passCriteria.ZCalibrationMaxDeviation, passCriteria.SingleFieldXYMaxDeviation, passCriteria.MultiFieldXYMaxDeviation });
        }

        [Fact]
        public void HistoryCorrectionFilesJobsAndPlates()
        {
            Database.Create(_path);
            var bytes = new byte[] { 1, 2, 3 };
            using (var other = Connect())
            {
                // Controller A's entries are inserted newest first and B has one of its own, so
                // the history query below must filter by controller and return A's hashes in
                // ascending order, h1 before h2.
                other.GetCollection<CorrectionFileChange>("CorrectionFileChanges").Insert(new[]
                {
                    new CorrectionFileChange { CalID = 2, CorrectionFileHash = "h2", ScanControllerName = "A", Date = new DateTime(2024, 2, 1) },
                    new CorrectionFileChange { CalID = 1, CorrectionFileHash = "h1", ScanControllerName = "A", Date = new DateTime(2024, 1, 1) },
                    new CorrectionFileChange { CalID = 3, CorrectionFileHash = "h3", ScanControllerName = "B", Date = new DateTime(2024, 3, 1) },
                });
                // The correction file is stored with its hash as file id, and the correction type
                // goes into the file metadata that GetCorrectionType reads.
                other.FileStorage.Upload("h1", "h1.txt", new MemoryStream(bytes), new BsonDocument { ["CorrectionType"] = "Text" });
                other.GetCollection<CalibrationJob>("CalibrationJobs").Insert(new CalibrationJob { Id = 1, CalibrationType = "Single Field XY", Parameters = "{}" });
                other.GetCollection<CalibrationPlate>("CalibrationPlates").Insert(new[]
                {
                    new CalibrationPlate { Id = 5, CalID = 1, MarkSettings = new MarkSettings { LaserPower = 30 } },
                    new CalibrationPlate { Id = 6, CalID = 2, MarkSettings = new MarkSettings() },
                });
            }

            Assert.Equal(new[] { "h1", "h2" }, Database.GetCalibrationHistory("A").Select(c => c.CorrectionFileHash));
            // Renaming moves all of A's history to C and leaves nothing under the old name.
            Database.RenameScanController("A", "C");
            Assert.Empty(Database.GetCalibrationHistory("A"));
            Assert.Equal(new[] { "h1", "h2" }, Database.GetCalibrationHistory("C").Select(c => c.CorrectionFileHash));

            Assert.Equal("Text", Database.GetCorrectionType("h1"));
            var destination = Path.GetTempFileName();
            Database.LoadCorrectionFile("h1", destination);
            Assert.Equal(bytes, File.ReadAllBytes(destination));
            File.Delete(destination);

            Assert.Equal("Single Field XY", Database.LoadJob(1).CalibrationType);
            // Only plate 5 references calibration 1; plate 6 belongs to calibration 2 and must not
            // appear.
            Assert.Equal(new[] { 5 }, Database.GetAssociatedPlateIDs(1));
            Assert.Equal(30, Database.LoadPlate(5).MarkSettings.LaserPower);
        }

        [Fact]
        public async Task UpdateFromVersionZeroAndCancelledUpdate()
        {
            using (var old = Connect())
            {
                // A file holding only an unrelated collection has no version information and reads
                // as version 0.
                old.GetCollection("Other").Insert(new BsonDocument { ["Value"] = 1 });
            }
            Database.Open(_path);
            Assert.Equal(0, Database.GetVersion());

            var viewModel = new DatabaseAccessViewModel(_path);
            // An already cancelled token makes the update throw, leaving the file at version 0 and
            // Request still Empty.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => viewModel.OnUpdateDatabase(new CancellationToken(true)));
            Assert.Equal(0, Database.GetVersion());
            Assert.Equal(DatabaseAccessViewModel.RequestType.Empty, viewModel.Request);

            // A completed update raises the version to 1, sets the request to use the database,
            // and seeds an empty device list, no workspaces and a pass criteria record.
            await viewModel.OnUpdateDatabase(CancellationToken.None);
            Assert.Equal(1, Database.GetVersion());
            Assert.Equal(DatabaseAccessViewModel.RequestType.Use, viewModel.Request);
            Assert.Equal("[]", Database.LoadDeviceConfiguration());
            Assert.Empty(Database.LoadWorkspaceConfigurations());
            Assert.NotNull(Database.LoadPassCriteria());
        }

        [Fact]
        public void OpenOfNoDatabaseAndCreateInMissingFolder()
        {
            File.WriteAllText(_path, "This is a text file, not a database.");
            // A plain text file is refused with DatabaseOpenException and left untouched; it is
            // still recorded as Filename while IsOpen stays false.
            Assert.Throws<DatabaseOpenException>(() => Database.Open(_path));
            Assert.Equal("This is a text file, not a database.", File.ReadAllText(_path));
            Assert.Equal(_path, Database.Filename);
            Assert.False(Database.IsOpen);

            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "new.db");
            // Creating in a folder that does not exist throws DatabaseCreateException, yet
            // Filename still records the requested path.
            Assert.Throws<DatabaseCreateException>(() => Database.Create(missing));
            Assert.Equal(missing, Database.Filename);
        }
    }
}
