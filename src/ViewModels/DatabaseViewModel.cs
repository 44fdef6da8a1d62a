/*
 * Pages email rows from the database into a DataTable for the database page, with next and
 * previous commands moving one page at a time. Setting CurrentPage or PageSize runs generated
 * change handlers that reload the page and refresh the commands' enabled state, and the navigation
 * methods also reload on their own, so each step loads the page twice. IsLoading and
 * TotalEmailCounter feed the CanNext and CanPrevious checks. PageSize is stored through the user
 * save-data service under one key, read in the constructor and written by SaveDefaultData.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.ViewModels;

/// <summary>
///     Controls the Database Page.
/// </summary>
public partial class DatabaseViewModel : ObservableObject, ISaveDefaultData
{
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private DataTable _emailsDataItems = new DataTable();
    [ObservableProperty] private int _pageSize = 100;
    [ObservableProperty] private int _totalEmailCounter;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    ///     CTor
    /// </summary>
    public DatabaseViewModel()
    {
        // The commands are created before LoadDefaultData, because a changed PageSize runs
        // OnPageSizeChanged, which calls NotifyAppButton on these commands.
        NextDataCommand = new AsyncRelayCommand(NextData, CanNext);
        PreviousDataCommand = new AsyncRelayCommand(PreviousData, CanPrevious);
        // If the stored size differs from 100, the change handler already loads page 1; the
        // explicit load below still runs either way.
        LoadDefaultData();
        LoadEmailsForCurrentPage();
    }

    /// <summary>
    /// Method to load emails for the current page and update the UI
    /// </summary>
    public void LoadEmailsForCurrentPage()
    {
        try
        {
            // Setting IsLoading runs OnIsLoadingChanged, which disables both commands until the
            // finally block resets it.
            IsLoading = true;
            EmailsDataItems.Clear();

            EmailsDataItems = SelectFromDatabase.SelectEmailsForDatabase(PageSize, CurrentPage);
            // The total row count of the table drives CanNext.
            TotalEmailCounter = ManageDatabase.GetRowCountOfTable();
        }
        catch (Exception exception)
        {
            ErrorLogger.LogError(exception);
            // The exception text is appended to the message shown to the user.
            CustomDialogService.ShowMessage("An error occurred while loading emails." + exception);
        }
        finally
        {
            IsLoading = false;
            NotifyAppButton();
        }
    }

    /// <summary>
    ///     ICommands
    /// </summary>
    public AsyncRelayCommand NextDataCommand { get; }
    public AsyncRelayCommand PreviousDataCommand { get; }

    private bool CanNext()
    {
        // Next is allowed while rows remain past the current page: page 2 of size 100 with 250
        // rows gives 200 < 250, true; page 3 gives 300 < 250, false.
        return !IsLoading && CurrentPage * PageSize < TotalEmailCounter;
    }

    private bool CanPrevious()
    {
        return !IsLoading && CurrentPage > 1;
    }

    /// <summary>
    ///     Method for next data
    /// </summary>
    private Task NextData()
    {
        try
        {
            // The increment runs OnCurrentPageChanged, which loads the page before the call below
            // loads it again.
            CurrentPage++;
            LoadEmailsForCurrentPage();
        }
        catch (Exception exception)
        {
            ErrorLogger.LogError(exception);
        }
        // The work runs synchronously, so the command gets an already completed task.
        return Task.CompletedTask;
    }

    public void SaveDefaultData()
    {
        UserSaveDataService.SaveUserData("databasePageSizeValue", PageSize.ToString());
    }

    private void LoadDefaultData()
    {
        // A missing or non-numeric stored value falls back to 100.
        PageSize = int.TryParse(UserSaveDataService.RetrieveUserData("databasePageSizeValue"), out var pageSize) ? pageSize : 100;
    }

    /// <summary>
    ///     Method for previous data
    /// </summary>
    private Task PreviousData()
    {
        try
        {
            CurrentPage--;
            LoadEmailsForCurrentPage();
        }
        catch (Exception exception)
        {
            ErrorLogger.LogError(exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Used to notify buttons if anything changed
    /// </summary>
    private void NotifyAppButton()
    {
        NextDataCommand.NotifyCanExecuteChanged();
        PreviousDataCommand.NotifyCanExecuteChanged();
    }

    partial void OnCurrentPageChanged(int oldValue, int newValue)
    {
        NotifyAppButton();
        LoadEmailsForCurrentPage();
    }

    partial void OnPageSizeChanged(int oldValue, int newValue)
    {
        // This runs OnCurrentPageChanged only when the page was not already 1, since the generated
        // setter ignores an unchanged value.
        CurrentPage = 1; // Reset to first page when page size changes
        NotifyAppButton();
        LoadEmailsForCurrentPage(); // Reload emails for the new page size
    }

    partial void OnTotalEmailCounterChanged(int oldValue, int newValue)
    {
        NotifyAppButton();
    }

    partial void OnIsLoadingChanged(bool oldValue, bool newValue)
    {
        NotifyAppButton();
    }
}
