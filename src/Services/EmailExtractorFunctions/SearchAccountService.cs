namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal class SearchAccountService
{
    private readonly IEmailInboxGetterServiceContract viewModel;
    public SearchAccountService(IEmailInboxGetterServiceContract viewModel) => this.viewModel = viewModel;
    public Task SearchWithImap(string server, int port, string userName, string password, bool searchBody, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SearchWithPop(string server, int port, string userName, string password, bool searchBody, CancellationToken cancellationToken) => throw new NotImplementedException();
}
