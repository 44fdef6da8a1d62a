/*
 * Drives an account-based address search: it holds the configured accounts, starts one background
 * task per account, and collects, numbers and shows the addresses found. It hands itself to
 * SearchAccountService and TimerService, which receive it through the interfaces it implements.
 * The state the commands depend on is Searching, PauseSearch and a CancellationTokenSource that
 * exists only while a search runs. Every change to that state is followed by NotifyAppButton so
 * that the buttons re-evaluate whether they are enabled. The search-body flag is restored at
 * construction and written back through SaveDefaultData, and results can be exported as a table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.EmailExtractorModels;
using Email_Manager_Pro.Models.EmailExtractorModels.AccountModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.EmailExtractorFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Views.Dialogs;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;

namespace Email_Manager_Pro.ViewModels
{
    public partial class EmailExtractorAccountViewModel : ObservableObject, IEmailInboxGetterServiceContract, ITimerServiceContract, ISaveDefaultData
    {
        readonly SearchAccountService searchAccountService;
        readonly TimerService timerService;
        /// <summary>
        /// Created at the start of StartSearchAsync and disposed and nulled in its finally block,
        /// so StopSearchAction only has something to cancel while a search runs.
        /// </summary>
        CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// Running number given to each found address; it is only ever incremented here, so
        /// numbering continues across searches.
        /// </summary>
        [ObservableProperty]
        int counter;

        [ObservableProperty]
        bool isSearchBodyChecked;
        [ObservableProperty]
        int numberOfInboxSearched;
        [ObservableProperty]
        string pauseButtonContent = "Pause Search";
        [ObservableProperty]
        bool pauseSearch;
        [ObservableProperty]
        string processTime = "0 seconds";
        [ObservableProperty]
        bool searching;
        [ObservableProperty]
        bool stopSearch;
        [ObservableProperty]
        private string? saveFolderLocation;
        /// <summary>
        /// Latest list returned by the server dialog; it is kept between AddServer calls, so
        /// closing the dialog without confirming leaves the previous list in place.
        /// </summary>
        List<AccountModel> inMemoryServerSettingModels = [];
        public ObservableCollection<AccountModel> ServerAdded { get; set; } = [];
        public ObservableCollection<FoundEmailModel> ExtractorDataItems { get; set; } = [];
        /// <summary>
        /// The list StartSearchAsync iterates; CanStart requires it to be non-null and non-empty.
        /// </summary>
        public List<AccountModel>? ImapSettingsCollection { get; set; }
        public IRelayCommand ? StartSearchCommand { get; }
        public IRelayCommand ? SaveToFileCommand { get; }
        public IRelayCommand? AddServerCommand { get; }
        public IRelayCommand ? PauseSearchCommand { get; }
        public IRelayCommand ? StopSearchCommand { get; }
        readonly SaveToDatabaseHelper saveToDatabaseHelper = new();
        /// <summary>
        /// Taken while an address is numbered, because the accounts' tasks report at the same time.
        /// </summary>
        readonly object counterLock = new();
        /// <summary>
        /// The commands are created first so that NotifyAppButton can reach them, and
        /// LoadDefaultData runs last to set IsSearchBodyChecked from saved data.
        /// </summary>
        public EmailExtractorAccountViewModel()
        {
            StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
            PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
            StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);
            AddServerCommand= new RelayCommand(AddServer);
            searchAccountService = new SearchAccountService(this);
            timerService = new TimerService(this);
            LoadDefaultData();
        }
        /// <summary>
        /// Each address gets the next Counter value, e.g. with Counter at 10 and three addresses
        /// the rows are numbered 11, 12 and 13. Each address is written to the database and queued
        /// onto the UI thread one by one. An exception stops the loop, but addresses already
        /// handled stay numbered and queued.
        /// </summary>
        public void ServerHasEmail(List<string> emailResult, string server)
        {
            try
            {
                List<FoundEmailModel> foundEmailCollection = [];
                foreach (var EmailResultItem in emailResult)
                {
                    int no;
                    lock (counterLock) no = ++Counter;

                    var emailResultModel = new FoundEmailModel { No = no, Email = EmailResultItem, Server = server };
                    foundEmailCollection.Add(emailResultModel);
                    saveToDatabaseHelper.InsertIntoExtractorData(EmailResultItem, 4, server, 0);

                    // Ensure UI updates occur on the main thread
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ExtractorDataItems.Add(emailResultModel);
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// The generated property setter raises PropertyChanged on each increment.
        /// </summary>
        public void IncrementNumberOfInboxSearched()
        {
            NumberOfInboxSearched++;
        }


        /// <summary>
        /// Stores the flag as "True" or "False" text, which LoadDefaultData compares against
        /// "True".
        /// </summary>
        public void SaveDefaultData()
        {
            try
            {
              UserSaveDataService.SaveUserData("emailExtractorAccountIsSearchBodyCheckedValue", IsSearchBodyChecked.ToString());
            }

            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

        }

        /// <summary>
        /// Each account with complete settings gets its own Task.Run search under one shared token,
        /// and the method waits for all of them. The finally block always resets the token, the
        /// timer and the button states, whichever way the search ends.
        /// </summary>
        public async Task StartSearchAsync()
        {
            if (ImapSettingsCollection == null || ImapSettingsCollection.Count == 0)
            {
                CustomDialogService.ShowMessage("Add IMAP Settings");
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token; // Get the cancellation token

            try
            {
                token.ThrowIfCancellationRequested(); // Check if cancelled at the start

                // Searching is set before NotifyAppButton, so Start and Save disable and Pause and
                // Stop enable.
                Searching = true;
                NotifyAppButton();
                timerService.StartTimer();

                List<Task> searchTasks = []; // List to store the search tasks

                foreach (var server in ImapSettingsCollection)
                {
                    // Accounts missing a host, user name or password are skipped with a message
                    // while the others still run; if all are skipped, WhenAll gets an empty list
                    // and completes at once.
                    if (string.IsNullOrWhiteSpace(server.ImapServer) ||
                        string.IsNullOrWhiteSpace(server.UserName) ||
                        string.IsNullOrWhiteSpace(server.Password))
                    {
                        CustomDialogService.ShowMessage($"Invalid settings for server: {server.ImapServer}");
                        continue; // Skip to the next iteration
                    }

                    // Create a task for each server search, passing the CancellationToken
                    var searchTask = Task.Run(async () =>
                    {
                        // Failures are caught per task, so one failing account does not end the
                        // others or the WhenAll.
                        try
                        {
                            // Pause/Resume logic
                            while (PauseSearch)
                            {
                                await Task.Delay(500, token); // Use token in Task.Delay, too.
                                token.ThrowIfCancellationRequested(); // Check for cancellation during pause
                            }

                            // Type 1 searches over IMAP and type 2 over POP; both take the host
                            // and port from the ImapServer and ImapPort fields.
                            switch (server.ServerType)
                            {
                                case 1:
                                    await searchAccountService.SearchWithImap(server.ImapServer,
                                        server.ImapPort, server.UserName, server.Password,
                                        IsSearchBodyChecked, token); // Pass the token
                                    break;
                                case 2:
                                    await searchAccountService.SearchWithPop(server.ImapServer,
                                        server.ImapPort, server.UserName, server.Password,
                                        IsSearchBodyChecked, token); // Pass the token
                                    break;
                                default:
                                    CustomDialogService.ShowMessage("Invalid Server Type");
                                    break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Task was cancelled; no action needed here.
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogError(ex);
                            CustomDialogService.ShowMessage($"Error searching server {server.ImapServer}: {ex.Message}");
                        }
                    }, token); // Pass the token to Task.Run

                    searchTasks.Add(searchTask);
                }

                // Because each task catches its own exceptions, including cancellation inside it,
                // this normally completes without throwing.
                await Task.WhenAll(searchTasks); // Wait for all search tasks to complete

                CustomDialogService.ShowMessage("Searching Complete");
            }
            catch (OperationCanceledException)
            {
                // This is reached when a task is cancelled before it starts, because Task.Run was
                // given the token. A stop during a running search is caught inside the task and
                // ends with "Searching Complete".
                CustomDialogService.ShowMessage("Search Cancelled.");
            }
            catch (Exception ex)
            {
                CustomDialogService.ShowMessage($"An error occurred: {ex.Message}");
            }
            finally
            {
                // Searching is cleared before NotifyAppButton so that Start and Save become
                // available again.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
                Searching = false;
                timerService.StopTimer();
                NotifyAppButton();
            }
        }

        /// <summary>
        /// Copies the rows in display order into a three-column table; a missing number becomes
        /// DBNull and a missing email or server becomes an empty string.
        /// </summary>
        async Task ExportEmail()
        {
            try
            {
                var data = new DataTable();
                data.Columns.Add("No", typeof(int));
                data.Columns.Add("Email", typeof(string));
                data.Columns.Add("Server", typeof(string));

                foreach (var item in ExtractorDataItems)
                    data.Rows.Add(item.No.HasValue ? (object)item.No.Value : DBNull.Value, item.Email ?? string.Empty, item.Server ?? string.Empty);

                FileAndFolderService.ExportDataTable(data);
            }

            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        #region ButtonKeys Action Methods
        /// <summary>
        /// Toolkit commands do not re-query their CanExecute on their own, so each state change
        /// calls this to refresh every button.
        /// </summary>
        void NotifyAppButton()
        {
            StartSearchCommand?.NotifyCanExecuteChanged();
            PauseSearchCommand?.NotifyCanExecuteChanged();
            StopSearchCommand?.NotifyCanExecuteChanged();
            SaveToFileCommand?.NotifyCanExecuteChanged();
            AddServerCommand?.NotifyCanExecuteChanged();
        }

        bool CanStart()
        {
            return !Searching && ImapSettingsCollection != null && ImapSettingsCollection.Count > 0;
        }

        bool CanPause()
        {
            return Searching;
        }

        bool CanSave()
        {
            // Export is allowed only after a search has produced results and is no longer running.
            return ExtractorDataItems.Count > 0 && !Searching;
        }

        bool CanStop()
        {
            return Searching;
        }

        /// <summary>
        /// Flips the pause flag and toggles the timer in step with it; the button label follows
        /// through OnPauseSearchChanged.
        /// </summary>
        void PauseSearchAction()
        {
            try
            {
                PauseSearch = !PauseSearch;
                timerService.ToggleTimer();
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        void StopSearchAction()
        {
            // Cancelling the token ends any task waiting in the pause loop and reaches the
            // services through the token they were given.
            cancellationTokenSource?.Cancel();
            StopSearch = true;
            // A search stopped while paused must not leave the next one waiting in the pause loop.
            PauseSearch = false;
            NotifyAppButton();
        }

        void AddServer()
        {
            try
            {
                // Accounts are numbered from 1 in list order.
                int no = 0;

                var extractorWindow = new AccountExtractorServer();
                // Only a confirmed dialog replaces the in-memory list.
                if (extractorWindow.ShowDialog() == true)
                {
                    inMemoryServerSettingModels = extractorWindow.InMemoryServerSettingModels;
                }

                // An empty list leaves the current accounts and settings unchanged.
                if (inMemoryServerSettingModels.Count > 0)
                {
                    ServerAdded.Clear();
                    ImapSettingsCollection?.Clear();
                    // Replaced with a new list, while ServerAdded holds the same AccountModel
                    // objects, so the No set below is visible through both.
                    ImapSettingsCollection = [.. inMemoryServerSettingModels];
                    foreach (var server in inMemoryServerSettingModels)
                    {
                        server.No = ++no;
                        ServerAdded.Add(server);
                    }

                    NotifyAppButton();
                }
            }

            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }


        /// <summary>
        /// Any stored value other than "True", including a missing one, leaves the flag false.
        /// </summary>
        void LoadDefaultData()
        {
            try
            {
              IsSearchBodyChecked =  UserSaveDataService.RetrieveUserData("emailExtractorAccountIsSearchBodyCheckedValue") == "True";
            }

            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Generated hook that runs after PauseSearch changes; it keeps the button label and
        /// command states matched to the new value.
        /// </summary>
        partial void OnPauseSearchChanged(bool oldValue, bool newValue)
        {
            PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
            NotifyAppButton();
        }

        #endregion
    }
}
