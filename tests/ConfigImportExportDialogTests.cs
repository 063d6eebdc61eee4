/*
 * Tests the configuration import/export wizard end to end. One view model exports the stored
 * device and workspace configuration to a temporary zip. A second view model, sharing the same
 * event aggregator, imports that zip into the database opened at a temporary path, without saving
 * first. The wizard is driven only through the Next action's command, as its button would be.
 * xUnit disposes each test instance, which disposes the DatabaseAccess singleton and then deletes
 * both temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using Prism.Events;
using Prism.Services.Dialogs;
using Xunit;

namespace ScanfieldManager.Tests
{
    public class ConfigImportExportDialogTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own Guid-named paths in the temp folder, and File.Delete
        /// does not throw for a file that was never created.
        /// </summary>
        private readonly string _zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            DatabaseAccess.Instance.Dispose();
            File.Delete(_zip);
            File.Delete(_database);
        }

        /// <summary>
        /// Opens the wizard with the Previous, Next and Cancel actions, as MainWindowViewModel does.
        /// </summary>
        private static List<ConfirmationAction> Open(ConfigImportExportDialogViewModel viewModel)
        {
            // Index 1 is Next, which the test executes for every step; Previous starts disabled,
            // and in this list only Cancel ends the interaction.
            var actions = new List<ConfirmationAction>
            {
                new ConfirmationAction() { Title = "Previous", IsInteractionEnd = false, IsEnabled = false },
                new ConfirmationAction() { Title = "Next", IsInteractionEnd = false, IsDefaultHandler = true },
                new ConfirmationAction() { Title = "Cancel", IsInteractionEnd = true },
            };
            viewModel.OnDialogOpened(new DialogParameters { { "ConfirmationType", ConfirmationType.List }, { "Actions", actions } });
            return actions;
        }

        [Fact]
        public void ExportThenImportWithoutSavingReloadsTheDatabaseConfiguration()
        {
            const string devices = "[{\"Name\":\"Controller 1\",\"IPAddress\":\"127.0.0.1\",\"CorrectionFile\":null}]";
            SystemIO.Instance.SaveDeviceConfiguration(devices);
            var workspaces = Calibrations.MarkerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
            var eventAggregator = new EventAggregator();

            var export = new ConfigImportExportDialogViewModel(eventAggregator);
            var actions = Open(export);
            var closed = false;
            export.RequestClose += result => closed = true;
            export.ExportPath = _zip;
            // With the mode left as it is, one Next reaches the last step, where the button reads
            // Finish, and a second Next writes the zip and raises RequestClose.
            actions[1].Command.Execute(null);
            Assert.Equal("Finish", actions[1].Title);
            actions[1].Command.Execute(null);
            Assert.True(File.Exists(_zip));
            Assert.True(closed);

            Assert.True(DatabaseAccess.Instance.OpenOrRequestDatabasePath(_database, "not shown"));
            var reloads = 0;
            eventAggregator.GetEvent<ReloadConfigurationEvent>().Subscribe(() => reloads++);
            var import = new ConfigImportExportDialogViewModel(eventAggregator);
            actions = Open(import);
            import.ExportConfig = false;
            import.ImportConfig = true;
            // Choosing import and then declining to save the current configuration takes two Nexts
            // and lands on tab 3; setting the path enables Next, and two more Nexts import the
            // zip.
            actions[1].Command.Execute(null);
            import.SaveConfigBeforeImport = false;
            import.NoSaveConfigBeforeImport = true;
            actions[1].Command.Execute(null);
            Assert.Equal(3, import.TabIndex);
            import.ImportPath = _zip;
            Assert.True(actions[1].IsEnabled);
            actions[1].Command.Execute(null);
            actions[1].Command.Execute(null);

            Assert.Equal(devices, DatabaseAccess.Instance.LoadDeviceConfiguration());
            Assert.Equal(workspaces, JsonConvert.SerializeObject(DatabaseAccess.Instance.LoadWorkspaceConfigurations()));
            // The whole import is expected to publish ReloadConfigurationEvent exactly once.
            Assert.Equal(1, reloads);
        }
    }
}
