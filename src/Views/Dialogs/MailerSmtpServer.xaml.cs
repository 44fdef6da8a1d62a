/*
 * Editor for sending servers that works on a copy of the caller's list: the constructor copies the
 * given items into a new collection and hands it to the view model, and on closing the window
 * takes back whatever collection the view model then holds.
 */
using System.Collections.ObjectModel;
using Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;
using Email_Manager_Pro.ViewModels.Dialogs;
using System.ComponentModel;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for MailerSmtpServer.xaml
    /// </summary>
    public partial class MailerSmtpServer
    {
        public ObservableCollection<SmtpSettingModel> ModifiedSmtpSettings { get; set; }

        public MailerSmtpServer(ObservableCollection<SmtpSettingModel> existingSmtpSetting)
        {
            InitializeComponent();
            // A new collection, so adding or removing entries here leaves the caller's collection
            // unchanged until they read ModifiedSmtpSettings back.
            ModifiedSmtpSettings = new ObservableCollection<SmtpSettingModel>(existingSmtpSetting);
            DataContext = new MailerSmtpServerViewModel(this, ModifiedSmtpSettings);
            Closing += Window_Closing;
        }

        // Handle Window Closing to get the updated collection
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is MailerSmtpServerViewModel viewModel)
            {
                ModifiedSmtpSettings = viewModel.ModifiedSmtpSettings;
            }
        }
    }
}
