/*
 * The verifier's levels against the mail test host (run inside the emtest namespace): Domain
 * (syntax, MX), Simple (RCPT probe on port 25, ValidDomainName), Advance (send through submission,
 * watch IMAP for a bounce), the repair and spam-trap options and stopping through the token.
 */
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.VerifierFunctions;
using static Email_Manager_Pro.Services.VerifierFunctions.VerifierFunction;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class VerifierTests
{
    /// <summary>Stands in for the verifier screen's two options.</summary>
    private sealed class Screen(bool repair = false, bool spamTrap = false) : IVerifierServiceContract
    {
        public bool RepairEmailCheckBox => repair;
        public bool CheckSpamTrap => spamTrap;
    }

    private static string Unique(string domain) => $"u{Guid.NewGuid():N}@{domain}";

    [Fact]
    public async Task DomainLevelChecksSyntaxAndMx()
    {
        var verifier = new VerifierFunction(new Screen(), default, [], "Domain");
        Assert.Equal(InvalidSyntax, (await verifier.ProcessEmailAsync("bob@@example.test")).statusCode);
        Assert.Equal(NoMx, (await verifier.ProcessEmailAsync("bob@nosuch.test")).statusCode);

        var (code, server, _) = await verifier.ProcessEmailAsync(Unique("example.test"));
        Assert.Equal((MxFound, "mail.example.test"), (code, server));
        Assert.Equal((MxFound, "mail.example.test"), DomainDatabaseManager.GetDomainDetailsVerifier("example.test"));
    }

    [Fact]
    public async Task SimpleLevelTakesTheAnswerToRcpt()
    {
        var validDomains = new List<string>();
        var verifier = new VerifierFunction(new Screen(), default, validDomains, "Simple");
        var (code, server, _) = await verifier.ProcessEmailAsync("bob@example.test");
        Assert.Equal((Accepted, "mail.example.test"), (code, server));

        var (refused, _, reply) = await verifier.ProcessEmailAsync(Unique("example.test"));
        Assert.Equal(Rejected, refused);
        Assert.StartsWith("550", reply);

        // googlemx.test's MX refuses to relay; once a ValidDomainName entry matches, it is not asked.
        Assert.Equal(Rejected, (await verifier.ProcessEmailAsync("anyone@googlemx.test")).statusCode);
        validDomains.Add("@GoogleMX");
        Assert.Equal(ValidDomain, (await verifier.ProcessEmailAsync("anyone@googlemx.test")).statusCode);
    }

    [Fact]
    public async Task AdvanceLevelSendsAndWatchesForABounce()
    {
        // nomx.test takes mail at its address, where it loops back and bounces; stored here as a
        // domain with MX so that the message is sent.
        DomainDatabaseManager.AddOrUpdateDomainDetailsVerifier("nomx.test", MxFound, "mail.example.test");
        var smtp = new SmtpSettings { Server = "mail.example.test", Port = 587, Username = "alice@example.test", Password = "alicepass", FromAddress = "alice@example.test", FromName = "Alice" };
        var imap = new ImapSettings { Server = "mail.example.test", Port = 143, Username = "alice@example.test", Password = "alicepass", Delay = 8 };
        var verifier = new VerifierFunction(new Screen(), default, [], "Advance", smtp, imap);

        var results = await Task.WhenAll(new[] { "bob@example.test", Unique("example.test"), Unique("nomx.test") }.Select(verifier.ProcessEmailAsync));
        Assert.Equal(Accepted, results[0].statusCode);
        Assert.Equal(Rejected, results[1].statusCode);
        Assert.Equal(Rejected, results[2].statusCode);
        Assert.StartsWith("Bounce:", results[2].responses);
    }

    [Fact]
    public async Task RepairCleansAndSpamTrapMarksRoleMailboxes()
    {
        DomainDatabaseManager.AddOrUpdateDomainDetailsVerifier("repair.test", MxFound, "mx.repair.test");
        const string messy = " \"<Abuse@Repair.Test>\" ";
        Assert.Equal(InvalidSyntax, (await new VerifierFunction(new Screen(spamTrap: true), default, [], "Domain").ProcessEmailAsync(messy)).statusCode);
        Assert.Equal(SpamTrap, (await new VerifierFunction(new Screen(true, true), default, [], "Domain").ProcessEmailAsync(messy)).statusCode);
        Assert.Equal(MxFound, (await new VerifierFunction(new Screen(true), default, [], "Domain").ProcessEmailAsync(messy)).statusCode);
    }

    [Fact]
    public async Task CancelledTokenStopsTheCheck()
    {
        var stopped = new VerifierFunction(new Screen(), new CancellationToken(true), [], "Simple");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stopped.ProcessEmailAsync(Unique("stop.test")));
    }
}
