/*
 * Crawls websites for e-mail addresses. The start URLs are the first level; each page's links on
 * the same host make the next level, down to the depth asked for (1 is the start pages alone).
 * A level's pages are fetched at most threadCount at a time through the shared HttpClient, no
 * page is fetched twice in one search, and each page's addresses (in its text and its mailto
 * links) go to the view model with the start URL it was reached from and its depth. A page that
 * cannot be fetched counts as a bad URL. Cancelling the token ends the crawl with
 * OperationCanceledException.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal partial class WebsiteSearchService
{
    private readonly IWebsiteServiceContract viewModel;

    /// <summary>
    /// Pages are fetched side by side, so every report to the view model is made under this lock:
    /// its counters are plain increments and its store writes are not meant to overlap.
    /// </summary>
    private readonly object reportLock = new();

    public WebsiteSearchService(IWebsiteServiceContract viewModel) => this.viewModel = viewModel;

    [GeneratedRegex("""href\s*=\s*["']([^"'#]*)""", RegexOptions.IgnoreCase)]
    private static partial Regex HrefPattern();

    public async Task StartWebsiteSearch(List<string> urls, int depthToSearch, int threadCount, CancellationToken cancellationToken)
    {
        // Pages already queued, by address without fragment; the parallel pages touch it only
        // under its own lock.
        var seen = new HashSet<string>();
        var level = new List<(Uri Page, string MainUrl)>();
        foreach (var mainUrl in urls.Select(url => url.Trim()).Where(url => url.Length > 0))
        {
            // A line such as "example.com" has no scheme and is tried as https.
            if (Uri.TryCreate(mainUrl.Contains("://") ? mainUrl : "https://" + mainUrl, UriKind.Absolute, out var start) && IsWebPage(start))
            {
                if (seen.Add(start.GetLeftPart(UriPartial.Query))) level.Add((start, mainUrl));
            }
            else
            {
                lock (reportLock) viewModel.NumberOfBadUrl++;
            }
        }

        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threadCount), CancellationToken = cancellationToken };
        for (var depth = 1; depth <= depthToSearch && level.Count > 0; depth++)
        {
            viewModel.CurrentDepth = depth;
            var next = new List<(Uri Page, string MainUrl)>();
            var currentDepth = depth;
            await Parallel.ForEachAsync(level, options, async (item, token) =>
            {
                var links = await SearchPage(item.Page, item.MainUrl, currentDepth, token);
                if (currentDepth == depthToSearch) return;
                lock (seen)
                {
                    foreach (var link in links.Where(link => link.Host == item.Page.Host))
                        if (seen.Add(link.GetLeftPart(UriPartial.Query))) next.Add((link, item.MainUrl));
                }
            });
            viewModel.DepthSearched = depth;
            level = next;
        }
    }

    private static bool IsWebPage(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Fetches one page, reports its addresses and returns the web links it holds. A failed fetch,
    /// including a timeout, counts as a bad URL and gives no links; only a cancelled token throws.
    /// </summary>
    private async Task<List<Uri>> SearchPage(Uri page, string mainUrl, int depth, CancellationToken token)
    {
        while (viewModel.PauseSearch) await Task.Delay(500, token);

        string html;
        try
        {
            html = await HttpClientHelper.instance.GetStringAsync(page, token);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !token.IsCancellationRequested))
        {
            lock (reportLock) viewModel.NumberOfBadUrl++;
            return [];
        }

        var hrefs = HrefPattern().Matches(html).Select(match => WebUtility.HtmlDecode(match.Groups[1].Value).Trim()).ToList();
        // A mailto link may spell its address with escapes such as %40, which the page text does not show.
        var mailtos = hrefs.Where(href => href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            .Select(href => Uri.UnescapeDataString(href["mailto:".Length..]));
        var emails = EmailAddressFinder.Find(WebUtility.HtmlDecode(html) + "\n" + string.Join("\n", mailtos));
        lock (reportLock)
        {
            viewModel.IncrementNumberOfUrlSearched();
            if (emails.Count > 0) viewModel.UrlHasEmail(emails, mainUrl, depth);
        }

        return hrefs.Select(href => Uri.TryCreate(page, href, out var link) ? link : null)
            .Where(link => link != null && IsWebPage(link)).ToList();
    }
}
