/*
 * What WebsiteSearchService reads from and reports back to the website extractor's view model.
 */
namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

public interface IWebsiteServiceContract
{
    int CurrentDepth { get; set; }
    int DepthSearched { get; set; }
    int NumberOfBadUrl { get; set; }
    bool PauseSearch { get; }
    void IncrementNumberOfUrlSearched();
    void UrlHasEmail(List<string> emailResult, string mainUrl, int currentDepth);
}
