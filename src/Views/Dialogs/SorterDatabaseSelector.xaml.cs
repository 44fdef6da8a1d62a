/*
 * Address picker for sorting: the view model receives this window, and the Closing handler swaps
 * in the view model's SelectedEmails so the caller can read Emails once the dialog is gone.
 */
using System.Data;
using Email_Manager_Pro.ViewModels.Dialogs;
using System.ComponentModel;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SorterDatabaseSelector.xaml
    /// </summary>
    public partial class SorterDatabaseSelector
    {
        /// <summary>
        /// Begins as an empty table, so reading it before the window closes gives no rows instead
        /// of null.
        /// </summary>
        public DataTable Emails { get; private set; } = new();

        public SorterDatabaseSelector()
        {
            InitializeComponent();
            DataContext = new SorterDatabaseSelectorViewModel(this);
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is SorterDatabaseSelectorViewModel viewModel)
            {
                Emails = viewModel.SelectedEmails;
            }
        }
    }
}
