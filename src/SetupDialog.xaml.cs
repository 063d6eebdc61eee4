/*
 * Shows a tree of setup options taken from a SetupDialogViewModel and turns the selected node into
 * that view model's page number. When the data context changes, the view model's items are copied
 * into OptionTree and the first one is selected; later selection changes repeat the same page
 * lookup. The lookup counts nodes depth-first until a header matches and reads OptionIndexToPage
 * at that count, so both lists must share one order.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScanfieldManager
{
    /// <summary>
    /// Interaction logic for SetupDialog.xaml
    /// </summary>
    public partial class SetupDialog : UserControl
    {
        public SetupDialog()
        {
            DataContextChanged += OnDataContextChanged;

            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SetupDialogViewModel viewModel)
            {
                // Cleared first so a new data context does not add to the items left by the
                // previous one.
                OptionTree.Items.Clear();

                foreach (TreeViewItem item in viewModel.OptionItems)
                {
                    OptionTree.Items.Add(item);
                }

                if (OptionTree.Items.Count > 0)
                {
                    TreeViewItem item = (TreeViewItem)OptionTree.Items[0];
                    item.IsSelected = true;

                    ShowTabOfSelectedItem(item, viewModel);
                }
            }
        }

        private void OptionTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is FrameworkElement element && element.DataContext is SetupDialogViewModel viewModel)
            {
                TreeView tree = sender as TreeView;
                TreeViewItem selectedItem = tree.SelectedItem as TreeViewItem;

                if (selectedItem != null)
                {
                    ShowTabOfSelectedItem(selectedItem, viewModel);
                }
            }
        }

        private void ShowTabOfSelectedItem(TreeViewItem selectedItem, SetupDialogViewModel setupDialogViewModel)
        {
            int index = 0;
            // An unmatched header gives no valid index, so the page falls back to 0; when two
            // headers are equal, the first one in tree order wins.
            if (GetIndexOfSelectedItem(OptionTree.Items, selectedItem.Header.ToString(), ref index))
            {
                setupDialogViewModel.PageIndex = setupDialogViewModel.OptionIndexToPage[index];
            }
            else
            {
                setupDialogViewModel.PageIndex = 0;
            }
        }

        private bool GetIndexOfSelectedItem(ItemCollection items, string searchText, ref int index)
        {
            foreach (TreeViewItem item in items)
            {
                if (string.Compare(item.Header.ToString(), searchText) == 0)
                {
                    return true;
                }
                else
                {
                    // Each non-matching node is counted before its children are searched, which
                    // gives pre-order numbering: with Database File, Pass Criteria, Z-Calibration,
                    // Single Field XY, searching the last stops with index 3.
                    index++;
                    if (GetIndexOfSelectedItem(item.Items, searchText, ref index))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
