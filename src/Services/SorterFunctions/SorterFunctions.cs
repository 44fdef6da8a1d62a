/*
 * Names the mail provider of a domain from its MX host: one of the large providers in a small
 * table, else the MX host's own domain, or "No MX". When asked, it also names the server software
 * from the MX server's SMTP greeting on port 25. Each domain's result is kept in DomainStorage, so
 * a known domain is answered from there without a lookup. The MX lookup and the port-25 dialogue
 * are the verifier's.
 */
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.VerifierFunctions;

namespace Email_Manager_Pro.Services.SorterFunctions;

internal class SorterFunctions
{
    public const string NoMx = "No MX";
    public const string Unknown = "Unknown";

    /// <summary>MX host domains of the large providers; the MX host equals one or ends in "." + it.</summary>
    private static readonly (string mxDomain, string provider)[] Providers =
    [
        ("google.com", "Google"), ("googlemail.com", "Google"),
        ("outlook.com", "Microsoft"), ("hotmail.com", "Microsoft"),
        ("yahoodns.net", "Yahoo"), ("yahoo.com", "Yahoo"),
        ("zoho.com", "Zoho"), ("zoho.eu", "Zoho"),
        ("yandex.net", "Yandex"), ("yandex.ru", "Yandex"),
        ("mail.ru", "Mail.ru"), ("icloud.com", "Apple"), ("protonmail.ch", "Proton"),
        ("qq.com", "Tencent"), ("163.com", "NetEase"), ("gmx.net", "GMX"), ("secureserver.net", "GoDaddy")
    ];

    /// <summary>Words found in SMTP greetings (case-insensitive) and the software they name.</summary>
    private static readonly (string mark, string software)[] Softwares =
    [
        ("Postfix", "Postfix"), ("Exim", "Exim"), ("Microsoft", "Microsoft Exchange"), ("Exchange", "Microsoft Exchange"),
        ("Sendmail", "Sendmail"), ("qmail", "Qmail"), ("gsmtp", "Google"), ("Zimbra", "Zimbra"), ("MDaemon", "MDaemon"),
        ("hMailServer", "hMailServer"), ("OpenSMTPD", "OpenSMTPD"), ("Haraka", "Haraka")
    ];

    /// <summary>
    /// The software is empty when checkSoftware is off, so the view model writes no software file
    /// for it. A failed lookup gives Unknown and is not stored, so a later run tries again.
    /// </summary>
    public async Task<(string provider, string software)> CheckDomainAsync(string domain, bool checkSoftware, CancellationToken cancellationToken)
    {
        domain = domain.Trim().ToLowerInvariant();
        var (provider, software) = DomainDatabaseManager.GetDomainDetailsSorter(domain);
        // A stored row answers, unless the software is asked for and was not read when it was stored.
        if (provider.Length > 0 && (!checkSoftware || software.Length > 0))
            return (provider, checkSoftware ? software : string.Empty);

        string mx;
        try
        {
            mx = await VerifierFunction.LookupMxAsync(domain, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorLogger.LogError(ex);
            return (Unknown, checkSoftware ? Unknown : string.Empty);
        }

        provider = mx.Length == 0 ? NoMx
            : Providers.FirstOrDefault(p => mx == p.mxDomain || mx.EndsWith("." + p.mxDomain)).provider ?? OwnDomain(mx);
        software = !checkSoftware ? string.Empty : mx.Length == 0 ? Unknown : await SoftwareAsync(mx, cancellationToken);

        DomainDatabaseManager.AddOrUpdateDomainDetailsSorter(domain, provider, software);
        return (provider, software);
    }

    /// <summary>The last two labels of the MX host, for example example.com for mx1.mail.example.com.</summary>
    private static string OwnDomain(string mx)
    {
        var labels = mx.Split('.');
        return labels.Length <= 2 ? mx : string.Join('.', labels[^2..]);
    }

    /// <summary>
    /// Names the software from the greeting; a server that cannot be reached gives Unknown, which
    /// is stored like any other answer so the same domain is not tried again in the run.
    /// </summary>
    private static async Task<string> SoftwareAsync(string mx, CancellationToken cancellationToken)
    {
        try
        {
            var greeting = (await VerifierFunction.SmtpDialogueAsync(mx, [], cancellationToken))[0];
            return Softwares.FirstOrDefault(s => greeting.Contains(s.mark, StringComparison.OrdinalIgnoreCase)).software ?? Unknown;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorLogger.LogError(ex);
            return Unknown;
        }
    }
}
