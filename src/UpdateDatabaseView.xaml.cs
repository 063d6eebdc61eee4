/*
 * Dialog shown when a database's version differs from the one required, letting the user update
 * it, open another file or close. The DatabaseAccessViewModel handles the Open and Close buttons
 * itself and reports the outcome through its Request property, which this view watches in order to
 * set DialogResult. The update runs asynchronously with a CancellationTokenSource kept in a field,
 * so the Cancel button can reach it while the update is in progress.
 */
using OBNELIN.ScanfieldManager.Calibration;
using System;
using System.Threading;
using System.Windows;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for UpdateDatabaseView.xaml
    /// </summary>
    public partial class UpdateDatabaseView
    {
        private CancellationTokenSource _cancellationTokenSource;

        public UpdateDatabaseView(string currentDatabasePath, int version, int requiredVersion)
        {
            InitializeComponent();
            var viewModel = new DatabaseAccessViewModel(currentDatabasePath);
            DataContext = viewModel;

            OpenButton.Click += viewModel.OnOpenDatabase;
            CloseButton.Click += viewModel.OnCancel;
            UpdateButton.Click += OnUpdateClick;
            CancelButton.Click += OnCancelUpdate;

            viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Updating is offered only when the database has a lower version than required;
            // otherwise the Update button is hidden and only a different path can resolve it.
            if (requiredVersion > version)
            {
                viewModel.Message = $"The database at {currentDatabasePath} has version '{version}'.\n" +
                    $"This application requires a database with version '{requiredVersion}'." +
                    $"\nDo you want to update the database to version '{requiredVersion}'?";
            }
            else
            {
                viewModel.Message = $"The database at {currentDatabasePath} has version '{version}'.\n" +
                    $"This application requires a database with version '{requiredVersion}'." +
                    $"\nPlease change the database path if you want to continue.";
                UpdateButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnViewModelPropertyChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs args)
        {
            var vm = sender as DatabaseAccessViewModel;

            switch (args.PropertyName)
            {
                case nameof(vm.Request):
                    OnUpdateRequest(vm);
                    break;
            }
        }

        private void OnUpdateRequest(DatabaseAccessViewModel vm)
        {
            // Cancel reports false, and Use or Create report true; Load is rejected with an
            // exception because this view has no handling for it, and Empty changes nothing.
            switch (vm.Request)
            {
                case DatabaseAccessViewModel.RequestType.Cancel:
                    DialogResult = false;
                    break;
                case DatabaseAccessViewModel.RequestType.Use:
                case DatabaseAccessViewModel.RequestType.Create:
                    DialogResult = true;
                    break;
                case DatabaseAccessViewModel.RequestType.Load:
                    throw new InvalidOperationException("The request state assigned is not handled by this view.");
                case DatabaseAccessViewModel.RequestType.Empty:
                default:
                    break;
            }
        }

        private void OnCancelUpdate(object sender, RoutedEventArgs e)
        {
            var dc = DataContext as DatabaseAccessViewModel;
            dc.Message = "Cancel updating database...";

            // The null check makes this a no-op when no update is running, since the field is
            // cleared after each update.
            _cancellationTokenSource?.Cancel();
        }

        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // Only Cancel stays visible during the update, so no other action can be started while
            // it runs.
            CancelButton.Visibility = Visibility.Visible;
            UpdateButton.Visibility = Visibility.Collapsed;
            OpenButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;

            var vm = DataContext as DatabaseAccessViewModel;
            try
            {
                _cancellationTokenSource = new CancellationTokenSource();
                await vm.OnUpdateDatabase(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                UpdateButton.Visibility = Visibility.Visible;
                OpenButton.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Visible;
                DialogResult = false;
            }
            finally
            {
                // Cleared after every run, whether it succeeded, was cancelled or threw, so a
                // later Cancel click finds nothing to cancel.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
    }
}
