/*
 * The three extractors: files and folders, websites crawled from a loopback HTTP listener, and
 * IMAP and POP3 mailboxes on the mail test host (those run inside its network namespace and
 * carry the MailHost category). Recording classes stand in for the view models.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Email_Manager_Pro.Services.EmailExtractorFunctions;
using MailKit.Net.Smtp;
using MimeKit;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class ExtractorTests
{
    private sealed class FileRecorder : IFileSearchServiceContract
    {
        public readonly Dictionary<string, List<string>> Found = [];
        public int Files;
        public bool PauseSearch => false;
        public void FileHasEmail(List<string> emailResult, string file) => Found.Add(file, emailResult);
        public void IncrementNumberOfFileSearched() => Files++;
    }

    private sealed class WebRecorder : IWebsiteServiceContract
    {
        public readonly List<(string Email, string MainUrl, int Depth)> Found = [];
        public int Pages;
        public int CurrentDepth { get; set; }
        public int DepthSearched { get; set; }
        public int NumberOfBadUrl { get; set; }
        public bool PauseSearch => false;
        public void IncrementNumberOfUrlSearched() => Pages++;
        public void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth) =>
            Found.AddRange(emailResult.Select(email => (email, mainUrl, currentDepth)));
    }

    private sealed class MailRecorder : IEmailInboxGetterServiceContract
    {
        public readonly List<string> Found = [];
        public readonly HashSet<string> Servers = [];
        public int Mailboxes;
        public void IncrementNumberOfInboxSearched() => Mailboxes++;
        public void ServerHasEmail(List<string> emailResult, string server)
        {
            Found.AddRange(emailResult);
            Servers.Add(server);
        }
    }

    private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}@example.test";

    [Fact]
    public void FolderSearchReportsEachFilesDistinctAddressesAndCountsEveryFile()
    {
        var folder = Directory.CreateTempSubdirectory("extract-").FullName;
        try
        {
            string first = Unique("first"), second = Unique("second"), nested = Unique("nested");
            var top = Path.Combine(folder, "top.txt");
            var deep = Path.Combine(folder, "sub", "deep", "page.html");
            Directory.CreateDirectory(Path.GetDirectoryName(deep)!);
            File.WriteAllText(top, $"Write to {first}, or {first.ToUpperInvariant()}; copy {second}.");
            File.WriteAllText(deep, $"<a href=\"mailto:{nested}\">{nested}</a>");
            File.WriteAllText(Path.Combine(folder, "sub", "none.txt"), "no address @ here");

            var recorder = new FileRecorder();
            var service = new SearchFileService(recorder);
            service.SearchEmailsInFolder(folder, CancellationToken.None);

            Assert.Equal(3, recorder.Files);
            Assert.Equal(2, recorder.Found.Count);
            Assert.Equal([first, second], recorder.Found[top]);
            Assert.Equal([nested], recorder.Found[deep]);
            Assert.Throws<OperationCanceledException>(() => service.SearchEmailsInFolder(folder, new CancellationToken(true)));
            Assert.Equal(3, recorder.Files);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task WebsiteCrawlStopsAtDepthStaysOnHostAndCountsDeadLinks()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}/";
        string one = Unique("one"), mailto = Unique("mailto"), two = Unique("two"), three = Unique("three"), other = Unique("other");
        var pages = new Dictionary<string, string>
        {
            ["/p1"] = $"<p>{one}</p><a href=\"mailto:{mailto.Replace("@", "%40")}\">mail</a><a href='p2'>2</a>" +
                      $"<a href=\"/dead\">x</a><a href=\"http://localhost:{port}/other\">other host</a>",
            ["/p2"] = $"<p>{two}</p><a href=\"/p3\">3</a><a href=\"/p1#top\">back</a>",
            ["/p3"] = $"<p>{three}</p>",
            ["/other"] = $"<p>{other}</p>",
        };
        var requested = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                lock (requested) requested.Add(path);
                context.Response.StatusCode = pages.ContainsKey(path) ? 200 : 404;
                var body = Encoding.UTF8.GetBytes(pages.GetValueOrDefault(path, "gone"));
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        try
        {
            var recorder = new WebRecorder();
            await new WebsiteSearchService(recorder).StartWebsiteSearch([root + "p1\r"], 2, 4, CancellationToken.None);

            Assert.Equal([(one, root + "p1", 1), (mailto, root + "p1", 1), (two, root + "p1", 2)], recorder.Found);
            Assert.Equal(2, recorder.Pages);
            Assert.Equal(1, recorder.NumberOfBadUrl);
            Assert.Equal(2, recorder.DepthSearched);
            Assert.Equal(["/dead", "/p1", "/p2"], requested.Order());
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                new WebsiteSearchService(recorder).StartWebsiteSearch([root + "p1"], 2, 4, new CancellationToken(true)));
        }
        finally
        {
            listener.Stop();
            await Assert.ThrowsAnyAsync<Exception>(() => serving);
        }
    }

    [Fact]
    public async Task ImapAndPopFindHeaderAddressesAndBodyAddressesOnlyWhenAsked()
    {
        string from = Unique("from"), cc = Unique("cc"), reply = Unique("reply"), inBody = Unique("body");
        var message = new MimeMessage { Subject = "extractor " + Guid.NewGuid() };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse("carol@example.test"));
        message.Cc.Add(MailboxAddress.Parse(cc));
        message.ReplyTo.Add(MailboxAddress.Parse(reply));
        message.Body = new TextPart("plain") { Text = $"Please answer {inBody} today." };
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("127.0.0.1", 25, MailKit.Security.SecureSocketOptions.None);
            var carol = MailboxAddress.Parse("carol@example.test");
            await smtp.SendAsync(message, carol, [carol]);
            await smtp.DisconnectAsync(true);
        }

        async Task<MailRecorder> Search(bool imap, bool searchBody)
        {
            var recorder = new MailRecorder();
            var service = new SearchAccountService(recorder);
            var search = imap ? service.SearchWithImap("127.0.0.1", 143, "carol@example.test", "carolpass", searchBody, CancellationToken.None)
                              : service.SearchWithPop("127.0.0.1", 110, "carol@example.test", "carolpass", searchBody, CancellationToken.None);
            await search;
            return recorder;
        }

        // Delivery through the queue takes a moment.
        var headersOnly = await Search(true, false);
        for (var tries = 0; !headersOnly.Found.Contains(from) && tries < 30; tries++)
        {
            await Task.Delay(1000);
            headersOnly = await Search(true, false);
        }

        foreach (var imap in new[] { true, false })
        {
            var withoutBody = imap ? headersOnly : await Search(false, false);
            var withBody = await Search(imap, true);
            Assert.Subset(withoutBody.Found.ToHashSet(), new HashSet<string> { from, "carol@example.test", cc, reply });
            Assert.DoesNotContain(inBody, withoutBody.Found);
            Assert.Contains(inBody, withBody.Found);
            Assert.Equal(withBody.Found.Count, withBody.Found.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Equal(["127.0.0.1"], withBody.Servers);
            Assert.True(imap ? withBody.Mailboxes >= 1 : withBody.Mailboxes == 1);
        }
    }
}
