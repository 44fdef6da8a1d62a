/*
 * Verifier SMTP and IMAP settings dialog bound to a VerifierSettingsViewModel that receives this
 * window; on closing, the view model's current IMAP and SMTP settings are copied onto the window
 * for the caller.
 */
using Email_Manager_Pro.Services.VerifierFunctions;
using Email_Manager_Pro.ViewModels.Dialogs;
using System.ComponentModel;


namespace Email_Manager_Pro.Views.Dialogs
{
    public partial class VerifierSettings
    {
        /// <summary>
        /// Both properties stay null until the window closes unless a caller assigns them.
        /// </summary>
        public ImapSettings CurrentImapSettings { get; set; }
        public SmtpSettings CurrentSmtpSettings { get; set; }
        public VerifierSettings()
        {
            InitializeComponent();
            DataContext = new VerifierSettingsViewModel(this);
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is VerifierSettingsViewModel viewModel)
            {
                CurrentImapSettings = viewModel.CurrentImapSettings;
                CurrentSmtpSettings = viewModel.CurrentSmtpSettings;
            }
        }
    }
}
