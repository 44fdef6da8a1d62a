/*
 * Checks one address at a time at the level chosen on the verifier screen. Every level checks the
 * syntax and, with the screen's options, repairs the address first and marks role and trap
 * mailboxes; then it needs an MX record for the domain, kept per domain in DomainStorage.
 * "Domain" stops there. "Simple" asks the MX server on port 25 whether it takes the mailbox
 * (EHLO, MAIL FROM, RCPT TO) unless the address matches a ValidDomainName entry. "Advance" sends a
 * short message through the user's SMTP server and watches the user's IMAP inbox for a bounce
 * that names the address. The result is a status code (above 5 is valid), the MX host and the
 * server's reply text. The MX lookup and the port-25 dialogue are shared with the sorter.
 */
using DnsClient;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System.Net.Sockets;
using System.Text;

namespace Email_Manager_Pro.Services.VerifierFunctions;

internal class VerifierFunction
{
    // Invalid results (5 and below).
    public const int InvalidSyntax = 1;
    public const int SpamTrap = 2;
    public const int NoMx = 3;
    /// <summary>The server refused the mailbox, at RCPT or by a bounce.</summary>
    public const int Rejected = 4;
    /// <summary>No clear answer: the server could not be reached or replied with a temporary error.</summary>
    public const int Unverified = 5;

    // Valid results (above 5).
    public const int MxFound = 6;
    /// <summary>The server took the mailbox at RCPT, or no bounce came back within the delay.</summary>
    public const int Accepted = 7;
    /// <summary>The address matches a ValidDomainName entry and was taken as valid without a probe.</summary>
    public const int ValidDomain = 8;

    /// <summary>Limit for one whole port-25 dialogue.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

    /// <summary>How often the inbox is searched for a bounce while the delay runs.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Uses the system's resolver; thread-safe, so one serves every worker.</summary>
    private static readonly LookupClient DnsLookup = new();

    private static readonly char[] RepairChars = [' ', '\t', '"', '\'', '<', '>'];

    /// <summary>Local parts of role and spam-trap mailboxes, marked invalid when CheckSpamTrap is on.</summary>
    private static readonly HashSet<string> TrapMailboxes = new(StringComparer.OrdinalIgnoreCase)
    {
        "abuse", "postmaster", "hostmaster", "webmaster", "spamtrap", "spam", "trap", "honeypot",
        "mailer-daemon", "noc", "security", "root", "noreply", "no-reply"
    };

    private readonly IVerifierServiceContract viewModel;
    private readonly CancellationToken token;
    /// <summary>The view model's own list, refilled after construction, so it is kept, not copied.</summary>
    private readonly List<string> validDomainName;
    private readonly string level;
    private readonly SmtpSettings smtpSettings;
    private readonly ImapSettings imapSettings;

    /// <summary>One IMAP connection for all workers of an Advance run, used one worker at a time.</summary>
    private readonly ImapClient imapClient = new();
    private readonly SemaphoreSlim imapLock = new(1, 1);

    public VerifierFunction(IVerifierServiceContract viewModel, CancellationToken cancellationToken, List<string> validDomainName, string level)
    {
        this.viewModel = viewModel;
        token = cancellationToken;
        this.validDomainName = validDomainName;
        this.level = level;
    }

    public VerifierFunction(IVerifierServiceContract viewModel, CancellationToken cancellationToken, List<string> validDomainName, string level, SmtpSettings smtpSettings, ImapSettings imapSettings)
        : this(viewModel, cancellationToken, validDomainName, level)
    {
        this.smtpSettings = smtpSettings;
        this.imapSettings = imapSettings;
    }

    /// <summary>
    /// Throws only OperationCanceledException when the run's token is cancelled; any other failure
    /// comes back as Unverified with the error text.
    /// </summary>
    public async Task<(int statusCode, string server, string responses)> ProcessEmailAsync(string email)
    {
        try
        {
            if (viewModel.RepairEmailCheckBox)
                email = email?.Trim(RepairChars).ToLowerInvariant();
            if (!EmailService.IsEmailValid(email))
                return (InvalidSyntax, string.Empty, "Invalid syntax");

            var at = email.LastIndexOf('@');
            if (viewModel.CheckSpamTrap && TrapMailboxes.Contains(email[..at]))
                return (SpamTrap, string.Empty, "Role or spam-trap mailbox");

            var (code, mx) = await DomainMxAsync(email[(at + 1)..].ToLowerInvariant());
            if (code == NoMx || level == "Domain")
                return (code, mx, code == NoMx ? "No MX record" : "MX record found");
            if (level == "Advance")
                return await SendAndWatchAsync(email, mx);

            // Large providers refuse RCPT probes, so their addresses are taken as valid.
            if (validDomainName.Any(entry => email.Contains(entry, StringComparison.OrdinalIgnoreCase)))
                return (ValidDomain, mx, "Valid domain, not probed");

            var replies = await SmtpDialogueAsync(mx, [$"EHLO {System.Net.Dns.GetHostName()}", "MAIL FROM:<>", $"RCPT TO:<{email}>"], token);
            // Only the reply to RCPT speaks for the mailbox; a dialogue that stopped earlier is Unverified.
            var rcpt = replies.Count == 4 ? replies[3] : string.Empty;
            code = rcpt.StartsWith('2') ? Accepted : rcpt.StartsWith('5') ? Rejected : Unverified;
            return (code, mx, replies[^1]);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorLogger.LogError(ex);
            return (Unverified, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// MxFound or NoMx and the MX host for a domain, from DomainStorage when the domain is known
    /// there (a row made by the sorter only has code 0), else looked up and stored.
    /// </summary>
    private async Task<(int code, string mx)> DomainMxAsync(string domain)
    {
        var (code, mx) = DomainDatabaseManager.GetDomainDetailsVerifier(domain);
        if (code is MxFound or NoMx)
            return (code, mx);

        mx = await LookupMxAsync(domain, token);
        code = mx.Length == 0 ? NoMx : MxFound;
        DomainDatabaseManager.AddOrUpdateDomainDetailsVerifier(domain, code, mx);
        return (code, mx);
    }

    /// <summary>
    /// Sends a short message to the address through the user's SMTP server. A recipient refused
    /// there is Rejected at once; otherwise the inbox is searched until Delay seconds pass for a
    /// message newer than the send whose body names the address (the bounce). Our own message's
    /// body does not name it, so it never counts as its own bounce.
    /// </summary>
    private async Task<(int statusCode, string server, string responses)> SendAndWatchAsync(string email, string mx)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(smtpSettings.FromName, smtpSettings.FromAddress));
        message.To.Add(MailboxAddress.Parse(email));
        message.Subject = "Hello";
        message.Body = new TextPart("plain") { Text = "Hello, this short message checks that your mailbox receives mail. No reply is needed." };

        // Taken before sending, so a bounce always gets this UID or a higher one.
        var firstUid = await WithInboxAsync(inbox => Task.FromResult(inbox.UidNext ?? UniqueId.MinValue));

        string reply;
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync(smtpSettings.Server, smtpSettings.Port, SecureSocketOptions.Auto, token);
            await smtp.AuthenticateAsync(smtpSettings.Username, smtpSettings.Password, token);
            try
            {
                reply = await smtp.SendAsync(message, token);
            }
            catch (SmtpCommandException ex) when (ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
            {
                return (Rejected, mx, ex.Message);
            }
            await smtp.DisconnectAsync(true, token);
        }

        var deadline = DateTime.UtcNow.AddSeconds(imapSettings.Delay);
        while (true)
        {
            var bounce = await WithInboxAsync(async inbox =>
            {
                // A UID range "n:*" also matches the last message when n is past it, hence the filter.
                var found = (await inbox.SearchAsync(SearchQuery.Uids(new UniqueIdRange(firstUid, UniqueId.MaxValue))
                    .And(SearchQuery.BodyContains(email)), token)).Where(uid => uid >= firstUid).ToList();
                if (found.Count == 0)
                    return null;
                var summary = (await inbox.FetchAsync(found, MessageSummaryItems.Envelope, token))[0];
                return "Bounce: " + summary.Envelope.Subject;
            });
            if (bounce != null)
                return (Rejected, mx, bounce);

            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                return (Accepted, mx, reply);
            await Task.Delay(left < PollInterval ? left : PollInterval, token);
        }
    }

    /// <summary>
    /// Runs one step on the shared inbox, connecting on first use and opening the inbox afresh so
    /// that its UidNext is current.
    /// </summary>
    private async Task<T> WithInboxAsync<T>(Func<IMailFolder, Task<T>> step)
    {
        await imapLock.WaitAsync(token);
        try
        {
            if (!imapClient.IsConnected)
                await imapClient.ConnectAsync(imapSettings.Server, imapSettings.Port, SecureSocketOptions.Auto, token);
            if (!imapClient.IsAuthenticated)
                await imapClient.AuthenticateAsync(imapSettings.Username, imapSettings.Password, token);
            await imapClient.Inbox.OpenAsync(FolderAccess.ReadOnly, token);
            return await step(imapClient.Inbox);
        }
        finally
        {
            imapLock.Release();
        }
    }

    /// <summary>
    /// The MX host of lowest preference, or an empty string when the domain has none (an unknown
    /// domain included). Any other failed lookup throws, so that it is never stored as "no MX";
    /// a cancelled one throws OperationCanceledException.
    /// </summary>
    internal static async Task<string> LookupMxAsync(string domain, CancellationToken cancellationToken)
    {
        IDnsQueryResponse response;
        try
        {
            response = await DnsLookup.QueryAsync(domain, QueryType.MX, QueryClass.IN, cancellationToken);
        }
        catch (DnsResponseException) when (cancellationToken.IsCancellationRequested)
        {
            // DnsClient reports a cancelled query as a failed one.
            throw new OperationCanceledException(cancellationToken);
        }
        if (response.HasError && response.Header.ResponseCode != DnsHeaderResponseCode.NotExistentDomain)
            throw new DnsResponseException($"MX lookup for {domain} failed: {response.ErrorMessage}");

        // A "null MX" (a lone ".") says the domain takes no mail, so it counts as none.
        return response.Answers.MxRecords().OrderBy(record => record.Preference)
            .Select(record => record.Exchange.Value.TrimEnd('.')).FirstOrDefault(host => host.Length > 0) ?? string.Empty;
    }

    /// <summary>
    /// Connects to the host on port 25, reads the greeting and sends each command in turn,
    /// stopping after the first reply that is not 2xx, then says QUIT. Returns the replies,
    /// greeting first, each multi-line reply joined into one line. Throws TimeoutException when
    /// the whole dialogue takes longer than ProbeTimeout.
    /// </summary>
    internal static async Task<List<string>> SmtpDialogueAsync(string host, string[] commands, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ProbeTimeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, 25, timeout.Token);
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            await using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };

            var replies = new List<string> { await ReadReplyAsync(reader, timeout.Token) };
            foreach (var command in commands)
            {
                if (!replies[^1].StartsWith('2'))
                    break;
                await writer.WriteLineAsync(command.AsMemory(), timeout.Token);
                replies.Add(await ReadReplyAsync(reader, timeout.Token));
            }
            await writer.WriteLineAsync("QUIT".AsMemory(), timeout.Token);
            return replies;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"No answer from {host} on port 25 in time.");
        }
    }

    /// <summary>Reads one reply; a multi-line reply goes on while the fourth character is '-'.</summary>
    private static async Task<string> ReadReplyAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var lines = new List<string>();
        string line;
        do
        {
            line = await reader.ReadLineAsync(cancellationToken) ?? throw new IOException("The server closed the connection.");
            lines.Add(line);
        } while (line.Length > 3 && line[3] == '-');
        return string.Join(" ", lines);
    }
}
