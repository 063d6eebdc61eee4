/*
 * Drives the marking view model without a licence: it launches a calibration, has a mark refused,
 * and starts a preview that ends either by explicit cancellation or by leaving the view through
 * its page index. Breadcrumbs are collected from events of a private EventAggregator. A test scan
 * controller sits in the shared device manager only for the duration of the test.
 */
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
        public void WithoutLicenceMarkIsRefusedWhilePreviewRunsUntilCancelledOrLeft()
        {
            var controller = new BaseScanController { IPAddress = "127.0.0.1" };
            controller.PluginMetadata.ShortLabel = "Preview test controller";
            // The device manager is global, so the finally block removes the controller again even
            // when an assertion fails.
            Calibrations.MarkerAPI.DeviceManager.Devices.Add(controller);
            try
            {
                var eventAggregator = new EventAggregator();
                var breadcrumbs = new List<string>();
                eventAggregator.GetEvent<AddBreadcrumbEvent>().Subscribe(breadcrumbs.Add);
                // Removal drops the last breadcrumb, the way a navigation stack would.
                eventAggregator.GetEvent<RemoveLatestBreadcrumbEvent>().Subscribe(() => breadcrumbs.RemoveAt(breadcrumbs.Count - 1));
                var viewModel = new MarkViewModel(eventAggregator, Calibrations.MarkerAPI.LicenseManager, null);
                viewModel.ScanControllers.Add(controller.PluginMetadata.ShortLabel);
                var calibration = new SingleFieldXYCalibration();
                viewModel.AvailableCalibrations.Add(new MultiFieldXYCalibration());
                viewModel.AvailableCalibrations.Add(calibration);
                // Launching moves the calibration to the front of AvailableCalibrations and
                // publishes its name as a breadcrumb.
                viewModel.OnLaunchCalibration(calibration);
                Assert.Same(calibration, viewModel.AvailableCalibrations[0]);
                Assert.Equal(new[] { "Single Field XY" }, breadcrumbs);

                // Without a licence the mark is refused: the view stays on page 1, nothing starts,
                // and the status names the missing licence.
                viewModel.MarkCommand.Execute();
                Assert.Equal(1, viewModel.PageIndex);
                Assert.False(viewModel.MarkingInProgress);
                Assert.Contains("No licence", viewModel.StatusText);

                // Preview still runs without a licence, switches to page 2 and keeps the view busy
                // until it stops.
                viewModel.PreviewCommand.Execute();
                Assert.Equal(2, viewModel.PageIndex);
                Assert.True(viewModel.PreviewInProgress && viewModel.IsBusy);
                viewModel.CancelPattern();
                WaitUntilCancelled(viewModel);

                // Resetting returns to page 1 and leaves the breadcrumbs as they were.
                viewModel.ResetMarkingView();
                Assert.Equal(1, viewModel.PageIndex);
                Assert.Equal(new[] { "Single Field XY" }, breadcrumbs);

                // Home leaves the marking view by its page index.
                viewModel.PreviewCommand.Execute();
                // Setting the page index to 0 is enough to cancel a running preview.
                viewModel.PageIndex = 0;
                WaitUntilCancelled(viewModel);
            }
            finally
            {
                Calibrations.MarkerAPI.DeviceManager.Devices.Remove(controller);
            }
        }

        /// <summary>
        /// Polls every 10 ms until IsBusy clears or 5 seconds pass, then asserts that the preview
        /// stopped with a status mentioning cancellation, so a stuck preview fails the test instead
        /// of hanging it.
        /// </summary>
        private static void WaitUntilCancelled(MarkViewModel viewModel)
        {
            var stopwatch = Stopwatch.StartNew();
            while (viewModel.IsBusy && stopwatch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.False(viewModel.PreviewInProgress);
            Assert.Contains("cancelled", viewModel.StatusText);
        }
    }
}
