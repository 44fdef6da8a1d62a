/*
 * Searches one file, or every file below a folder, for e-mail addresses. Each file's distinct
 * addresses go to the view model with the file's path, and every file searched is counted. The
 * search runs on the caller's thread: it waits while the view model is paused and throws
 * OperationCanceledException once the token is cancelled.
 */
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal class SearchFileService
{
    private readonly IFileSearchServiceContract viewModel;
    public SearchFileService(IFileSearchServiceContract viewModel) => this.viewModel = viewModel;

    public void SearchEmailsInFile(string filePath, CancellationToken cancellationToken) => SearchFile(filePath, cancellationToken);

    /// <summary>
    /// Hidden files are searched too, and folders that cannot be opened are passed over. A file
    /// that cannot be read is logged and skipped, so it does not end the rest of the search.
    /// </summary>
    public void SearchEmailsInFolder(string folderPath, CancellationToken cancellationToken)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (var file in Directory.EnumerateFiles(folderPath, "*", options))
        {
            try
            {
                SearchFile(file, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }

    private void SearchFile(string file, CancellationToken cancellationToken)
    {
        // WaitOne returns at once when the token is cancelled, so a Stop during a pause ends it.
        while (viewModel.PauseSearch && !cancellationToken.IsCancellationRequested) cancellationToken.WaitHandle.WaitOne(500);
        cancellationToken.ThrowIfCancellationRequested();

        var emails = EmailAddressFinder.Find(File.ReadAllText(file));
        if (emails.Count > 0) viewModel.FileHasEmail(emails, file);
        viewModel.IncrementNumberOfFileSearched();
    }
}
