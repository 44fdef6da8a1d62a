/*
 * Drives the sorter screen. Emails are loaded from a CSV file or a database selection into
 * allEmailLines, and each also gets a row in SortedDataItems marked Pending. StartSortingAsync
 * then spreads the lookups over worker tasks and writes each result to the database and back onto
 * the matching row. Workers share a locked Counter as the next index to take, poll PauseSorting to
 * wait, and stop through one CancellationTokenSource that StopSortingFunction cancels. The Sorting
 * flag decides which commands are enabled, so every change to it or to the loaded data is followed
 * by NotifyAppButton. ExportEmail writes the rows to one text file per provider and per software.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CsvHelper;
using Email_Manager_Pro.Models.SorterModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.SorterFunctions;
using Email_Manager_Pro.Views.Dialogs;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;

namespace Email_Manager_Pro.ViewModels
{
    public partial class SorterViewModel : ObservableObject, ITimerServiceContract, ISaveDefaultData
    {
        #region Commands

        public IRelayCommand StopSortingCommand { get; }
        public IRelayCommand ClearListCommand { get; }
        public IRelayCommand PauseSortingCommand { get; }
        public IRelayCommand SaveToFileCommand { get; }
        public IRelayCommand SelectFileCommand { get; }
        public IRelayCommand SelectFromDatabaseCommand { get; }
        public IAsyncRelayCommand StartSortingCommand { get; }

        #endregion

        #region Fields

        [ObservableProperty]
        private bool checkSoftware;

        /// <summary>
        /// Next index a worker will take from allEmailLines. It is read and incremented only inside
        /// counterLock in StartSortingAsync, and it doubles as the progress count shown to the
        /// user.
        /// </summary>
        [ObservableProperty]
        private int counter;

        [ObservableProperty]
        private string fileOrFolderLocation = string.Empty;

        [ObservableProperty]
        private string saveFolderLocation;

        /// <summary>
        /// Each worker polls this every 500 ms and waits while it is true before taking the next
        /// email.
        /// </summary>
        [ObservableProperty]
        private bool pauseSorting;

        [ObservableProperty]
        private string pauseButtonContent = "Pause Sorting";

        [ObservableProperty]
        private string processTime = "0 seconds";

        [ObservableProperty]
        private Visibility saveButtonAndDatabaseVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private ObservableCollection<SorterModel> sortedDataItems = [];

        [ObservableProperty]
        private Visibility saveSelectionVisibility;

        [ObservableProperty]
        private bool sorting;

        [ObservableProperty]
        private bool stopSorting;

        /// <summary>
        /// Upper bound on parallel lookup tasks; StartSortingAsync caps the real number at
        /// TotalEmail.
        /// </summary>
        [ObservableProperty]
        private int threadCount;

        [ObservableProperty]
        private int totalEmail;

        /// <summary>
        /// Email strings in load order, filled together with SortedDataItems so a worker's index
        /// follows the same order as the rows' No values.
        /// </summary>
        private readonly List<string> allEmailLines = [];

        private readonly FileAndFolderService fileAndFolderService = new();

        private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();

        private readonly SorterFunctions sorterFunctions;

        private readonly TimerService timerService;

        /// <summary>
        /// A new source is created for each run and disposed when the run ends; it is null until
        /// the first run.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        #endregion

        #region Constructors

        public SorterViewModel()
        {
            // Initialize commands
            SelectFileCommand = new RelayCommand(SelectFile);
            // CanStart needs loaded emails and no run in progress; its result only refreshes when
            // NotifyAppButton runs.
            StartSortingCommand = new AsyncRelayCommand(StartSortingAsync, CanStart);
            ClearListCommand = new RelayCommand(ClearList);
            StopSortingCommand = new RelayCommand(StopSortingFunction, CanStop);
            PauseSortingCommand = new RelayCommand(PauseSortingFunction, CanPause);
            SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp);
            // ExportEmail is async, so it is wrapped in an AsyncRelayCommand; it is enabled only
            // after sorting has ended and while at least one email is loaded.
            SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);

            timerService = new TimerService(this);
            sorterFunctions = new SorterFunctions();
            // LoadDefaultData runs first and LoadInitialContent then overwrites ThreadCount, so
            // after construction the count is ProcessorCount * 4, for example 32 on an 8-core
            // machine.
            LoadDefaultData();
            LoadInitialContent();
        }

        #endregion

        #region ISaveDefaultData

        public void SaveDefaultData()
        {
            try
            {
                // Stored as text under the key sorterThreadCount, which LoadDefaultData parses
                // back.
                UserSaveDataService.SaveUserData("sorterThreadCount", ThreadCount.ToString());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        #endregion

        #region Methods

        public void LoadInitialContent()
        {
            ThreadCount = Environment.ProcessorCount * 4;
        }

        private void NotifyAppButton()
        {
            // Each command keeps its CanExecute result until told to re-check, so this runs after
            // any change to Sorting, TotalEmail or the loaded list to enable or grey out the
            // buttons.
            SelectFileCommand.NotifyCanExecuteChanged();
            SelectFromDatabaseCommand.NotifyCanExecuteChanged();
            ClearListCommand.NotifyCanExecuteChanged();
            StartSortingCommand.NotifyCanExecuteChanged();
            PauseSortingCommand.NotifyCanExecuteChanged();
            StopSortingCommand.NotifyCanExecuteChanged();
            SaveToFileCommand.NotifyCanExecuteChanged();
        }

        private bool CanPause()
        {
            return Sorting;
        }

        private bool CanSave()
        {
            return !Sorting && TotalEmail > 0;
        }

        private bool CanStart()
        {
            return allEmailLines.Count > 0 && !Sorting;
        }

        private bool CanStop()
        {
            return Sorting;
        }

        private void ClearList()
        {
            try
            {
                TotalEmail = 0;
                allEmailLines.Clear();
                SortedDataItems.Clear();
                // Setting the label also triggers NotifyAppButton through
                // OnFileOrFolderLocationChanged, which disables Start now that the list is empty.
                FileOrFolderLocation = "Select a File";
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void LoadDefaultData()
        {
            try
            {
                // Falls back to 25 when the key is missing or does not parse as a whole number.
                ThreadCount = int.TryParse(UserSaveDataService.RetrieveUserData("sorterThreadCount"), out int threadCount) ? threadCount : 25;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void PauseSortingFunction()
        {
            try
            {
                // Workers read this flag on their next pass, so a lookup already in flight still
                // finishes after pausing; the timer is toggled in step with the flag.
                PauseSorting = !PauseSorting;
                timerService.ToggleTimer();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private async Task ExportEmail()
        {
            try
            {
                SaveFolderLocation = fileAndFolderService.AllFolderSelector();
                if (string.IsNullOrWhiteSpace(SaveFolderLocation))
                    return;

                // Files are appended to, not replaced, so exporting twice into the same folder
                // repeats every line. Rows that were never processed keep the provider Pending and
                // end up in Pending.txt.
                foreach (var item in SortedDataItems)
                {
                    if (!string.IsNullOrEmpty(item.SorterProvider))
                    {
                        string providerPath = Path.Combine(SaveFolderLocation, item.SorterProvider + ".txt");
                        await File.AppendAllTextAsync(providerPath, item.Email + Environment.NewLine);

                        // Software files go into the same folder as the provider files, so a
                        // software name equal to a provider name shares that file.
                        if (!string.IsNullOrEmpty(item.SorterSoftware))
                        {

                            string softwarePath = Path.Combine(SaveFolderLocation, item.SorterSoftware + ".txt");
                            await File.AppendAllTextAsync(softwarePath, item.Email + Environment.NewLine);
                        }
                    }
                }


                CustomDialogService.ShowMessage("Sorted Email Saved Successfully.");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private void SelectFile()
        {
            // Unlike the other handlers this one has no try/catch, so a read or parse error
            // propagates out of the command.
            FileOrFolderLocation = fileAndFolderService.AllFileSelector();

            if (string.IsNullOrWhiteSpace(FileOrFolderLocation))
                return;

            // The old list is cleared only after a file is chosen, so cancelling the picker keeps
            // the current emails.
            allEmailLines.Clear();
            SortedDataItems.Clear();
            TotalEmail = 0;

            using var reader = new StreamReader(FileOrFolderLocation);
            using var csvReader = new CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, leaveOpen: false);

            // Read and then ReadHeader consume the first row as the header, so that row is never
            // added as an email, even in a one-column file.
            csvReader.Read();
            csvReader.ReadHeader();

            // Case-insensitive match on any header that contains email, and the first match wins.
            // For example, WorkEmail matches but E-Mail does not.
            int columnIndex = Array.FindIndex(csvReader.Context.Reader?.HeaderRecord,
                column => column.ToLower().Contains("email"));

            // A missing email column is an error only when the record has several columns; a
            // single-column file is read from column 0 whatever its header says.
            if (columnIndex == -1 && csvReader.Parser.Record.Length > 1)
            {
                CustomDialogService.ShowMessage("Email column not found in the CSV file.");
                return;
            }

            int no = 1;
            while (csvReader.Read())
            {
                // The column is chosen per row, so a row with exactly one field is read from
                // column 0 even in a multi-column file. Empty and duplicate values are kept as
                // they are.
                string email = csvReader.Parser.Record.Length == 1 ? csvReader.GetField<string>(0) : csvReader.GetField<string>(columnIndex);
                allEmailLines.Add(email);

                SortedDataItems.Add(new SorterModel
                {
                    No = no++,
                    Email = email,
                    SorterProvider = "Pending",
                    SorterSoftware = "Unknown"
                });


                TotalEmail++;
            }

            ProcessTime = "0 seconds";
            NotifyAppButton();
        }

        private void SelectFromDatabasePopUp()
        {
            try
            {
                // The current list is cleared before the dialog opens, so cancelling the dialog
                // still leaves the screen empty.
                TotalEmail = 0;
                allEmailLines.Clear();
                SortedDataItems.Clear();

                var dialog = new SorterDatabaseSelector();
                if (dialog.ShowDialog() != true)
                    return;

                var emailsTable = dialog.Emails;
                if (emailsTable.Rows.Count == 0)
                {
                    CustomDialogService.ShowMessage("No emails were selected.");
                    return;
                }

                int no = 1;
                foreach (System.Data.DataRow row in emailsTable.Rows)
                {
                    // Null or blank Email cells are skipped, so No stays without gaps and
                    // TotalEmail counts only the kept rows.
                    string email = row["Email"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        allEmailLines.Add(email);
                        SortedDataItems.Add(new SorterModel
                        {
                            No = no++,
                            Email = email,
                            SorterProvider = "Pending",
                            SorterSoftware = "Unknown"
                        });
                    }
                }

                TotalEmail = allEmailLines.Count;
                ProcessTime = "0 seconds";
                NotifyAppButton();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private async Task StartSortingAsync()
        {
            try
            {

                // The worker loops and Task.Delay both observe this token, and each lookup is
                // passed it as well.
                cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                Sorting = true;
                NotifyAppButton();
                timerService.StartTimer();

                CustomDialogService.ShowMessage("Sorting Started.");

                // No more workers than emails; for example, ThreadCount 100 with 10 emails starts
                // 10 tasks.
                int maxThreads = Math.Min(ThreadCount, TotalEmail);
                var counterLock = new object();
                Counter = 0;

                if (allEmailLines.Count > 0)
                {
                    var tasks = new List<Task>();

                    for (int i = 0; i < maxThreads; i++)
                    {
                        tasks.Add(Task.Run(async () =>
                        {
                            while (true)
                            {
                                token.ThrowIfCancellationRequested();

                                while (PauseSorting)
                                    await Task.Delay(500, token);

                                int index;

                                // The check and the increment happen under one lock so that no two
                                // workers take the same index. Once Counter reaches TotalEmail,
                                // each worker leaves its loop.
                                lock (counterLock)
                                {
                                    if (Counter >= TotalEmail)
                                        break;

                                    index = Counter;
                                    Counter++;
                                }

                                string email = allEmailLines[index];

                                string emailDomain = email.Split('@').LastOrDefault();


                                if (string.IsNullOrWhiteSpace(emailDomain))
                                    continue;

                                var (provider, software) = await sorterFunctions.CheckDomainAsync(emailDomain, CheckSoftware, token);



                                // Each result is written to the database as soon as it arrives, so
                                // a cancelled run keeps what already finished.
                                saveToDatabaseHelper.InsertIntoSorterData(email, provider, software);

                                // The row is updated on the UI thread without awaiting it, so the
                                // worker moves straight on to the next email.
                                Application.Current.Dispatcher.InvokeAsync(() => UpdateSorterResults(email, provider, software));

                            }
                        }, token));
                    }

                    // Cancellation surfaces here as an OperationCanceledException, including the
                    // TaskCanceledException from Task.Delay, and is caught below.
                    await Task.WhenAll(tasks);
                }
                CustomDialogService.ShowMessage("Sorting Completed");
            }
            catch (OperationCanceledException)
            {
                CustomDialogService.ShowMessage("Sorting Cancelled");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                // Runs after completion, cancellation or error, which re-enables Start and Save.
                timerService.StopTimer();
                Sorting = false;
                NotifyAppButton();
                cancellationTokenSource?.Dispose();
            }
        }

        private void UpdateSorterResults(string email, string provider, string software)
        {
            // Rows are matched by address, so with duplicate emails the first row receives every
            // result for that address and later duplicates stay Pending.
            var item = SortedDataItems.FirstOrDefault(item => item.Email == email);
            if (item == null)
                return;

            // A null lookup result is shown as Unknown.
            item.SorterProvider = provider ?? "Unknown";
            item.SorterSoftware = software ?? "Unknown";
        }

        private void StopSortingFunction()
        {
            try
            {
                // A stop request with no run in progress does nothing.
                if (!Sorting)
                    return;

                StopSorting = true;
                // Cancel only signals the token. Workers stop at their next loop check or during
                // the pause delay, and the finally block in StartSortingAsync resets Sorting.
                cancellationTokenSource?.Cancel();
                timerService.StopTimer();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                cancellationTokenSource?.Dispose();
            }
        }

        #endregion

        #region OnPropertyChanged

        partial void OnPauseSortingChanged(bool oldValue, bool newValue)
        {
            // Keeps the button label in step with the flag and refreshes the commands.
            PauseButtonContent = newValue ? "Resume Sorting" : "Pause Sorting";
            NotifyAppButton();
        }

        partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
        {
            NotifyAppButton();
        }

        partial void OnSortingChanged(bool oldValue, bool newValue)
        {
            // Start, Pause, Stop and Save all depend on Sorting.
            NotifyAppButton();
        }

        #endregion OnPropertyChanged
    }
}
