/*
 * What ImporterFunctions reads from and reports back to the importer's view model.
 */
namespace Email_Manager_Pro.Services.ImporterFunctions;

public interface IImporterServiceContract
{
    bool PauseImport { get; }
    void IncrementNumberOfBadEmails();
    void IncrementNumberOfEmailImported();
    void OnImportCompleted();
    void UpdateNewEmail(string email);
}
