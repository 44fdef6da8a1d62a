namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal class SearchFileService
{
    private readonly IFileSearchServiceContract viewModel;
    public SearchFileService(IFileSearchServiceContract viewModel) => this.viewModel = viewModel;
    public void SearchEmailsInFile(string filePath, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void SearchEmailsInFolder(string folderPath, CancellationToken cancellationToken) => throw new NotImplementedException();
}
