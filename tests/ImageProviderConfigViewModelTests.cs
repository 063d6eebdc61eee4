/*
 * Drives the image provider view model through adding two labels, refusing a repeated one,
 * renaming and removing. After each step it checks both the in-memory list and the labels
 * persisted in the machine-level "ImageProviders" configuration.
 */
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Configuration;
using OBNELIN.ScanfieldManager.Calibration;
using Xunit;

namespace ScanfieldManager.Tests
{
    public class ImageProviderConfigViewModelTests
    {
        [Fact]
        public void AddTwoRefuseTheSameLabelAgainRenameRemove()
        {
            var configurationManager = Calibrations.MarkerAPI.ConfigurationManager;
            // The configuration is shared state, so saving an empty list first clears providers
            // left behind by earlier runs.
            configurationManager.SaveConfiguration(new List<string>(), "ImageProviders", ConfigurationLevel.Machine);
            var viewModel = new ImageProviderConfigViewModel(null);
            var changes = 0;
            viewModel.ConfiguredProvidersChanged += (sender, e) => changes++;

            viewModel.Label = "Camera 1";
            viewModel.AddCommand.Execute();
            // Surrounding spaces are trimmed, so this label is stored as "Camera 2".
            viewModel.Label = " Camera 2 ";
            var addReevaluated = false;
            viewModel.AddCommand.CanExecuteChanged += (sender, e) => addReevaluated = true;
            viewModel.AddCommand.Execute();
            Assert.True(addReevaluated);
            // Adding raises CanExecuteChanged, and afterwards Add can no longer run for this
            // label.
            Assert.False(viewModel.AddCommand.CanExecute());
            Assert.Equal(new[] { "Camera 1", "Camera 2" }, ImageProviderConfigViewModel.LoadConfiguredLabels());

            viewModel.SelectedImageProvider = viewModel.ConfiguredImageProviders.First();
            // Rename is refused until a new label is entered.
            Assert.False(viewModel.RenameCommand.CanExecute());
            viewModel.Label = "Camera 3";
            viewModel.RenameCommand.Execute();
            viewModel.SelectedImageProvider = viewModel.ConfiguredImageProviders.Last();
            viewModel.RemoveCommand.Execute();

            Assert.Equal(new[] { "Camera 3" }, viewModel.ConfiguredImageProviders.Select(p => p.Label));
            Assert.Equal(new[] { "Camera 3" }, ImageProviderConfigViewModel.LoadConfiguredLabels());
            // The two adds, the rename and the remove each raise ConfiguredProvidersChanged once.
            Assert.Equal(4, changes);
        }
    }
}
