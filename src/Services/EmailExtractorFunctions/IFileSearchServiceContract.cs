/*
 * What SearchFileService reports back to the file extractor's view model.
 */
namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

public interface IFileSearchServiceContract
{
    bool PauseSearch { get; }
    void FileHasEmail(List<string> emailResult, string file);
    void IncrementNumberOfFileSearched();
}
