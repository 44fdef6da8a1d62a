/*
 * What SearchAccountService reports back to the account extractor's view model.
 */
namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

public interface IEmailInboxGetterServiceContract
{
    void IncrementNumberOfInboxSearched();
    void ServerHasEmail(List<string> emailResult, string server);
}
