/*
 * View model for the website email search screen: it splits the pasted website list into URLs and
 * passes them, with depth and thread count, to WebsiteSearchService, and both that service and
 * TimerService get this instance through the contract interfaces it implements. Each new email
 * found is numbered, written to the database and added to the bound collection on the UI thread. A
 * CancellationTokenSource exists only while StartSearchAsync runs. The Searching flag drives
 * whether all four commands can run, so each change to it is followed by NotifyAppButton. Depth,
 * thread count and keywords are loaded when the view model is built and written back by
 * SaveDefaultData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.EmailExtractorModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.EmailExtractorFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;

namespace Email_Manager_Pro.ViewModels;

public partial class EmailExtractorWebsiteViewModel : ObservableObject,
                                                      IWebsiteServiceContract,
                                                      ITimerServiceContract,
                                                      ISaveDefaultData
{
    #region === Private Fields ===
    /// <summary>
    /// Works as a thread-safe set; the byte value is never read. TryAdd returns false for an
    /// address already present, so each address is shown once per search.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> processedEmails = new();
    /// <summary>
    /// Taken while an address is numbered, because the pages are searched in parallel.
    /// </summary>
    private readonly object counterLock = new();
    private readonly TimerService timerService;
    private readonly WebsiteSearchService websiteService;
    private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();
    /// <summary>
    /// Created at the start of each search, then disposed and set to null in its finally block.
    /// When no search is running it is null, so the ?. in StopSearchAction does nothing.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;
    #endregion

    #region === Observable Properties ===
    /// <summary>
    /// Reset to 0 at the start of each search and used as the No of each new email, so the first
    /// address found is numbered 1.
    /// </summary>
    [ObservableProperty] private int counter;

    [ObservableProperty] private int currentDepth = 1;

    [ObservableProperty] private int depthSearched = 1;

    [ObservableProperty] private int depthToSearch = 1;

    [ObservableProperty] private string? keywordsList = "Enter Keyword";
    [ObservableProperty] private int numberOfBadUrl;
    [ObservableProperty] private int numberOfUrlSearched;
    [ObservableProperty] private string pauseButtonContent = "Pause Search";
    [ObservableProperty] private bool pauseSearch;
    [ObservableProperty] private string processTime = "0 seconds";

    [ObservableProperty] private bool searching;

    [ObservableProperty] private bool stopSearch;

    [ObservableProperty] private string? websiteList;

    [ObservableProperty] private int websiteThreadCount = 25;

    [ObservableProperty] private string? saveFolderLocation;
    #endregion

    #region === Public Properties ===
    public ObservableCollection<FoundEmailModel> ExtractorDataItems { get; } = [];
    #endregion

    #region === Public RelayCommands ===

    public EmailExtractorWebsiteViewModel()
    {
        // The CanExecute checks read Searching, which does not raise command updates by itself, so
        // NotifyAppButton must run whenever it changes.
        StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
        PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
        StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);
        SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);

        // Built after the commands and given this instance so the services can reach the interface
        // members.
        timerService = new TimerService(this);
        websiteService = new WebsiteSearchService(this);


        // Replaces the field defaults with saved values, for example DepthToSearch 1 becomes the
        // stored depth or 5.
        LoadDefaultData();
    }

    public IRelayCommand StartSearchCommand { get; }
    public IRelayCommand PauseSearchCommand { get; }
    public IRelayCommand StopSearchCommand { get; }
    public IRelayCommand SaveToFileCommand { get; }
    #endregion


    #region === Public Methods Implementing The interface ===
    public void SaveDefaultData()
    {
        // Values are stored as strings; LoadDefaultData parses the numbers back and falls back to
        // defaults.
        UserSaveDataService.SaveUserData("emailExtractorWebsiteDepthToSearchValue", DepthToSearch.ToString());
        UserSaveDataService.SaveUserData("emailExtractorWebsitePageWebsiteThreadCount", WebsiteThreadCount.ToString());
        UserSaveDataService.SaveUserData("emailExtractorWebsiteKeywordsList", KeywordsList);
    }

    // Numbers, stores and shows each new address found on a page.
    public void UrlHasEmail(
        List<string> emailResult,
        string mainUrl,
        int currentDepth)
    {
        // Example: with Counter at 3 and results a@x, b@x, a@x, only two models are made, numbered
        // 4 and 5, because the repeated a@x fails TryAdd.
        foreach (var email in emailResult) // for each result
            if (processedEmails.TryAdd(email, 0))
            {
                // The database insert runs on the calling thread. The collection add is queued to
                // the dispatcher because the bound collection must change on the UI thread, and
                // that add is not awaited.
                int no;
                lock (counterLock) no = ++Counter;

                // Create a FoundEmailModel to hold the search result.
                var emailModel = new FoundEmailModel
                {
                    No = no,
                    Email = email,
                    Url = mainUrl,
                    Depth = currentDepth
                };

                //store the search result in the database.
                saveToDatabaseHelper.InsertIntoExtractorData(email, 2, mainUrl, currentDepth);

                // Add the search result to the ExtractorDataItems collection.
                Application.Current.Dispatcher.InvokeAsync(() => ExtractorDataItems.Add(emailModel));
            }
    }

    public void IncrementNumberOfUrlSearched()
    {
        NumberOfUrlSearched++;
    }

    #endregion

    #region === Public Async Task Implementing Methods ===

    public async Task StartSearchAsync()
    {
        // Each run gets a new token source, so a cancel from an earlier run cannot affect this
        // one.
        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;

        try
        {
            // Check if the website list is null.
            if (WebsiteList == null)
            {
                // Returning here still runs the finally block: the token is disposed, Searching
                // stays false and StopTimer is called although the timer was never started.
                CustomDialogService.ShowMessage("Add URL to start.");
                return;
            }
            // Split the website list into lines.
            var urls = WebsiteList
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .ToList();


            // Start the search.
            Searching = true; // Set the searching flag to true.
            // Empty lines are dropped by the split, so "a.com\n\nb.com" gives two URLs. Once
            // Searching is true, Start and Save turn off and Pause and Stop turn on.
            NotifyAppButton();

            timerService.StartTimer(); // Start the timer

            // Reset and clear happen after Searching is set, so Save cannot export a half-cleared
            // list.
            Counter = 0; // Reset the email counter.

            // Clear the ExtractorDataItems collection and the addresses seen by the last search.
            ExtractorDataItems.Clear();
            processedEmails.Clear();

            // Start the search using the website search service.
            await websiteService.StartWebsiteSearch(urls, DepthToSearch,
                WebsiteThreadCount, token);

            // Reached only when the search service returns without throwing.
            CustomDialogService.ShowMessage("Search Completed.");
        }
        catch (OperationCanceledException)
        {
            // Happens when StopSearchAction cancels the token and the search service throws on
            // that token.
            CustomDialogService.ShowMessage("Search Cancelled.");
        }
        catch (Exception ex)
        {
            CustomDialogService.ShowMessage($"An error occurred: {ex.Message}");
        }
        finally
        {
            // NotifyAppButton runs last, after Searching is false, so Start and Save turn on
            // again.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            Searching = false;   // Set the searching flag to false.
            timerService.StopTimer(); // Stop the timer
            NotifyAppButton();
        }
    }

    /// <summary>
    /// Copies the collection, in display order, into a four-column DataTable for
    /// FileAndFolderService to export.
    /// </summary>
    private async Task ExportEmail()
    {
        try
        {
            // Create an empty DataTable.
            var dataTable = new DataTable();

            // Define the columns for the DataTable based on the model properties.
            dataTable.Columns.Add("No", typeof(int));
            dataTable.Columns.Add("Email", typeof(string));
            dataTable.Columns.Add("Url", typeof(string));
            dataTable.Columns.Add("Depth", typeof(int));

            // Fill the DataTable with data from FoundEmailModel items.
            foreach (var model in ExtractorDataItems)
            {
                var dataRow = dataTable.NewRow();
                dataRow["No"] = (object?)model.No ?? DBNull.Value;
                dataRow["Email"] = model.Email ?? string.Empty;
                dataRow["Url"] = model.Url ?? string.Empty;
                dataRow["Depth"] = (object?)model.Depth ?? DBNull.Value;
                dataTable.Rows.Add(dataRow);
            }

            // Call the ExportDataTable method.
            await FileAndFolderService.ExportDataTable(dataTable);
        }
        catch (Exception ex)
        {
            // ExportDataTable shows the user a file it cannot write; the rest is only logged.
            ErrorLogger.LogError(ex);
        }
    }
    #endregion

    #region === Private Methods ===

    private void NotifyAppButton()
    {
        StartSearchCommand.NotifyCanExecuteChanged();
        PauseSearchCommand.NotifyCanExecuteChanged();
        StopSearchCommand.NotifyCanExecuteChanged();
        SaveToFileCommand.NotifyCanExecuteChanged();
    }

    // Method to determine if the search can start.
    private bool CanStart()
    {
        return !Searching;
    }

    private bool CanPause()
    {
        return Searching;
    }

    private bool CanStop()
    {
        return Searching;
    }

    private bool CanSave()
    {
        // Export needs at least one row and no running search.
        return ExtractorDataItems.Count > 0 && !Searching;
    }

    // Partial method that is called when the PauseSearch property changes.
    partial void OnPauseSearchChanged(bool oldValue, bool newValue)
    {
        // Runs on every change to PauseSearch, so the button text always matches the flag.
        PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
        NotifyAppButton();
    }

    private void PauseSearchAction()
    {
        try
        {
            // Setting PauseSearch calls OnPauseSearchChanged before the timer is toggled.
            PauseSearch = !PauseSearch;
            // Keeps the timer in step with the pause flag.
            timerService.ToggleTimer();
            NotifyAppButton();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    // Method to stop the search action.
    private void StopSearchAction()
    {
        // Cancel the search.
        cancellationTokenSource?.Cancel();
        // Set after the token is cancelled.
        StopSearch = true; // Set the stop search flag to true.
        // A search stopped while paused must not leave the next one waiting in the pause loop.
        PauseSearch = false;
        NotifyAppButton();
    }

    private void LoadDefaultData()
    {
        // A missing or non-numeric stored value, such as "abc", gives a depth of 5.
        DepthToSearch = int.TryParse(UserSaveDataService.RetrieveUserData("emailExtractorWebsiteDepthToSearchValue"), out var parsedDepthToSearch)
            ? parsedDepthToSearch
            : 5;

        WebsiteThreadCount = int.TryParse(UserSaveDataService.RetrieveUserData("emailExtractorWebsitePageWebsiteThreadCount"), out var parsedWebsiteThreadCount)
            ? parsedWebsiteThreadCount
            : 25;

        // Falls back to the placeholder text only when nothing is stored.
        KeywordsList = UserSaveDataService.RetrieveUserData("emailExtractorWebsiteKeywordsList") ??
                       "Enter Keyword";
    }
    #endregion
}
