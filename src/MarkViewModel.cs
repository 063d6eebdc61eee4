using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;

using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.ScanfieldManager.Calibration;
using OBNELIN.Shared;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ScanfieldManager
{
    /// <summary>
    /// The New calibration page with its three sub-pages: 0 choose the calibration, scan
    /// controller and workspace; 1 its pattern and mark settings; 2 the marking view.
    /// </summary>
    public class MarkViewModel : PageViewModel
    {
        /// <summary>
        /// The sub-page of the marking view, the only one whose leaving is asked.
        /// </summary>
        internal const int MarkingPage = 2;

        #region Public Properties

        /// <summary>
        /// The standard calibrations, in the order of last use; MainWindowViewModel fills them.
        /// </summary>
        public ObservableCollection<ICalibration> AvailableCalibrations
        {
            get { return _availableCalibrations; }
            set { SetProperty(ref _availableCalibrations, value); }
        }
        private ObservableCollection<ICalibration> _availableCalibrations = new ObservableCollection<ICalibration>();

        /// <summary>
        /// The expert calibrations, listed on page 0 only while the expert view is on.
        /// </summary>
        public ObservableCollection<ICalibration> ExpertCalibrations
        {
            get { return _expertCalibrations; }
            set { SetProperty(ref _expertCalibrations, value); }
        }
        private ObservableCollection<ICalibration> _expertCalibrations = new ObservableCollection<ICalibration>();

        public ICalibration SelectedCalibration
        {
            get { return _selectedCalibration; }
            set { SetProperty(ref _selectedCalibration, value); }
        }
        private ICalibration _selectedCalibration;

        /// <summary>
        /// Short names of the scan controllers; MainWindowViewModel refills this list.
        /// </summary>
        public ObservableCollection<string> ScanControllers { get; } = new ObservableCollection<string>();

        public string SelectedScanController
        {
            get { return _selectedScanController; }
            set { SetProperty(ref _selectedScanController, value); }
        }
        private string _selectedScanController;

        public ObservableCollection<WorkspaceConfiguration> WorkspaceConfigurations
        {
            get { return _workspaceConfigurations; }
            set { SetProperty(ref _workspaceConfigurations, value); }
        }
        private ObservableCollection<WorkspaceConfiguration> _workspaceConfigurations = new ObservableCollection<WorkspaceConfiguration>();

        public WorkspaceConfiguration SelectedWorkspace
        {
            get { return _selectedWorkspace; }
            set { SetProperty(ref _selectedWorkspace, value); }
        }
        private WorkspaceConfiguration _selectedWorkspace;

        public MarkSettings MarkSettings
        {
            get { return _markSettings; }
            set { SetProperty(ref _markSettings, value); }
        }
        private MarkSettings _markSettings = new MarkSettings();

        /// <summary>
        /// 0 choose, 1 settings, 2 marking view.
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                // Leaving the marking view stops a running mark or preview.
                if (_pageIndex == MarkingPage && value != MarkingPage)
                    CancelPattern();
                SetProperty(ref _pageIndex, value);
            }
        }
        private int _pageIndex;

        public bool MarkingInProgress
        {
            get { return _markingInProgress; }
            set { SetProperty(ref _markingInProgress, value); }
        }
        private bool _markingInProgress;

        public bool PreviewInProgress
        {
            get { return _previewInProgress; }
            set { SetProperty(ref _previewInProgress, value); }
        }
        private bool _previewInProgress;

        #endregion

        #region Public Commands

        public DelegateCommand<ICalibration> LaunchCalibrationCommand { get; }
        public DelegateCommand MarkCommand { get; }
        public DelegateCommand PreviewCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand BackCommand { get; }

        #endregion

        public MarkViewModel(IEventAggregator eventAggregator, ILicenseManager licenseManager, RayguideDialogService rayguideDialogService)
        {
            _eventAggregator = eventAggregator;
            _licenseManager = licenseManager;
            _rayguideDialogService = rayguideDialogService;

            // Refilling the list drops the selection; the first controller is then chosen.
            ScanControllers.CollectionChanged += OnScanControllersChanged;

            LaunchCalibrationCommand = new DelegateCommand<ICalibration>(OnLaunchCalibration);
            MarkCommand = new DelegateCommand(async () => await RunPatternAsync(true));
            PreviewCommand = new DelegateCommand(async () => await RunPatternAsync(false));
            CancelCommand = new DelegateCommand(CancelPattern);
            BackCommand = new DelegateCommand(OnBack);
        }

        #region Public Methods

        /// <summary>
        /// Selects the calibration, moves it to the front of the standard calibrations and shows
        /// its settings page.
        /// </summary>
        public void OnLaunchCalibration(ICalibration calibration)
        {
            SelectedCalibration = calibration;
            // The standard calibrations are listed by last use; expert ones are not in that list.
            var index = AvailableCalibrations.IndexOf(calibration);
            if (index > 0)
                AvailableCalibrations.Move(index, 0);
            _eventAggregator.GetEvent<AddBreadcrumbEvent>().Publish(calibration.Name);
            PageIndex = 1;
        }

        /// <summary>
        /// Stops a running mark or preview.
        /// </summary>
        public void CancelPattern()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Asks the user whether to leave the marking view; true on "Ok".
        /// </summary>
        public bool ShouldExitMarkingView()
        {
            var confirmationActions = new List<ConfirmationAction>
            {
                new ConfirmationAction() { Title = "Ok", IsInteractionEnd = true, IsDefaultHandler = true },
                new ConfirmationAction() { Title = "Cancel", IsInteractionEnd = true, IsCancelHandler = true }
            };

            var dialogParameters = new DialogParameters
            {
                { "InternalTitle", "Leave marking view" },
                { "Content", "Do you want to leave the marking view?" },
                { "ConfirmationType", ConfirmationType.List },
                { "Actions", confirmationActions },
                { "ResizeMode", DialogResizeMode.CanMinimize }
            };

            bool exit = false;
            _rayguideDialogService.ShowDialog("GeneralDialog", dialogParameters, result =>
            {
                exit = result.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) && selectedActionIndex == 0;
            });
            return exit;
        }

        /// <summary>
        /// Goes back one sub-page and removes its breadcrumb.
        /// </summary>
        public void ResetMarkingView()
        {
            if (PageIndex > 0)
            {
                PageIndex--;
                _eventAggregator.GetEvent<RemoveLatestBreadcrumbEvent>().Publish();
            }
        }

        #endregion

        #region Private Methods

        private void OnScanControllersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SelectedScanController == null || !ScanControllers.Contains(SelectedScanController))
                SelectedScanController = ScanControllers.FirstOrDefault();
        }

        /// <summary>
        /// Back from the settings page, or from the marking view once the user agrees; leaving
        /// the marking view stops a running mark or preview (PageIndex).
        /// </summary>
        private void OnBack()
        {
            if (PageIndex == MarkingPage && !ShouldExitMarkingView())
                return;
            ResetMarkingView();
        }

        /// <summary>
        /// Marking with the laser needs the licence feature of the calibration: the single
        /// field feature for "Single Field XY", the multi field feature for "Multi Field XY",
        /// either of them for the others.
        /// </summary>
        private bool IsLicensedToMark(ICalibration calibration)
        {
            var features = _licenseManager.GetProductItems(LicenceProduct.SCANFIELD_MANAGER).Select(item => item.Feature).ToList();
            bool hasSingle = features.Contains(LicenseFeature.SCANFIELD_MANAGER_SINGLE);
            bool hasMulti = features.Contains(LicenseFeature.SCANFIELD_MANAGER_MULTI);
            switch (calibration)
            {
                case SingleFieldXYCalibration _:
                    return hasSingle;
                case MultiFieldXYCalibration _:
                    return hasMulti;
                default:
                    return hasSingle || hasMulti;
            }
        }

        /// <summary>
        /// Shows the marking view and sends the selected calibration's grid and the mark settings
        /// to the chosen scan controller, with the laser on (Mark) or off (Preview), until it ends
        /// or is cancelled.
        /// </summary>
        private async Task RunPatternAsync(bool laserOn)
        {
            if (MarkingInProgress || PreviewInProgress)
                return;

            if (laserOn && !IsLicensedToMark(SelectedCalibration))
            {
                StatusText = $"No licence to mark \"{SelectedCalibration.Name}\". Preview is available.";
                return;
            }

            var scanController = Calibrations.MarkerAPI.DeviceManager.GetDevice(typeof(BaseScanController), SelectedScanController) as BaseScanController;
            if (scanController == null)
            {
                StatusText = "Please choose a scan controller.";
                return;
            }

            var action = laserOn ? "Marking" : "Preview";
            PageIndex = MarkingPage;
            _eventAggregator.GetEvent<AddBreadcrumbEvent>().Publish(action);

            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;
            MarkingInProgress = laserOn;
            PreviewInProgress = !laserOn;
            IsBusy = true;
            StatusText = $"{action} \"{SelectedCalibration.Name}\" on {SelectedScanController}...";
            try
            {
                var positions = ((PatternCalibration)SelectedCalibration).PatternSettings.GetGridPositions();
                var markSettings = (MarkSettings.JumpSpeed, MarkSettings.MarkSpeed, MarkSettings.LaserPower, MarkSettings.LaserFrequency);
                await scanController.MarkAsync(positions, laserOn, markSettings, cancellationTokenSource.Token);
                StatusText = $"{action} \"{SelectedCalibration.Name}\" finished.";
            }
            catch (OperationCanceledException)
            {
                StatusText = $"{action} \"{SelectedCalibration.Name}\" cancelled.";
            }
            finally
            {
                _cancellationTokenSource = null;
                cancellationTokenSource.Dispose();
                MarkingInProgress = false;
                PreviewInProgress = false;
                IsBusy = false;
            }
        }

        #endregion

        #region Private Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly ILicenseManager _licenseManager;
        private readonly RayguideDialogService _rayguideDialogService;
        private CancellationTokenSource _cancellationTokenSource;

        #endregion
    }
}
