/*
 * Hosts an AccountExtractorServerViewModel that is given this window, and when the window closes
 * it copies the view model's InMemoryServerSettingModels list onto the window so the caller can
 * read it after the dialog ends.
 */
using Email_Manager_Pro.ViewModels.Dialogs;
using Email_Manager_Pro.Models.EmailExtractorModels.AccountModels;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for AccountExtractorServer.xaml
    /// </summary>
    public partial class AccountExtractorServer
    {
        /// <summary>
        /// Null until the Closing handler copies the list, unless a caller assigns it first.
        /// </summary>
        public List<AccountModel> InMemoryServerSettingModels { get; set; }
        public AccountExtractorServer()
        {
            InitializeComponent();
            DataContext = new AccountExtractorServerViewModel(this);
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext is AccountExtractorServerViewModel viewModel)
            {
                InMemoryServerSettingModels = viewModel.InMemoryServerSettingModels;
            }
        }
    }
}
