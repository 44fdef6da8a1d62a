/*
 * Splits a chosen CSV or TXT file into numbered files that each hold a set number of lines, and
 * keeps the header options and line count between sessions. Choosing a file stores its path, which
 * enables the split command, and counts its lines on a background thread. Splitting asks for an
 * output folder, then streams the source once, writing chunks in order. The two header options are
 * kept consistent with each other by the change hooks, and the settings are saved as text and
 * parsed back in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Ookii.Dialogs.Wpf;
using System.Text;
using System.Windows;

namespace Email_Manager_Pro.ViewModels
{
    public partial class SplitterViewModel : ObservableObject, ISaveDefaultData
    {
        #region Private Fields

        private readonly StringBuilder csvContent = new();

        private readonly FileAndFolderService fileAndFolderService = new();

        #endregion Private Fields

        #region Public Properties

        [ObservableProperty]
        private bool firstRowContainHeader;

        [ObservableProperty]
        private bool includeFirstRowCheckMark;

        #endregion Public Properties

        #region Observable Properties

        [ObservableProperty]
        private string fileName = "Select a CSV or TXT File";

        [ObservableProperty]
        private string fileOrFolderLocation = string.Empty;

        [ObservableProperty]
        private int numberOfRow;

        [ObservableProperty]
        private int totalEmail;

        #endregion Observable Properties

        #region Public Constructors

        public SplitterViewModel()
        {
            FileSelectorCommand = new AsyncRelayCommand(SelectFile);
            // The split command is enabled only while CanSplit holds.
            StartTaskCommand = new AsyncRelayCommand(StartSplittingAsync, CanSplit);
            LoadDefaultData();
        }

        #endregion Public Constructors

        #region Public Methods

        public void SaveDefaultData()
        {
            UserSaveDataService.SaveUserData("splitterFirstRowContainHeaderValue", FirstRowContainHeader.ToString());
            UserSaveDataService.SaveUserData("splitterIncludeFirstRowCheckMarkValue", IncludeFirstRowCheckMark.ToString());
            UserSaveDataService.SaveUserData("splitterNumberOfRowValue", NumberOfRow.ToString());
        }

        #endregion Public Methods

        #region Public Relays

        public IRelayCommand FileSelectorCommand { get; }

        public IAsyncRelayCommand StartTaskCommand { get; }

        #endregion Public Relays

        #region Private Methods

        private bool CanSplit()
        {
            return !string.IsNullOrEmpty(FileOrFolderLocation) && NumberOfRow > 0;
        }

        private async Task StartSplittingAsync()
        {
            // CanSplit is checked again here because the method can be called even when the
            // command is not enabled.
            if (string.IsNullOrEmpty(FileOrFolderLocation) || NumberOfRow <= 0)
            {
                CustomDialogService.ShowMessage("Please select a CSV file and specify the number of rows per file.");
                return;
            }

            var folderDialog = new VistaFolderBrowserDialog();
            // Cancelling the folder dialog returns without writing any files or showing a message.
            if (folderDialog.ShowDialog() != true)
                return;

            var saveFolder = folderDialog.SelectedPath;

            await Task.Run(() =>
            {
                var fileCounter = 1;
                var header = string.Empty;

                using (var reader = new StreamReader(FileOrFolderLocation))
                {
                    // Reading the header first keeps it out of the first chunk; a file holding
                    // only a header line produces no output files.
                    if (FirstRowContainHeader)
                    {
                        header = reader.ReadLine(); // Read the header line
                    }

                    // The end of the stream is checked before each file is created, so no empty
                    // file is left after the last chunk.
                    while (!reader.EndOfStream)
                    {
                        // For example, list.csv gives list_0001.csv, list_0002.csv and so on, and
                        // any file with the same name is overwritten.
                        var outputFilePath = Path.Combine(saveFolder, $"{Path.GetFileNameWithoutExtension(FileOrFolderLocation)}_{fileCounter:D4}{Path.GetExtension(FileOrFolderLocation)}");
                        using (var writer = new StreamWriter(outputFilePath))
                        {
                            // Write the header to each split file only if header exists and the user has selected the checkbox
                            if (!string.IsNullOrEmpty(header) && IncludeFirstRowCheckMark)
                            {
                                writer.WriteLine(header);
                            }

                            // With 250 data lines and NumberOfRow at 100, this gives three files
                            // of 100, 100 and 50 lines, each starting with the header when that
                            // option is on.
                            for (var i = 0; i < NumberOfRow && !reader.EndOfStream; i++)
                            {
                                var line = reader.ReadLine();
                                if (line != null)
                                {
                                    writer.WriteLine(line);
                                }
                            }
                        }

                        fileCounter++;
                    }
                }
            });

            CustomDialogService.ShowMessage("CSV file has been split successfully!");
        }

        private async Task SelectFile()
        {
            FileOrFolderLocation = fileAndFolderService.CsvAndTxtFileSelector();

            if (string.IsNullOrEmpty(FileOrFolderLocation))
            {
                return;
            }

            try
            {
                // The count includes any header line. If reading fails, the error is logged and
                // TotalEmail keeps its previous value.
                TotalEmail = await Task.Run(() => File.ReadLines(FileOrFolderLocation).Count());
            }
            catch (Exception e)
            {
                ErrorLogger.LogError(e);
            }
        }

        private void LoadDefaultData()
        {
            // bool.ToString writes "True", so any other stored text, or no stored value, loads as
            // false.
            FirstRowContainHeader = UserSaveDataService.RetrieveUserData("splitterFirstRowContainHeaderValue") == "True";
            IncludeFirstRowCheckMark = UserSaveDataService.RetrieveUserData("splitterIncludeFirstRowCheckMarkValue") == "True";
            // If the stored value is missing or not an integer, the row count falls back to 100.
            NumberOfRow = int.TryParse(UserSaveDataService.RetrieveUserData("splitterNumberOfRowValue"), out var rowCount) ? rowCount : 100;
        }

        #endregion Private Methods

        #region Hooks

        partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
        {
            // Tells the view to re-run CanSplit, because the file path is one of its two
            // conditions.
            StartTaskCommand.NotifyCanExecuteChanged();
            FileName = newValue;
        }

        partial void OnNumberOfRowChanged(int oldValue, int newValue)
        {
            // The row count is CanSplit's other condition.
            StartTaskCommand.NotifyCanExecuteChanged();
        }

        partial void OnFirstRowContainHeaderChanged(bool oldValue, bool newValue)
        {
            // Turning off the header option also clears the option to repeat it, since there is no
            // header to copy.
            if (!newValue)
            {
                IncludeFirstRowCheckMark = false;
            }
        }

        partial void OnIncludeFirstRowCheckMarkChanged(bool oldValue, bool newValue)
        {
            // Repeating the header needs a header row, so this option turns the header option on
            // as well.
            if (newValue)
            {
                FirstRowContainHeader = true;
            }
        }

        #endregion Hooks
    }
}
