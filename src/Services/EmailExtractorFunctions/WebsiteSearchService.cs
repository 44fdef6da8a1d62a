namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal class WebsiteSearchService
{
    private readonly IWebsiteServiceContract viewModel;
    public WebsiteSearchService(IWebsiteServiceContract viewModel) => this.viewModel = viewModel;
    public Task StartWebsiteSearch(List<string> urls, int depthToSearch, int threadCount, CancellationToken cancellationToken) => throw new NotImplementedException();
}
