/*
 * Backs the mail-server settings dialog: on construction it fills the bound SMTP and IMAP
 * properties from stored user data, falling back to fixed defaults. The save command copies the
 * current values into SmtpSettings and ImapSettings snapshots, writes every field back to storage
 * under the same keys, and closes the dialog with a true result. The test command reveals the
 * result area, tries a login against the SMTP server and then the IMAP server, and colours each
 * outcome green or red. The only state shared between these paths is the observable properties the
 * view binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.VerifierFunctions;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Email_Manager_Pro.ViewModels.Dialogs
{
    public partial class VerifierSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The dialog this view model drives; SaveSettings sets its DialogResult and closes it.
        /// </summary>
        private readonly Window window;

        /// <summary>
        /// SMTP parameters
        /// </summary>
        #region SMTP parameters
        public SmtpSettings CurrentSmtpSettings { get; set; }
        #endregion

        /// <summary>
        /// IMAP parameters
        /// </summary>
        #region IMAP parameters
        public ImapSettings CurrentImapSettings { get; set; }
        #endregion

        /// <summary>
        /// Commands
        /// </summary>
        #region Commands
        public ICommand SaveSettingCommand { get; set; }
        public ICommand TestSettingCommand { get; set; }
        #endregion

        /// <summary>
        /// Visibility
        /// </summary>
        #region Visibility
        [ObservableProperty]
        private Visibility testVisibility = Visibility.Collapsed;
        #endregion

        #region Defining data
        /// <summary>
        /// Each field gets a generated property that raises change notifications; LoadDefaultData
        /// overwrites every initializer here but the test results (the Pass and PassColor fields)
        /// before the constructor returns, so the values shown on open come from its fallbacks.
        /// </summary>
        [ObservableProperty]
        private int imapDelay = 120;

        /// <summary>
        /// Written only by TestSettings; false until an IMAP login succeeds.
        /// </summary>
        [ObservableProperty]
        private bool imapPass = false;

        /// <summary>
        /// Black until the first IMAP test finishes, then green or red.
        /// </summary>
        [ObservableProperty]
        private Brush imapPassColor = Brushes.Black;

        [ObservableProperty]
        private string imapPassword = "Password";

        [ObservableProperty]
        private int imapPort = 993;

        [ObservableProperty]
        private string imapServer = "host.email.com";

        [ObservableProperty]
        private string imapUsername = "sample@email.com";

        [ObservableProperty]
        private bool imapUseSsl = true;

        [ObservableProperty]
        private string smtpFromEmail = "contact@sample.com";

        [ObservableProperty]
        private string smtpFromName = "Mr Sample";

        /// <summary>
        /// Written only by TestSettings; false until an SMTP login succeeds.
        /// </summary>
        [ObservableProperty]
        private bool smtpPass = false;

        /// <summary>
        /// Black until the first SMTP test finishes, then green or red.
        /// </summary>
        [ObservableProperty]
        private Brush smtpPassColor = Brushes.Black;

        [ObservableProperty]
        private string smtpPassword = "Password";

        [ObservableProperty]
        private int smtpPort = 465;

        [ObservableProperty]
        private string smtpServer = "host.email.com";

        [ObservableProperty]
        private string smtpUsername = "sample@email.com";

        [ObservableProperty]
        private bool smtpUseSsl = true;
        #endregion

        public VerifierSettingsViewModel(Window window)
        {
            this.window = window;

            // Runs before the commands are created, so the properties already hold stored or
            // fallback values when construction ends.
            LoadDefaultData();

            SaveSettingCommand = new RelayCommand(SaveSettings);
            // AsyncRelayCommand awaits TestSettings and by default refuses a second run while one
            // is in progress.
            TestSettingCommand = new AsyncRelayCommand(TestSettings);
        }

        /// <summary>
        /// Save and Load data
        /// </summary>
        #region Save and Load data
        public void SaveDefaultData()
        {
            // Every key here must match the key LoadDefaultData reads; ints and bools are stored
            // as their ToString text, so a bool becomes "True" or "False".
            UserSaveDataService.SaveUserData("verifierSettingsSmtpServerValue", SmtpServer);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpPortValue", SmtpPort.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsSmtpUsernameValue", SmtpUsername);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpPasswordValue", SmtpPassword);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpFromEmailValue", SmtpFromEmail);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpFromNameValue", SmtpFromName);
            UserSaveDataService.SaveUserData("verifierSettingsSmtpUseSslValue", SmtpUseSsl.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsImapServerValue", ImapServer);
            UserSaveDataService.SaveUserData("verifierSettingsImapPortValue", ImapPort.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsImapUsernameValue", ImapUsername);
            UserSaveDataService.SaveUserData("verifierSettingsImapPasswordValue", ImapPassword);
            UserSaveDataService.SaveUserData("verifierSettingsImapUseSslValue", ImapUseSsl.ToString());
            UserSaveDataService.SaveUserData("verifierSettingsImapDelayValue", ImapDelay.ToString());
        }

        /// <summary>
        /// Each value falls back to a fixed default when the stored text is missing, empty or
        /// unparsable.
        /// </summary>
        private void LoadDefaultData()
        {
            var smtpServerInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpServerValue");
            SmtpServer = string.IsNullOrEmpty(smtpServerInDatabase) ? "host.email.com" : smtpServerInDatabase;

            var smtpPortInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpPortValue");
            // A stored "587" gives 587; a missing or non-numeric value such as "abc" gives 465.
            SmtpPort = int.TryParse(smtpPortInDatabase, out var smtpPortValue) ? smtpPortValue : 465;

            var smtpUsernameInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpUsernameValue");
            SmtpUsername = string.IsNullOrEmpty(smtpUsernameInDatabase) ? "sample@email.com" : smtpUsernameInDatabase;

            var smtpPasswordInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpPasswordValue");
            SmtpPassword = string.IsNullOrEmpty(smtpPasswordInDatabase) ? "Password" : smtpPasswordInDatabase;

            var smtpFromEmailInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpFromEmailValue");
            SmtpFromEmail = string.IsNullOrEmpty(smtpFromEmailInDatabase) ? "contact@sample.com" : smtpFromEmailInDatabase;

            var smtpFromNameInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpFromNameValue");
            SmtpFromName = string.IsNullOrEmpty(smtpFromNameInDatabase) ? "Mr Sample" : smtpFromNameInDatabase;

            var smtpUseSslInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsSmtpUseSslValue");
            // Only the exact text "True" gives true, so when nothing is stored yet the box loads
            // unticked, even though the field initializer is true.
            SmtpUseSsl = smtpUseSslInDatabase == "True";

            var imapServerInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapServerValue");
            ImapServer = string.IsNullOrEmpty(imapServerInDatabase) ? "host.email.com" : imapServerInDatabase;

            var imapPortInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapPortValue");
            ImapPort = int.TryParse(imapPortInDatabase, out var imapPortValue) ? imapPortValue : 993;

            var imapUsernameInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapUsernameValue");
            ImapUsername = string.IsNullOrEmpty(imapUsernameInDatabase) ? "sample@email.com" : imapUsernameInDatabase;

            var imapPasswordInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapPasswordValue");
            ImapPassword = string.IsNullOrEmpty(imapPasswordInDatabase) ? "Password" : imapPasswordInDatabase;

            var imapUseSslInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapUseSslValue");
            ImapUseSsl = imapUseSslInDatabase == "True";

            var imapDelayInDatabase = UserSaveDataService.RetrieveUserData("verifierSettingsImapDelayValue");
            // Same parsing as the ports; anything non-numeric gives 120.
            ImapDelay = int.TryParse(imapDelayInDatabase, out var imapDelayValue) ? imapDelayValue : 120;
        }
        #endregion

        /// <summary>
        /// Save settings
        /// </summary>
        #region Save settings
        private void SaveSettings()
        {
            // Builds fresh objects from the current property values so that later edits in the
            // dialog don't change what was saved.
            CurrentSmtpSettings = new SmtpSettings { Server = SmtpServer, Port = SmtpPort, UseSsl = SmtpUseSsl, Username = SmtpUsername, Password = SmtpPassword, FromAddress = SmtpFromEmail, FromName = SmtpFromName };
            CurrentImapSettings = new ImapSettings { Server = ImapServer, Port = ImapPort, UseSsl = ImapUseSsl, Username = ImapUsername, Password = ImapPassword, Delay = ImapDelay };

            // Writes the same values to storage so the next dialog opened loads them.
            SaveDefaultData();

            // Reports success to the code that opened the dialog before it closes.
            window.DialogResult = true;
            window.Close();
        }
        #endregion

        /// <summary>
        /// Test settings
        /// </summary>
        #region Test settings
        private async Task TestSettings()
        {
            // Shown before the awaits, so earlier colours stay visible until each new result
            // arrives.
            TestVisibility = Visibility.Visible;

            // The tests run one after the other with SMTP first, each with its own 10-second
            // limit, so a run in which both time out takes roughly 20 seconds.
            SmtpPass = await TestSmtpConnection();
            SmtpPassColor = SmtpPass ? Brushes.Green : Brushes.Red;

            // Runs whether or not the SMTP test passed.
            ImapPass = await TestImapConnection();
            ImapPassColor = ImapPass ? Brushes.Green : Brushes.Red;
        }

        private async Task<bool> TestSmtpConnection()
        {
            try
            {
                // One limit shared by connect, authenticate and disconnect, because all three take
                // the same token.
                var timeoutMilliseconds = 10000;
                using var client = new SmtpClient();
                using var cts = new CancellationTokenSource(timeoutMilliseconds);

                // Accepts the server certificate only when .NET reports no SSL policy errors; a
                // name mismatch or chain error makes the connect throw, so the test fails.
                client.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;

                // With Auto, MailKit chooses SSL on connect for well-known SSL ports such as 465,
                // and STARTTLS when the server offers it on other ports.
                await client.ConnectAsync(SmtpServer, SmtpPort, MailKit.Security.SecureSocketOptions.Auto, cts.Token);
                await client.AuthenticateAsync(SmtpUsername, SmtpPassword, cts.Token);
                // Passing true sends the protocol's quit command before the socket closes.
                await client.DisconnectAsync(true, cts.Token);

                return true;
            }
            catch
            {
                // Any exception maps to false, whether from a timeout, a refused login or an
                // unreachable host, so the result shows only pass or fail.
                return false;
            }
        }

        /// <summary>
        /// Same steps as the SMTP test, with the time limit as a parameter; TestSettings uses the
        /// default of 10000 ms.
        /// </summary>
        private async Task<bool> TestImapConnection(int timeoutMilliseconds = 10000)
        {
            try
            {
                using var client = new ImapClient();
                using var cts = new CancellationTokenSource(timeoutMilliseconds);

                client.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;

                await client.ConnectAsync(ImapServer, ImapPort, MailKit.Security.SecureSocketOptions.Auto, cts.Token);
                await client.AuthenticateAsync(ImapUsername, ImapPassword, cts.Token);
                await client.DisconnectAsync(true, cts.Token);

                return true;
            }
            catch
            {
                // As with SMTP, every failure, including the cancellation after a timeout, becomes
                // false.
                return false;
            }
        }
        #endregion
    }
}
