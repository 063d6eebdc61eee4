using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The view model of the database update view: open another database, cancel, or update the
    /// open one. Request tells the view the outcome.
    /// </summary>
    public class DatabaseAccessViewModel : BindableBase
    {
        private readonly string _currentPath;
        private string _message;
        private RequestType _request;

        public DatabaseAccessViewModel(string currentPath)
        {
            _currentPath = currentPath;
        }

        public enum RequestType
        {
            Empty,
            Cancel,
            Use,
            Create,
            Load,
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public RequestType Request
        {
            get => _request;
            set => SetProperty(ref _request, value);
        }

        /// <summary>
        /// Lets the user choose a database file and opens it (Use). When it cannot be opened, the
        /// error is shown in Message and the current database is opened again.
        /// </summary>
        public void OnOpenDatabase(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                FileName = Path.GetFileName(_currentPath),
                InitialDirectory = Path.GetDirectoryName(_currentPath),
                Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*",
            };
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                DatabaseAccess.Instance.Open(openFileDialog.FileName);
                Request = RequestType.Use;
            }
            catch (DatabaseOpenException exception)
            {
                Message = $"The database at {openFileDialog.FileName} could not be opened:\n{exception.Message}";
                DatabaseAccess.Instance.Open(_currentPath);
            }
        }

        public void OnCancel(object sender, RoutedEventArgs e)
        {
            Request = RequestType.Cancel;
        }

        /// <summary>
        /// Updates the open database on a background task, then Use. A cancelled token throws
        /// OperationCanceledException and leaves the version as it was.
        /// </summary>
        public async Task OnUpdateDatabase(CancellationToken token)
        {
            await Task.Run(() => DatabaseAccess.Instance.Update(token), token);
            Request = RequestType.Use;
        }
    }
}
