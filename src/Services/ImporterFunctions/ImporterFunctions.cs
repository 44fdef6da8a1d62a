namespace Email_Manager_Pro.Services.ImporterFunctions;

internal class ImporterFunctions
{
    private readonly IImporterServiceContract viewModel;
    public ImporterFunctions(IImporterServiceContract viewModel) => this.viewModel = viewModel;
    public int PrepareTextFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken cancellationToken) => throw new NotImplementedException();
    public int PrepareExcelFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ImportToDbWithSemaphoreAsync(List<string> rows, string? tag, CancellationToken cancellationToken, int maxConcurrency) => throw new NotImplementedException();
}
