/*
 * Address picker for mailing: its view model gets this window, and when the window closes the view
 * model's SelectedEmails table replaces Emails, which callers read afterwards.
 */
using System.Data;
using Email_Manager_Pro.ViewModels.Dialogs;
using System.ComponentModel;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for MailerDatabaseSelector.xaml
    /// </summary>
    public partial class MailerDatabaseSelector
    {
        /// <summary>
        /// Starts as an empty table, so a read before closing finds no rows rather than null.
        /// </summary>
        public DataTable Emails { get; private set; } = new();

        public MailerDatabaseSelector()
        {
            InitializeComponent();
            DataContext = new MailerDatabaseSelectorViewModel(this);
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is MailerDatabaseSelectorViewModel viewModel)
            {
                Emails = viewModel.SelectedEmails;
            }
        }
    }
}
