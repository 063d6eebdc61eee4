/*
 * Holds the setup dialog's editable values and the option list the view shows for them. On
 * opening, only the values passed in as dialog parameters get an option entry, and each
 * CreateOptionItem call appends that entry's page to OptionIndexToPage in creation order, which
 * matches the depth-first order the view counts in. The two commands let the user pick an existing
 * .db file or choose a name that does not yet exist. On closing, only non-null values are handed
 * back as result parameters.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.ScanfieldManager;
using OBNELIN.ScanfieldManager.Calibration;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ScanfieldManager
{
    class SetupDialogViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// The values double as page numbers, with Empty as 0 and DatabasePath as 1, and page 0 is
        /// what the view falls back to when no option matches.
        /// </summary>
        private enum Pages
        {
            Empty,
            DatabasePath,
            PassCriteriaZCalibration,
            PassCriteriaSingleFieldXY,
            PassCriteriaMultiFieldXY,
        }

        private int _pageIndex;
        private string _databasePath;
        private PassCriteria _passCriteria;
        public int PageIndex
        {
            get => _pageIndex;
            set => SetProperty(ref _pageIndex, value);
        }

        public List<TreeViewItem> OptionItems { get; set; }
        public List<int> OptionIndexToPage { get; set; }

        public DelegateCommand BrowseDatabaseCommand { get; }
        public DelegateCommand CreateDatabaseCommand { get; }
        public PassCriteria PassCriteria 
        {  
            get => _passCriteria;  
            set => SetProperty(ref _passCriteria, value);
        }
        public string DatabasePath
        {
            get => _databasePath;
            set => SetProperty(ref _databasePath, value);
        }

        public SetupDialogViewModel()
        {
            BrowseDatabaseCommand = new DelegateCommand(OnBrowseDatabase);
            CreateDatabaseCommand = new DelegateCommand(OnCreateDatabase);
        }

        private void OnBrowseDatabase()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                FileName = System.IO.Path.GetFileName(DatabasePath),
                InitialDirectory = System.IO.Path.GetDirectoryName(DatabasePath),
                Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*"
            };

            // DatabasePath changes only when the user confirms the dialog; cancelling keeps the
            // old value.
            if (openFileDialog.ShowDialog() == true)
            {
                DatabasePath = openFileDialog.FileName;
            }
        }

        private void OnCreateDatabase()
        {
            var path = SystemIO.Instance.DatabaseFile;
            int counter = 0;

            // Probes numbered names until one is free, always built from the base name of
            // SystemIO.Instance.DatabaseFile: with data.db and data (1).db present, the suggestion
            // is data (2).db.
            while (System.IO.File.Exists(path))
            {
                counter++;
                var filename = string.Format("{0} ({1}).db", System.IO.Path.GetFileNameWithoutExtension(SystemIO.Instance.DatabaseFile), counter);
                path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SystemIO.Instance.DatabaseFile), filename);
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = System.IO.Path.GetFileName(path),
                InitialDirectory = System.IO.Path.GetDirectoryName(path),
                Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                DatabasePath = saveFileDialog.FileName;
            }
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            OptionItems = new List<TreeViewItem>();
            OptionIndexToPage = new List<int>();

            // Reset before reading the parameters so a value from an earlier opening is not
            // returned when this opening did not pass it.
            DatabasePath = null;
            if (parameters.TryGetValue<string>("DatabasePath", out var databasePath))
            {
                DatabasePath = databasePath;
                OptionItems.Add(CreateOptionItem("Database File", (int)Pages.DatabasePath));
            }

            PassCriteria = null;
            if (parameters.TryGetValue<PassCriteria>("PassCriteria", out var passCriteria))
            {
                PassCriteria = passCriteria;
                // The parent is created before its children so its page comes first in
                // OptionIndexToPage; with both parameters present the list becomes 1, 2, 2, 3, 4,
                // and the parent opens the Z-Calibration page.
                var passCriteriaItem = CreateOptionItem("Pass Criteria", (int)Pages.PassCriteriaZCalibration);
                OptionItems.Add(passCriteriaItem);
                passCriteriaItem.Items.Add(CreateOptionItem("Z-Calibration", (int)Pages.PassCriteriaZCalibration));
                passCriteriaItem.Items.Add(CreateOptionItem("Single Field XY", (int)Pages.PassCriteriaSingleFieldXY));
                passCriteriaItem.Items.Add(CreateOptionItem("Multi Field XY", (int)Pages.PassCriteriaMultiFieldXY));
            }
        }

        private TreeViewItem CreateOptionItem(string header, int pageIndex)
        {
            // Adding the page here, at creation, is what ties list position to tree position, so
            // items must be created in the order they appear depth-first.
            OptionIndexToPage.Add(pageIndex);
            return new TreeViewItem
            {
                Header = header,
            };
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            if (DatabasePath != null)
            {
                dialogParameters.Add("DatabasePath", DatabasePath);
            }
            if (PassCriteria != null)
            {
                dialogParameters.Add("PassCriteria", PassCriteria);
            }
        }
    }
}
