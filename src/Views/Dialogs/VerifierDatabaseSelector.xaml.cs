/*
 * Address picker for verification: it passes itself to its view model, and when closing it takes
 * the view model's SelectedEmails table into Emails for the caller to read afterwards.
 */
using System.Data;
using Email_Manager_Pro.ViewModels.Dialogs;
using System.ComponentModel;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for VerifierDatabaseSelector.xaml
    /// </summary>
    public partial class VerifierDatabaseSelector
    {
        /// <summary>
        /// An empty table until closing, so early reads see zero rows rather than null.
        /// </summary>
        public DataTable Emails { get; private set; } = new();

        public VerifierDatabaseSelector()
        {
            InitializeComponent();
            DataContext = new VerifierDatabaseSelectorViewModel(this);
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is VerifierDatabaseSelectorViewModel viewModel)
            {
                Emails = viewModel.SelectedEmails;
            }
        }
    }
}
