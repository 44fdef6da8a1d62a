/*
 * Edits the outgoing SMTP server list for the bulk mailer. The constructor copies the given
 * collection, so adding rows does not change the caller's collection, but the SmtpSettingModel
 * objects are shared and field edits reach it. Testing has two steps: OnTest reveals the test
 * column and address box and hides the Test button. OnSubmitTest then sends a plain message
 * through every server to that address and marks each one green or red. Save writes the list as
 * JSON under the key proMailerSmtpSettings and closes with DialogResult true, while Cancel closes
 * with false.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Email_Manager_Pro.ViewModels.Dialogs;

public partial class MailerSmtpServerViewModel : ObservableObject
{
    private readonly Window window;

    [ObservableProperty] private string emailAddress;

    [ObservableProperty] private ObservableCollection<SmtpSettingModel> modifiedSmtpSettings = [];

    [ObservableProperty]
    private Visibility showTestColumnVisibility = Visibility.Collapsed;

    /// <summary>
    /// Left at the enum default, which is Visible, so the Test button shows until OnTest hides it.
    /// </summary>
    [ObservableProperty] private Visibility testButtonVisibility;

    [ObservableProperty]
    private Visibility testInputVisibility = Visibility.Collapsed;
    public MailerSmtpServerViewModel(Window window, ObservableCollection<SmtpSettingModel> existingSmtpSetting)
    {
        SubmitTestCommand = new AsyncRelayCommand(OnSubmitTest);
        CancelCommand = new RelayCommand(OnCancel);
        SaveCommand = new RelayCommand(OnSave);
        TestCommand = new RelayCommand(OnTest);
        AddNewRowCommand = new RelayCommand(OnAddNewRow);
        ModifiedSmtpSettings = new ObservableCollection<SmtpSettingModel>(existingSmtpSetting);
        this.window = window;
    }

    public IRelayCommand SubmitTestCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand SaveCommand { get; }
    public IRelayCommand TestCommand { get; }
    public IRelayCommand AddNewRowCommand { get; }

    private async Task OnSubmitTest()
    {
        if (string.IsNullOrWhiteSpace(EmailAddress))
        {
            CustomDialogService.ShowMessage("Please enter an email address to test.");
            return;
        }

        // Servers are tried one after another, and a failure on one does not stop the rest.
        foreach (var smtpServer in ModifiedSmtpSettings)
        {
            using var client = new SmtpClient();

            try
            {
                // One 10-second budget covers connect, login and send for this server; expiry
                // throws and lands in the catch below.
                using var cts = new CancellationTokenSource(10_000);

                // With Auto, MailKit chooses implicit SSL or STARTTLS from the port.
                await client.ConnectAsync(
                    smtpServer.SmtpServer,
                    smtpServer.SmtpPort,
                    SecureSocketOptions.Auto,
                    cts.Token
                );

                await client.AuthenticateAsync(
                    smtpServer.UserName,
                    smtpServer.Password,
                    cts.Token
                );

                var message = new MimeMessage();
                // The sender is the configured FromEmail with FromName, or an empty name if none.
                // Without FromEmail, the login user name is used as the address.
                if (!string.IsNullOrWhiteSpace(smtpServer.FromEmail))
                    message.From.Add(new MailboxAddress(
                        smtpServer.FromName ?? "",
                        smtpServer.FromEmail
                    ));
                else
                    message.From.Add(new MailboxAddress(
                        "",
                        smtpServer.UserName
                    ));

                message.To.Add(new MailboxAddress("", EmailAddress));
                message.Subject = "Test Email from SMTP Server";
                message.Body = new TextPart("plain")
                {
                    Text = "This is a test message sent via your configured SMTP server."
                };

                await client.SendAsync(message, cts.Token);

                // Both the flag and the brush are set, so the grid shows the outcome.
                smtpServer.SmtpValid = true;
                smtpServer.SmtpValidCheckBoxColor = Brushes.Green;
            }
            catch
            {
                // Any failure marks the server invalid, including a timeout, a bad login, a bad
                // address or a rejected send.
                smtpServer.SmtpValidCheckBoxColor = Brushes.Red;
                smtpServer.SmtpValid = false;
            }
            finally
            {
                // Runs after both success and failure; errors are ignored because the client may
                // never have connected.
                try
                {
                    // Pass the argument to Disconnect to specify quit mode (true means quit before disconnect)
                    await client.DisconnectAsync(true);
                }
                catch
                {
                }
            }
        }
    }


    private void OnCancel()
    {
        window.DialogResult = false;
        window.Close();
    }

    private void OnSave()
    {
        // The list is persisted before closing, so the stored JSON is updated whatever the caller
        // does with DialogResult.
        SaveDefaultData();
        window.DialogResult = true;
        window.Close();
    }

    private void OnTest()
    {
        ShowTestColumnVisibility = Visibility.Visible;
        TestInputVisibility = Visibility.Visible;
        TestButtonVisibility = Visibility.Collapsed;
    }

    private void OnAddNewRow()
    {
        ModifiedSmtpSettings.Add(new SmtpSettingModel());
    }

    public void SaveDefaultData()
    {
        var options = new JsonSerializerOptions
        {
            ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve,
            WriteIndented = true
        };

        var jsonData = JsonSerializer.Serialize(ModifiedSmtpSettings, options);
        UserSaveDataService.SaveUserData("proMailerSmtpSettings", jsonData);
    }
}
