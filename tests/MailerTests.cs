/*
 * The bulk mailer's job: MailerFunction sending a table through SMTP accounts of the mail test host
 * (run inside the emtest namespace), with a recording contract in place of the view model, and the
 * account list read back the way the mailer screen loads it.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.MailerFunctions;
using Email_Manager_Pro.ViewModels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class MailerTests
{
    private sealed class RecordingSender : ISenderServiceContract
    {
        public int Sent, Failed;
        public List<MimePart> Attachments { get; init; } = [];
        public string Body { get; init; } = "";
        public bool HtmlMailCheckMark => false;
        public string Subject { get; init; } = "";
        public int ThreadCount => 1;
        public void IncrementNumberOfEmailSent() => Interlocked.Increment(ref Sent);
        public void IncrementNumberOfFailedEmailsSent() => Interlocked.Increment(ref Failed);
    }

    private static SmtpSettingModel Account(string user, string password, int limit) => new()
    {
        SmtpServer = "127.0.0.1", SmtpPort = 587, UserName = user, Password = password,
        FromEmail = user, FromName = "Sender", TotalLimit = limit
    };

    private static DataTable Table(params string[][] rows)
    {
        var table = new DataTable();
        table.Columns.Add("Email");
        table.Columns.Add("Name");
        foreach (var row in rows) table.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// Waits up to 20 seconds for delivery and returns the messages whose subject holds marker.
    /// </summary>
    private static async Task<List<MimeMessage>> Received(string user, string password, string marker)
    {
        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, SecureSocketOptions.None);
        await imap.AuthenticateAsync(user, password);
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var messages = new List<MimeMessage>();
        for (int i = 0; i < 40 && messages.Count == 0; i++)
        {
            await Task.Delay(500);
            await imap.NoOpAsync();
            foreach (var uid in await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(marker)))
                messages.Add(await imap.Inbox.GetMessageAsync(uid));
        }
        return messages;
    }

    [Fact]
    public async Task SendsEachGoodRowOnceThroughTheAccountsAndCountsTheBadRow()
    {
        string marker = Guid.NewGuid().ToString("N");
        var sender = new RecordingSender
        {
            Subject = "Mailer " + marker,
            Body = "Hello {Name}.",
            Attachments =
            [
                new MimePart("text", "plain")
                {
                    Content = new MimeContent(new MemoryStream("attached text"u8.ToArray())),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    FileName = "note.txt"
                }
            ]
        };
        var table = Table(["carol@example.test", "Carol"], ["not an address", "Nobody"], ["bob@example.test", "Bob"]);

        await new MailerFunction(sender).SendEmailFunction(
            [Account("alice@example.test", "alicepass", 1), Account("bob@example.test", "bobpass", 1)],
            table, CancellationToken.None);

        Assert.Equal((2, 1), (sender.Sent, sender.Failed));
        var from = new List<string>();
        foreach (var (user, password, name) in new[] { ("carol", "carolpass", "Carol"), ("bob", "bobpass", "Bob") })
        {
            var message = Assert.Single(await Received(user + "@example.test", password, marker));
            Assert.Equal($"Hello {name}.", message.TextBody.Trim());
            var attachment = Assert.IsAssignableFrom<MimePart>(Assert.Single(message.Attachments));
            Assert.Equal("note.txt", attachment.FileName);
            using var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            Assert.Equal("attached text", System.Text.Encoding.UTF8.GetString(content.ToArray()));
            from.Add(message.From.Mailboxes.Single().Address);
        }

        // TotalLimit 1 each: the two messages went out through different accounts.
        Assert.Equal(["alice@example.test", "bob@example.test"], from.Order());
    }

    [Fact]
    public async Task AnAccountThatCannotLogInSendsNothingAndLeavesItsRowsToTheOthers()
    {
        string marker = Guid.NewGuid().ToString("N");
        var sender = new RecordingSender { Subject = "Mailer " + marker, Body = "Hi {Name}" };
        var table = Table(["carol@example.test", "Carol"], ["bob@example.test", "Bob"]);

        await Assert.ThrowsAsync<AuthenticationException>(() => new MailerFunction(sender).SendEmailFunction(
            [Account("bob@example.test", "wrongpass", 1), Account("alice@example.test", "alicepass", 5)],
            table, CancellationToken.None));

        Assert.Equal(2, sender.Sent);
        foreach (var (user, password) in new[] { ("carol", "carolpass"), ("bob", "bobpass") })
            Assert.Equal("alice@example.test",
                Assert.Single(await Received(user + "@example.test", password, marker)).From.Mailboxes.Single().Address);
    }

    [Fact]
    public void ReadsBackTheAccountListAsTheSmtpDialogSavesIt()
    {
        var accounts = new ObservableCollection<SmtpSettingModel>
        {
            Account("alice@example.test", "alicepass", 3),
            Account("bob@example.test", "bobpass", 7)
        };
        accounts[1].UseSsl = true;
        accounts[1].SmtpValid = true;
        // The same options as MailerSmtpServerViewModel.SaveDefaultData.
        var options = new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.Preserve, WriteIndented = true };
        UserSaveDataService.SaveUserData("proMailerSmtpSettings", JsonSerializer.Serialize(accounts, options));

        var loaded = ProMailerViewModel.LoadSmtpSettings();

        Assert.Equal(JsonSerializer.Serialize(accounts), JsonSerializer.Serialize(loaded));
    }
}
