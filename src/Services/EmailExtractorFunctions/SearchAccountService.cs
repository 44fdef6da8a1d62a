/*
 * Searches a mail account for e-mail addresses over IMAP (every folder that can be opened) or
 * POP3 (the one mailbox). The addresses in each message's From, To, Cc and Reply-To, and, when
 * searchBody is set, those in its body text, go to the view model with the server name, each
 * address once per account, and every mailbox searched is counted. MailKit picks SSL from the
 * port (993 and 995) and otherwise uses STARTTLS when the server offers it.
 */
using Email_Manager_Pro.Services.GeneralFunctions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal class SearchAccountService
{
    private readonly IEmailInboxGetterServiceContract viewModel;

    /// <summary>
    /// The view model searches its accounts side by side with this one instance, so reports are
    /// made one at a time: its counters are plain increments and its store writes are not meant
    /// to overlap.
    /// </summary>
    private readonly object reportLock = new();

    public SearchAccountService(IEmailInboxGetterServiceContract viewModel) => this.viewModel = viewModel;

    /// <summary>
    /// Without searchBody only the envelopes are fetched, so no message is downloaded whole.
    /// </summary>
    public async Task SearchWithImap(string server, int port, string userName, string password, bool searchBody, CancellationToken cancellationToken)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(server, port, SecureSocketOptions.Auto, cancellationToken);
        await client.AuthenticateAsync(userName, password, cancellationToken);

        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: cancellationToken);
        foreach (var folder in folders.Where(folder => !folder.Attributes.HasFlag(FolderAttributes.NoSelect) && !folder.Attributes.HasFlag(FolderAttributes.NonExistent)))
        {
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            List<string> found = [];
            if (searchBody)
            {
                for (var index = 0; index < folder.Count; index++)
                    found.AddRange(AddressesOf(await folder.GetMessageAsync(index, cancellationToken), true));
            }
            else if (folder.Count > 0)
            {
                foreach (var summary in await folder.FetchAsync(0, -1, MessageSummaryItems.Envelope, cancellationToken))
                    found.AddRange(HeaderAddresses(summary.Envelope.From, summary.Envelope.To, summary.Envelope.Cc, summary.Envelope.ReplyTo));
            }

            Report(found, reported, server);
        }

        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// POP3 has no envelope fetch, so each message is downloaded whole.
    /// </summary>
    public async Task SearchWithPop(string server, int port, string userName, string password, bool searchBody, CancellationToken cancellationToken)
    {
        using var client = new Pop3Client();
        await client.ConnectAsync(server, port, SecureSocketOptions.Auto, cancellationToken);
        await client.AuthenticateAsync(userName, password, cancellationToken);

        List<string> found = [];
        for (var index = 0; index < client.Count; index++)
            found.AddRange(AddressesOf(await client.GetMessageAsync(index, cancellationToken), searchBody));

        Report(found, new HashSet<string>(StringComparer.OrdinalIgnoreCase), server);
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// An HTML-only message has no plain text part, so its HTML is searched instead.
    /// </summary>
    private static IEnumerable<string> AddressesOf(MimeMessage message, bool searchBody)
    {
        var addresses = HeaderAddresses(message.From, message.To, message.Cc, message.ReplyTo);
        var body = searchBody ? message.TextBody ?? message.HtmlBody : null;
        return body == null ? addresses : addresses.Concat(EmailAddressFinder.Find(body));
    }

    /// <summary>
    /// Members of groups are included; a header entry that is no whole address (such as a bare
    /// local name) is left out.
    /// </summary>
    private static IEnumerable<string> HeaderAddresses(params InternetAddressList[] lists) =>
        lists.Where(list => list != null).SelectMany(list => list.Mailboxes).Select(mailbox => mailbox.Address).Where(EmailService.IsEmailValid);

    /// <summary>
    /// Reports the addresses of one mailbox that this account has not reported yet, and counts the
    /// mailbox.
    /// </summary>
    private void Report(List<string> found, HashSet<string> reported, string server)
    {
        var fresh = found.Where(reported.Add).ToList();
        lock (reportLock)
        {
            if (fresh.Count > 0) viewModel.ServerHasEmail(fresh, server);
            viewModel.IncrementNumberOfInboxSearched();
        }
    }
}
