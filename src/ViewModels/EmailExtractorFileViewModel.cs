/*
 * Finds e-mail addresses in a chosen file or folder and shows them as a numbered list that can be
 * exported. The two search services are built with this instance and get back the public
 * FileHasEmail and IncrementNumberOfFileSearched. FileHasEmail numbers each address, writes it to
 * the database and queues it onto the UI list. StartSearchAsync keeps the Searching flag and a
 * cancellation source for the length of one search. Every change to the location, the search state
 * or the pause state is followed by NotifyAppButton, so the four commands re-check whether they
 * can run.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.EmailExtractorModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services;
using Email_Manager_Pro.Services.EmailExtractorFunctions;

namespace Email_Manager_Pro.ViewModels
{
    /// <summary>
    /// ViewModel for the Email Extractor File window.
    /// </summary>
    public partial class EmailExtractorFileViewModel : ObservableObject, IFileSearchServiceContract, ITimerServiceContract, ISaveDefaultData
    {
        private readonly FileAndFolderService fileAndFolderService = new();
        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();
        /// <summary>
        /// Assigned in the constructor rather than at the declaration, because the service is built
        /// with this instance.
        /// </summary>
        private readonly SearchFileService searchFileService;
        private readonly TimerService timerService;

        /// <summary>
        /// Set only for the length of a StartSearchAsync call and null otherwise, so
        /// StopSearchAction can tell whether there is a search to cancel.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        /// <summary>
        /// Running number given to each found address. It is only ever increased in this class, so
        /// numbering carries on from one search to the next.
        /// </summary>
        [ObservableProperty]
        private int counter;

        [ObservableProperty]
        private ObservableCollection<FoundEmailModel> extractorDataItems = [];

        [ObservableProperty]
        private string fileName = "Select a file";

        [ObservableProperty]
        private string fileOrFolderLocation = string.Empty;

        [ObservableProperty]
        private string folderName = "Select a folder";

        [ObservableProperty]
        private int numberOfEmailExtracted;

        [ObservableProperty]
        private int numberOfFileSearched;

        [ObservableProperty]
        private string pauseButtonContent = "Pause Search";

        [ObservableProperty]
        private bool pauseSearch;

        [ObservableProperty]
        private string processTime = "0 seconds";

        /// <summary>
        /// Read by all four CanExecute checks, so it decides which buttons are enabled.
        /// </summary>
        [ObservableProperty]
        private bool searching;

        [ObservableProperty]
        private bool stopSearch;

        [ObservableProperty]
        private string? saveFolderLocation;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailExtractorFileViewModel"/> class.
        /// </summary>
        public EmailExtractorFileViewModel()
        {
            // Initialize commands
            StartSearchCommand = new AsyncRelayCommand(StartSearchAsync, CanStart);
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
            FileSelectorCommand = new RelayCommand(FileSelector);
            FolderSelectorCommand = new RelayCommand(FolderSelector);
            PauseSearchCommand = new RelayCommand(PauseSearchAction, CanPause);
            StopSearchCommand = new RelayCommand(StopSearchAction, CanStop);

            // Initialize services that depend on this ViewModel
            searchFileService = new SearchFileService(this);
            timerService = new TimerService(this);
            LoadDefaultData();
        }

        /// <summary>
        /// Gets the command to start the email extraction search process.
        /// </summary>
        public IRelayCommand StartSearchCommand { get; }

        /// <summary>
        /// Gets the command to save the results to a file.
        /// </summary>
        public IRelayCommand SaveToFileCommand { get; }

        /// <summary>
        /// Gets the command to select a file for searching.
        /// </summary>
        public IRelayCommand FileSelectorCommand { get; }

        /// <summary>
        /// Gets the command to select a folder for searching.
        /// </summary>
        public IRelayCommand FolderSelectorCommand { get; }

        /// <summary>
        /// Gets the command to pause the ongoing search process.
        /// </summary>
        public IRelayCommand PauseSearchCommand { get; }

        /// <summary>
        /// Gets the command to stop the ongoing search process.
        /// </summary>
        public IRelayCommand StopSearchCommand { get; }

        /// <summary>
        /// Handles the event when a file contains email addresses.
        /// </summary>
        public void FileHasEmail(List<string> emailResult, string file)
        {
            foreach (string email in emailResult)
            {
                Counter += 1;

                // For example, a first call with two addresses and a second with one gives No
                // values 1, 2 and 3.
                FoundEmailModel emailModel = new()
                {
                    No = Counter,
                    Email = email,
                    File = file
                };

                // Insert into database
                saveToDatabaseHelper.InsertIntoExtractorData(email, 3, file, 0);

                // Dispatch UI update
                Application.Current.Dispatcher.InvokeAsync(() => { ExtractorDataItems.Add(emailModel); });
            }
        }

        /// <summary>
        /// Increments the count of files searched.
        /// </summary>
        public void IncrementNumberOfFileSearched()
        {
            // The generated property setter raises PropertyChanged on each increment.
            NumberOfFileSearched++;
        }

        /// <summary>
        /// Nothing is saved for this screen; ISaveDefaultData asks for the method.
        /// </summary>
        public void SaveDefaultData()
        {
        }

        /// <summary>
        /// Starts the search process for emails in the specified file or folder.
        /// </summary>
        public async Task StartSearchAsync()
        {
            // A new source is made for each run, and the search services get its token, so a Stop
            // request only affects the current search.
            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            try
            {
                if (string.IsNullOrEmpty(FileOrFolderLocation))
                {
                    CustomDialogService.ShowMessage("Please select a file or folder.");

                    // This early return, and the one for an invalid path, still pass through
                    // finally. That finally clears the source and calls StopTimer; for this return
                    // the timer was never started.
                    return;
                }

                timerService.StartTimer();
                Searching = true;
                // Searching is set before the commands are notified, so Start and Save turn off
                // and Pause and Stop turn on.
                NotifyAppButton();

                if (System.IO.File.Exists(FileOrFolderLocation))
                {
                    // The search runs on a pool thread, so the window stays free for Pause and Stop.
                    // It is awaited, so the completion message below is shown only after it ends.
                    await Task.Run(() => searchFileService.SearchEmailsInFile(FileOrFolderLocation, cancellationToken));
                }
                else if (System.IO.Directory.Exists(FileOrFolderLocation))
                {
                    await Task.Run(() => searchFileService.SearchEmailsInFolder(FileOrFolderLocation, cancellationToken));
                }
                else
                {
                    CustomDialogService.ShowMessage("Invalid file or folder location.");

                    return;
                }

                // Show completion message
                CustomDialogService.ShowMessage("Searching Complete");
            }
            catch (OperationCanceledException)
            {
                // This catch is reached when the cancelled token surfaces as an exception from the
                // search service.
                CustomDialogService.ShowMessage("Search Cancelled.");
            }
            catch (Exception ex)
            {
                CustomDialogService.ShowMessage($"An error occurred: {ex.Message}");
            }
            finally
            {
                cancellationTokenSource?.Dispose();
                // Clearing the field makes a later Stop press a no-op, instead of a call on a
                // disposed source.
                cancellationTokenSource = null;
                Searching = false;
                timerService.StopTimer();
                NotifyAppButton();
            }
        }

        /// <summary>
        /// Exports the found email addresses to a file.
        /// </summary>
        private async Task ExportEmail()
        {
            try
            {
                var exportDataTable = new DataTable();
                exportDataTable.Columns.Add("No", typeof(int));
                exportDataTable.Columns.Add("Email", typeof(string));
                exportDataTable.Columns.Add("File", typeof(string));

                foreach (var item in ExtractorDataItems)
                {
                    var row = exportDataTable.NewRow();
                    // The cast gives both sides of ?? the same type. A missing number is stored as
                    // DBNull, which is how DataTable represents null.
                    row["No"] = item.No ?? (object)DBNull.Value;
                    row["Email"] = item.Email ?? string.Empty;
                    row["File"] = item.File ?? string.Empty;

                    exportDataTable.Rows.Add(row);
                }

                // ExportDataTable shows the user a file it cannot write; the catch below logs the
                // rest.
                FileAndFolderService.ExportDataTable(exportDataTable);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Checks if the search can be started.
        /// </summary>
        private bool CanStart()
        {
            // A search needs a chosen location and must not already be running.
            return !Searching && !string.IsNullOrEmpty(FileOrFolderLocation);
        }

        /// <summary>
        /// Checks if the search can be paused.
        /// </summary>
        private bool CanPause()
        {
            return Searching;
        }

        /// <summary>
        /// Checks if the search can be stopped.
        /// </summary>
        private bool CanStop()
        {
            return Searching;
        }

        /// <summary>
        /// Checks if the results can be saved to a file.
        /// </summary>
        private bool CanSave()
        {
            // The ?. makes a null collection count as nothing to save. Exporting is also blocked
            // while a search is still adding rows.
            return ExtractorDataItems?.Count > 0 && !Searching;
        }

        /// <summary>
        /// Toggles the pause state of the ongoing search.
        /// </summary>
        private void PauseSearchAction()
        {
            try
            {
                // Setting the property runs OnPauseSearchChanged, which updates the button label
                // before the timer is toggled.
                PauseSearch = !PauseSearch;
                timerService.ToggleTimer();

                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Stops the ongoing search process.
        /// </summary>
        private void StopSearchAction()
        {
            // Cancel only signals the token. The search itself ends in StartSearchAsync, whose
            // finally resets Searching and the buttons.
            cancellationTokenSource?.Cancel();
            StopSearch = true;
            // A search stopped while paused must not leave the next one waiting in the pause loop.
            PauseSearch = false;

            NotifyAppButton();
        }

        /// <summary>
        /// Notifies changes to the application state for button updates.
        /// </summary>
        private void NotifyAppButton()
        {
            // CommunityToolkit relay commands do not re-check CanExecute by themselves. Without
            // these calls, the buttons keep their old enabled state.
            StartSearchCommand.NotifyCanExecuteChanged();
            PauseSearchCommand.NotifyCanExecuteChanged();
            StopSearchCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Handles the selection of a file for searching.
        /// </summary>
        private void FileSelector()
        {
            // A cancelled selector keeps the location chosen before.
            string location = fileAndFolderService.AllFileSelector();
            if (string.IsNullOrWhiteSpace(location)) return;
            FileOrFolderLocation = location;

            // Choosing a file resets the folder label, so only one of the two labels shows a path.
            FileName = FileOrFolderLocation;
            FolderName = "Select a folder";
            NotifyAppButton();
        }

        /// <summary>
        /// Handles the selection of a folder for searching.
        /// </summary>
        private void FolderSelector()
        {
            string location = fileAndFolderService.AllFolderSelector();
            if (string.IsNullOrWhiteSpace(location)) return;
            FileOrFolderLocation = location;

            // Mirrors FileSelector: the folder label takes the path and the file label goes back
            // to its prompt.
            FolderName = FileOrFolderLocation;
            FileName = "Select a file";
            NotifyAppButton();
        }

        /// <summary>
        /// Nothing is loaded for this screen.
        /// </summary>
        private void LoadDefaultData()
        {
        }

        /// <summary>
        /// Handles changes to the PauseSearch property.
        /// </summary>
        partial void OnPauseSearchChanged(bool oldValue, bool newValue)
        {
            // Runs after the generated setter has stored the new value. For example, PauseSearch
            // becoming true shows "Resume Search", and false shows "Pause Search" again.
            PauseButtonContent = PauseSearch ? "Resume Search" : "Pause Search";
            NotifyAppButton();
        }
    }
}
