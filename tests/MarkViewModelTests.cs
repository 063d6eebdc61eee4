using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.ScanfieldManager.Calibration;
using Prism.Events;
using Xunit;

namespace ScanfieldManager.Tests
{
    public class MarkViewModelTests
    {
        [Fact]
        public void WithoutLicenceMarkIsRefusedWhilePreviewRunsUntilCancelled()
        {
            var controller = new BaseScanController { IPAddress = "127.0.0.1" };
            controller.PluginMetadata.ShortLabel = "Preview test controller";
            Calibrations.MarkerAPI.DeviceManager.Devices.Add(controller);
            try
            {
                var eventAggregator = new EventAggregator();
                var breadcrumbs = new List<string>();
                eventAggregator.GetEvent<AddBreadcrumbEvent>().Subscribe(breadcrumbs.Add);
                eventAggregator.GetEvent<RemoveLatestBreadcrumbEvent>().Subscribe(() => breadcrumbs.RemoveAt(breadcrumbs.Count - 1));
                var viewModel = new MarkViewModel(eventAggregator, Calibrations.MarkerAPI.LicenseManager, null);
                viewModel.ScanControllers.Add(controller.PluginMetadata.ShortLabel);
                viewModel.OnLaunchCalibration(new SingleFieldXYCalibration());
                Assert.Equal(new[] { "Single Field XY" }, breadcrumbs);

                viewModel.MarkCommand.Execute();
                Assert.Equal(1, viewModel.PageIndex);
                Assert.False(viewModel.MarkingInProgress);
                Assert.Contains("No licence", viewModel.StatusText);

                viewModel.PreviewCommand.Execute();
                Assert.Equal(2, viewModel.PageIndex);
                Assert.True(viewModel.PreviewInProgress && viewModel.IsBusy);
                viewModel.CancelPattern();
                var stopwatch = Stopwatch.StartNew();
                while (viewModel.IsBusy && stopwatch.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(10);
                }
                Assert.False(viewModel.PreviewInProgress);
                Assert.Contains("cancelled", viewModel.StatusText);

                viewModel.ResetMarkingView();
                Assert.Equal(1, viewModel.PageIndex);
                Assert.Equal(new[] { "Single Field XY" }, breadcrumbs);
            }
            finally
            {
                Calibrations.MarkerAPI.DeviceManager.Devices.Remove(controller);
            }
        }
    }
}
