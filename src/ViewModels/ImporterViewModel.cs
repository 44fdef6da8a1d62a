/*
 * Runs the import screen. Selecting a CSV, text or Excel file turns its header row into rows of a
 * label and a combo box, where each file column is matched to a database column. The start command
 * reads those rows back into a mapping, may pause for a tag prompt, then prepares the rows and
 * writes them to the database on background tasks through ImporterFunctions. ImporterFunctions and
 * TimerService are given this instance through the contract interfaces it implements. IsImporting
 * decides which commands are enabled, and a CancellationTokenSource shared with the stop button
 * cancels the current run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExcelDataReader;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.ImporterFunctions;
using Ookii.Dialogs.Wpf;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Email_Manager_Pro.ViewModels
{
    public partial class ImporterViewModel : ObservableObject, ITimerServiceContract, IImporterServiceContract, ISaveDefaultData
    {
        private readonly FileAndFolderService fileAndFolderService = new();
        /// <summary>
        /// ConcurrentBag allows adds from several threads at once. It starts with an "email" entry
        /// added by LoadInitialContent, so a count of 1 means no new address has been recorded.
        /// It is emptied and seeded again at the start of each import.
        /// </summary>
        private readonly ConcurrentBag<string> newEmailList = new();
        /// <summary>
        /// Taken while a counter is raised, because the rows are written in parallel.
        /// </summary>
        private readonly object counterLock = new();
        /// <summary>
        /// Database column names are read at construction, and the Id column is included; a column
        /// made by the add-column button is added. Every mapping combo box uses this same
        /// collection as its items, so boxes already shown see the new column too.
        /// </summary>
        private readonly ObservableCollection<string> databaseColumns = new(ManageDatabase.GetTableSchemaToList(ignoreId: false));
        /// <summary>
        /// Cleared only when a new file is selected. The same list instance is passed to both the
        /// preparation call and the database import, so importing the same file again reuses it.
        /// </summary>
        private readonly List<string> allEmailList = [];
        private readonly ImporterFunctions importerFunctions;
        private readonly TimerService timerService;
        /// <summary>
        /// Tracks the two steps of the add-column button: false means the next click reveals the
        /// name box, and true means the next click tries to create the column.
        /// </summary>
        private bool addColumn;
        /// <summary>
        /// A new source is created for each import run. The stop button cancels it, and the start
        /// command disposes it in its finally block.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// Set only while the start command waits for the tag prompt. TagYesButton or TagNoButton
        /// completes it.
        /// </summary>
        private TaskCompletionSource<bool> tagCompletionSource;

        [ObservableProperty]
        private string addSpecialColumn = "Add More Column";

        [ObservableProperty]
        private bool addTag;

        [ObservableProperty]
        private int badEmail;

        [ObservableProperty]
        private bool containHeader;

        [ObservableProperty]
        private int counter;

        [ObservableProperty]
        private string columnName = string.Empty;

        [ObservableProperty]
        private Visibility columnNameVisibility = Visibility.Hidden;

        [ObservableProperty]
        private Visibility containHeaderVisibility = Visibility.Hidden;

        [ObservableProperty]
        private ObservableCollection<UIElement> csvHeaderValue = new();

        [ObservableProperty]
        private string? customTagTextBox;

        [ObservableProperty]
        private Visibility customTagVisibility = Visibility.Hidden;

        [ObservableProperty]
        private string fileName = "Select a file";

        [ObservableProperty]
        private string fileOrFolderLocation = string.Empty;

        [ObservableProperty]
        private bool isImporting;

        [ObservableProperty]
        private int newEmailCount;

        [ObservableProperty]
        private string pauseButtonContent = "Pause Import";

        [ObservableProperty]
        private bool pauseImport;

        [ObservableProperty]
        private string processTime = "0 seconds";

        [ObservableProperty]
        private Visibility saveNewEmail = Visibility.Hidden;

        [ObservableProperty]
        private bool stopImport;

        [ObservableProperty]
        private int totalEmail;

        /// <summary>
        /// The commands are created first because their CanExecute predicates read the observable
        /// properties. The services are created next and receive this instance.
        /// </summary>
        public ImporterViewModel()
        {
            SelectFileCommand = new RelayCommand(SelectFileButton, CanSelectFile);
            StartImportCommand = new AsyncRelayCommand(StartImportButtonAsync, CanStart);
            PauseImportCommand = new RelayCommand(PauseImportButton, CanPause);
            StopImportCommand = new RelayCommand(StopImportButton, CanStop);
            SaveNewEmailCommand = new RelayCommand(SaveNewEmailButton, CanSave);
            DownloadSampleCommand = new RelayCommand(DownloadSampleButton, CanDownloadSample);
            AddColumnToTableCommand = new AsyncRelayCommand(AddColumnToTableButton, CanAddColumn);
            TagYesButtonCommand = new RelayCommand(TagYesButton, CanTag);
            TagNoButtonCommand = new RelayCommand(TagNoButton);
            timerService = new TimerService(this);
            importerFunctions = new ImporterFunctions(this);
            LoadDefaultData();
            LoadInitialContent();
        }

        public IRelayCommand AddColumnToTableCommand { get; }
        public IRelayCommand DownloadSampleCommand { get; }
        public IRelayCommand PauseImportCommand { get; }
        public IRelayCommand SaveNewEmailCommand { get; }
        public IRelayCommand SelectFileCommand { get; }
        public IAsyncRelayCommand StartImportCommand { get; }
        public IRelayCommand StopImportCommand { get; }
        public IRelayCommand TagNoButtonCommand { get; }
        public IRelayCommand TagYesButtonCommand { get; }

        #region Public override Methods

        public void IncrementNumberOfEmailImported()
        {
            lock (counterLock) Counter++;
        }

        public void IncrementNumberOfBadEmails()
        {
            lock (counterLock) BadEmail++;
        }

        /// <summary>
        /// The work is posted to the WPF dispatcher, so this method can be called from any thread
        /// while the property changes and the message box still happen on the UI thread.
        /// </summary>
        public void OnImportCompleted()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Stop the timer
                timerService.StopTimer();
                // Clearing IsImporting makes OnIsImportingChanged re-query Start, Pause and Stop.
                IsImporting = false;

                EndImport();
            });
        }

        public void UpdateNewEmail(string email)
        {
            lock (counterLock) NewEmailCount++;
            newEmailList.Add(email);
        }

        public void SaveDefaultData()
        {
        }

        #endregion Public override Methods

        #region Main Button Methods

        /// <summary>
        /// The first click reveals the name box and relabels the button. The second click creates
        /// the column if a name was typed, or shows a message if not, and in both cases returns to
        /// the first step. Once CreateColumn ends, the columns the table holds now and the list
        /// lacks are added to it.
        /// </summary>
        public async Task AddColumnToTableButton()
        {
            if (!addColumn)
            {
                ColumnNameVisibility = Visibility.Visible;
                AddSpecialColumn = "Add";
                addColumn = true;
            }
            else
            {
                if (ColumnName != string.Empty)
                {
                    await ManageDatabase.CreateColumn(ColumnName);
                    foreach (string column in ManageDatabase.GetTableSchemaToList(ignoreId: false).Except(databaseColumns).ToList())
                    {
                        databaseColumns.Add(column);
                    }

                    ColumnNameVisibility = Visibility.Hidden;
                    AddSpecialColumn = "Add Special Column";
                }
                else
                {
                    _ = CustomDialogService.ShowMessage("Column Name is empty");
                }

                addColumn = false;
            }
        }

        public void DownloadSampleButton()
        {
            // The sample is copied from the Assets folder next to the executable to a place the
            // user chooses, and any existing file there is overwritten.
            string fileName = "Sample.csv";
            string sourceFilePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"), fileName);

            if (!File.Exists(sourceFilePath))
            {
                _ = CustomDialogService.ShowMessage("Can't find Sample.csv");
                return;
            }

            VistaSaveFileDialog saveFileDialog = new()
            {
                FileName = fileName,
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                string filePath = saveFileDialog.FileName;
                try
                {
                    File.Copy(sourceFilePath, filePath, overwrite: true);
                    _ = CustomDialogService.ShowMessage("Sample file downloaded successfully.");
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogError(ex);
                }
            }
        }

        public void EndImport()
        {
            try
            {
                // The bag always holds the seeded "email" entry, so a count above 1 means at least
                // one new address. For example, the seed plus 3 addresses gives a count of 4, and
                // the save button is shown.
                if (newEmailList.Count > 1)
                {
                    SaveNewEmail = Visibility.Visible;
                }

                _ = CustomDialogService.ShowMessage(StopImport ? "Data import Stopped!" : "Data imported successfully!");
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public void PauseImportButton()
        {
            try
            {
                // The pause flag and the timer are flipped together. OnPauseImportChanged then
                // updates the button label.
                PauseImport = !PauseImport;
                timerService.ToggleTimer();
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Every entry in the bag is written on its own line, including the seeded "email" entry.
        /// Save errors are shown to the user as well as logged.
        /// </summary>
        public void SaveNewEmailButton()
        {
            VistaSaveFileDialog saveFileDialog = new()
            {
                Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
                Title = "Save Emails"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                string filePath = saveFileDialog.FileName;

                try
                {
                    using StreamWriter writer = new(filePath);
                    foreach (string? email in newEmailList)
                    {
                        writer.WriteLine(email);
                    }

                    _ = CustomDialogService.ShowMessage("New emails saved to file successfully!");
                }
                catch (System.Exception ex)
                {
                    _ = ErrorLogger.KnownErrorAndLogError("An error occurred while saving the file", ex);
                }
            }
        }

        /// <summary>
        /// Cancelling signals the token that the start command passed to its background tasks. The
        /// pause state and the button label are then reset.
        /// </summary>
        public void StopImportButton()
        {
            try
            {
                StopImport = true;
                cancellationTokenSource?.Cancel();
                PauseImport = false;
                PauseButtonContent = "Pause Import";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogError(ex);
                _ = CustomDialogService.ShowMessage(message: "An error occurred while stopping the email sending process.");
            }
        }

        /// <summary>
        /// Completing the source resumes StartImportButtonAsync. Both buttons continue the import,
        /// and CustomTagTextBox is passed as the tag only after Yes.
        /// </summary>
        public void TagNoButton()
        {
            tagCompletionSource?.SetResult(false);
        }

        public void TagYesButton()
        {
            tagCompletionSource?.SetResult(true);
        }

        #endregion Main Button Methods

        #region Can Execute

        private bool CanPause() => IsImporting;

        private bool CanSelectFile() => !IsImporting;

        private static bool CanDownloadSample() => true;

        private bool CanAddColumn() => !IsImporting;

        private bool CanSave() => !IsImporting;

        /// <summary>
        /// Start needs a selected path. OnFileOrFolderLocationChanged and OnIsImportingChanged
        /// re-query this check.
        /// </summary>
        private bool CanStart() => !IsImporting && !string.IsNullOrWhiteSpace(FileOrFolderLocation);

        private bool CanStop() => IsImporting;

        /// <summary>
        /// Enabled only while the tag prompt is open and some tag text has been typed.
        /// OnCustomTagTextBoxChanged re-queries it on every edit.
        /// </summary>
        private bool CanTag() => AddTag && !string.IsNullOrEmpty(CustomTagTextBox);

        #endregion Can Execute

        #region Property Changed

        partial void OnCustomTagTextBoxChanged(string? oldValue, string? newValue)
        {
            TagYesButtonCommand.NotifyCanExecuteChanged();
        }

        partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
        {
            // The chosen path replaces the "Select a file" prompt, so an empty selection leaves
            // the label empty.
            FileName = newValue;
            StartImportCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsImportingChanged(bool oldValue, bool newValue)
        {
            PauseImportCommand.NotifyCanExecuteChanged();
            StopImportCommand.NotifyCanExecuteChanged();
            StartImportCommand.NotifyCanExecuteChanged();
        }

        partial void OnPauseImportChanged(bool oldValue, bool newValue)
        {
            PauseButtonContent = newValue ? "Resume Import" : "Pause Import";
        }

        #endregion Property Changed

        #region Button Subroutine

        private void LoadDefaultData()
        {
        }

        private void LoadInitialContent()
        {
            // Seeds the bag with an "email" entry. EndImport's count test depends on this entry.
            newEmailList.Add("email");
            SaveNewEmail = Visibility.Hidden;
        }

        private void SelectFileButton()
        {
            try
            {
                // The previous rows are discarded before the new file is chosen.
                allEmailList.Clear();
                FileOrFolderLocation = fileAndFolderService.AllFileSelector();
                // An empty path returns here, before CsvHeaderValue is cleared, so the previous
                // mapping rows stay on screen.
                if (string.IsNullOrWhiteSpace(FileOrFolderLocation))
                {
                    return;
                }

                // The extension is lower-cased, so "DATA.CSV" matches the ".csv" case.
                string fileExtension = Path.GetExtension(FileOrFolderLocation).ToLower();
                CsvHeaderValue.Clear();

                switch (fileExtension)
                {
                    case ".csv" or ".txt":
                        using (StreamReader reader = new(FileOrFolderLocation))
                        {
                            string? headerLine = reader.ReadLine();
                            if (string.IsNullOrEmpty(headerLine))
                            {
                                _ = CustomDialogService.ShowMessage("The selected file is empty or does not have a header.");
                                return;
                            }

                            // Only the first line is read. It is split on commas and each piece
                            // has its surrounding double quotes trimmed, so the line
                            // "Name","Email" gives the columns Name and Email.
                            string[] columnList = headerLine.Split(',').Select(column => column.Trim('\"')).ToArray();
                            foreach (string? column in columnList)
                            {
                                // Each row is a horizontal panel holding the header text and a
                                // combo box of database columns. StartImportButtonAsync later
                                // finds these two children by their type.
                                StackPanel stackPanel = new()
                                {
                                    Orientation = Orientation.Horizontal
                                };

                                TextBlock textBlock = new()
                                {
                                    Text = column,
                                    Margin = new Thickness(5)
                                };

                                ComboBox comboBox = new()
                                {
                                    Margin = new Thickness(5),
                                    ItemsSource = databaseColumns,
                                    IsEditable = false,
                                    MinWidth = 100
                                };

                                stackPanel.Children.Add(textBlock);
                                stackPanel.Children.Add(comboBox);
                                CsvHeaderValue.Add(stackPanel);
                            }
                        }
                        break;

                    case ".xlsx" or ".xlsm" or ".xlsb" or ".xls":
                        using (FileStream stream = File.Open(FileOrFolderLocation, FileMode.Open, FileAccess.Read))
                        using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
                        {
                            // UseHeaderRow makes the first sheet row supply the column names. Only
                            // the first table, dataSet.Tables[0], is used to build rows.
                            DataSet dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                            {
                                ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                                {
                                    UseHeaderRow = true
                                }
                            });

                            foreach (DataColumn? column in dataSet.Tables[0].Columns)
                            {
                                StackPanel stackPanel = new()
                                {
                                    Orientation = Orientation.Horizontal
                                };

                                TextBlock textBlock = new()
                                {
                                    Text = column.ColumnName,
                                    Margin = new Thickness(5)
                                };

                                ComboBox comboBox = new()
                                {
                                    Margin = new Thickness(5),
                                    ItemsSource = databaseColumns,
                                    IsEditable = false,
                                    MinWidth = 100
                                };

                                stackPanel.Children.Add(textBlock);
                                stackPanel.Children.Add(comboBox);
                                CsvHeaderValue.Add(stackPanel);
                            }
                            break;
                        }

                    default:
                        _ = CustomDialogService.ShowMessage("Unsupported file format. Please select a CSV or Excel file.");
                        return;
                }
                // Reached only after rows have been built. The header checkbox becomes visible,
                // and its ContainHeader value is later passed to the preparation step.
                ContainHeaderVisibility = Visibility.Visible;
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        private async Task StartImportButtonAsync()
        {
            try
            {
                // Capture the mappings from the UI
                Dictionary<string, string> mappings = [];
                bool hasTagColumn = false;
                bool useTag = true;
                // Rows whose combo box has no selection are left out of the mapping.
                foreach (StackPanel panel in CsvHeaderValue)
                {
                    TextBlock? textBlock = panel.Children.OfType<TextBlock>().FirstOrDefault();
                    ComboBox? comboBox = panel.Children.OfType<ComboBox>().FirstOrDefault();
                    if (textBlock != null && comboBox != null && comboBox.SelectedItem != null)
                    {
                        string csvHeader = textBlock.Text;
                        string databaseColumn = comboBox.SelectedItem.ToString();
                        // The comparison with "Email_Tag" is case-sensitive. If a file column is
                        // mapped to it, the custom tag prompt is skipped.
                        if (databaseColumn == "Email_Tag")
                        {
                            hasTagColumn = true;
                        }
                        // The mapping is keyed by header text, so when two file columns share a
                        // header, the later row's selection replaces the earlier one.
                        mappings[csvHeader] = databaseColumn;
                    }
                }

                // Validate mapping
                if (!mappings.Values.Any(x => x.Equals("email", StringComparison.OrdinalIgnoreCase)))
                {
                    // The check passes only if some column is mapped to "email", compared without
                    // regard to case.
                    _ = CustomDialogService.ShowMessage("Please select a mapping for the email column.");
                    return;
                }

                if (!hasTagColumn)
                {
                    AddTag = true;
                    CustomTagVisibility = Visibility.Visible;

                    // Create a new TaskCompletionSource and await it
                    tagCompletionSource = new TaskCompletionSource<bool>();
                    // The method suspends here without blocking the UI thread until one of the tag
                    // buttons completes the source.
                    useTag = await tagCompletionSource.Task;

                    AddTag = false;
                    CustomTagVisibility = Visibility.Hidden;
                }

                // Counters are reset only after validation and the tag prompt have passed.
                IsImporting = true;
                StopImport = false;
                BadEmail = 0;
                NewEmailCount = 0;
                newEmailList.Clear();
                LoadInitialContent();
                Counter = 0;
                TotalEmail = 0;

                timerService.StartTimer();
                // The token is copied into a local, so the background lambdas use this run's
                // token.
                cancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = cancellationTokenSource.Token;

                string? fileExtension = Path.GetExtension(FileOrFolderLocation)?.ToLower();

                switch (fileExtension)
                {
                    case ".csv" or ".txt":
                        // Preparation runs off the UI thread, and its return value becomes
                        // TotalEmail. If the token is already cancelled before the task starts,
                        // Task.Run throws OperationCanceledException, which is caught below.
                        TotalEmail = await Task.Run(() =>
                        {
                            return importerFunctions.PrepareTextFile(mappings, FileOrFolderLocation, allEmailList, ContainHeader, cancellationToken);
                        }, cancellationToken);
                        break;

                    case ".xlsx" or ".xlsm" or ".xlsb" or ".xls":
                        TotalEmail = await Task.Run(() =>
                        {
                            return importerFunctions.PrepareExcelFile(mappings, FileOrFolderLocation, allEmailList, ContainHeader, cancellationToken);
                        }, cancellationToken);
                        break;

                    default:
                        _ = CustomDialogService.ShowMessage("Unsupported file format. Please select a CSV, Txt or Excel file.");
                        return;
                }
                // Import the email list into the database
                await Task.Run(() => importerFunctions.ImportToDbWithSemaphoreAsync(allEmailList, useTag ? CustomTagTextBox : null, cancellationToken, 100), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Also reached if any awaited work throws OperationCanceledException.
                _ = CustomDialogService.ShowMessage("Import process was canceled.");
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
            finally
            {
                // Runs on every exit, including the validation returns that happen before the
                // timer starts. This re-enables the commands that depend on IsImporting.
                timerService.StopTimer();
                IsImporting = false;
                cancellationTokenSource?.Dispose();
            }
        }

        #endregion Button Subroutine
    }
}
