/*
 * Loads a list of e-mail addresses from a CSV file or a database dialog into VerifiedDataItems,
 * then checks them in parallel through VerifierFunction at the selected level. Each worker waits
 * while paused, checks one address, writes the result to the database, queues a row update on the
 * UI thread and bumps the shared counters under a lock. One CancellationTokenSource per run drives
 * Stop. Command availability is recomputed by NotifyAppButton whenever Verifying, pausing or the
 * loaded list changes. Level, domain words and the repair flag persist through
 * UserSaveDataService.
 */
#region

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.VerifierModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.VerifierFunctions;
using Email_Manager_Pro.Views.Dialogs;

#endregion

namespace Email_Manager_Pro.ViewModels;

public partial class VerifierViewModel : ObservableObject, IVerifierServiceContract, ITimerServiceContract,
    ISaveDefaultData
{
    private readonly FileAndFolderService fileAndFolderService = new();

    /// <summary>
    /// The lock in UpdateCounters, so parallel workers cannot lose increments.
    /// </summary>
    private readonly object counterLock = new();

    private readonly SaveToDatabaseHelper saveToDatabaseHelper = new();


    private readonly TimerService timerService;

    /// <summary>
    /// Holds the token source of the current run only; it is null before the first run and again
    /// after each run ends.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    private SmtpSettings smtpSettings = new();
    private ImapSettings imapSettings = new();

    private VerifierFunction verifierFunction;
    

    [ObservableProperty] private bool checkSpamTrap;

    [ObservableProperty] private int counter;

    [ObservableProperty] private string fileOrFolderLocation = string.Empty;

    [ObservableProperty] private int invalidEmail;

    [ObservableProperty] private bool pauseVerifier;

    [ObservableProperty] private string pauseButtonContent = "Pause Verifier";
    [ObservableProperty] private string processTime = "0 seconds";

    [ObservableProperty] private bool repairEmailCheckBox;

    [ObservableProperty] private string saveFolderLocation = string.Empty;

    [ObservableProperty] private string selectedVerificationLevel = "Simple";

    [ObservableProperty] private Visibility settingsPopupVisibility = Visibility.Collapsed;

    [ObservableProperty] private bool stopVerifier;

    [ObservableProperty] private int totalEmail ;

    [ObservableProperty] private List<string> validDomainName = [];

    /// <summary>
    /// Newline-separated list of domain fragments. UpdateValidDomainNameList splits it into
    /// ValidDomainName at the start of every run, so edits made between runs take effect on the
    /// next start.
    /// </summary>
    [ObservableProperty] private string validDomainNameWord = "@hotmail\r\n@outlook\r\n@live\r\n@msn\r\n@office365\r\n" +
                                                               "@yahoo\r\n@gmail\r\n@163\r\n@126\r\n@1and1\r\n@263\r\n" +
                                                               "@aliyun\r\n@aol\r\n@att\r\n@earthlink\r\n@gmx\r\nhinet.net\r\n" +
                                                               "@icloud.com\r\n@pacifier.com\r\n@mail.ru\r\n@mweb\r\n@naver\r\n" +
                                                               "@protonmail.com\r\nqq.com\r\n@rediffmail.com\r\ncharter.net\r\n" +
                                                               "@sina\r\n@yandex";

    [ObservableProperty] private int validEmail;

    [ObservableProperty] private ObservableCollection<string> verificationLevels = ["Domain", "Simple", "Advance"];

    [ObservableProperty] private ObservableCollection<VerifierModel> verifiedDataItems = [];

    [ObservableProperty] private bool verifierSettingSet;

    [ObservableProperty] private bool verifying;

    public VerifierViewModel()
    {
        SelectFileCommand = new RelayCommand(SelectFile, CanChangeList);
        SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp, CanChangeList);
        StartVerifierCommand = new AsyncRelayCommand(StartVerifierAsync, CanStart);
        PauseVerifierCommand = new RelayCommand(PauseButton, CanPause);
        StopVerifierCommand = new RelayCommand(StopButton, CanStop);
        ClearVerifierCommand = new RelayCommand(ClearVerifier, CanChangeList);
        SaveToFileCommand = new AsyncRelayCommand(ExportEmail, CanSave);
        SettingsPopupCommand = new RelayCommand(SettingsPopup);
        // The timer service receives this instance, which implements ITimerServiceContract.
        timerService = new TimerService(this);

        // Stored values override the field defaults above, so this must run after the fields are
        // initialised.
        LoadDefaultData();
    }

    public void SaveDefaultData()
    {
        UserSaveDataService.SaveUserData("verifierSelectedVerificationLevelValue", SelectedVerificationLevel);
        UserSaveDataService.SaveUserData("verifierValidDomainNameWordValue", ValidDomainNameWord);
        // Stored as bool.ToString(), which gives "True" or "False"; LoadDefaultData compares
        // against "True" exactly.
        UserSaveDataService.SaveUserData("verifierRepairEmailCheckBoxValue", RepairEmailCheckBox.ToString());
    }

    public IRelayCommand SelectFileCommand { get; }

    public IRelayCommand SelectFromDatabaseCommand { get; }

    public IAsyncRelayCommand StartVerifierCommand { get; }

    public IRelayCommand PauseVerifierCommand { get; }

    public IRelayCommand StopVerifierCommand { get; }

    public IRelayCommand ClearVerifierCommand { get; }

    public IRelayCommand SaveToFileCommand { get; }

    public IRelayCommand SettingsPopupCommand { get; }

    /// <summary>
    /// Every CanExecute predicate reads Verifying or the item count, so this is called after any
    /// change to either.
    /// </summary>
    private void NotifyAppButton()
    {
        SelectFileCommand.NotifyCanExecuteChanged();
        SelectFromDatabaseCommand.NotifyCanExecuteChanged();
        ClearVerifierCommand.NotifyCanExecuteChanged();
        StartVerifierCommand.NotifyCanExecuteChanged();
        PauseVerifierCommand.NotifyCanExecuteChanged();
        StopVerifierCommand.NotifyCanExecuteChanged();
        SaveToFileCommand.NotifyCanExecuteChanged();
    }

    private bool CanStart()
    {
        return VerifiedDataItems.Count > 0 && !Verifying;
    }

    private bool CanSave()
    {
        return !Verifying && VerifiedDataItems.Count > 0;
    }

    private bool CanStop()
    {
        return Verifying;
    }

    /// <summary>
    /// The workers index into VerifiedDataItems, so the list is only loaded or cleared between runs.
    /// </summary>
    private bool CanChangeList()
    {
        return !Verifying;
    }

    private bool CanPause()
    {
        return Verifying;
    }

    private async Task StartVerifierAsync()
    {
        try
        {
            // Cancels any leftover source before replacing it, so an earlier token cannot keep
            // running beside the new one.
            cancellationTokenSource?.Cancel(); 
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            if (SelectedVerificationLevel == "Advance")
            {
                // Advance needs both server configurations complete: server, username and password
                // non-blank and ports above zero. Otherwise the method returns before Verifying is
                // set, and the finally block still disposes the new source.
                if (string.IsNullOrWhiteSpace(imapSettings.Server) 
                    || string.IsNullOrWhiteSpace(smtpSettings.Server)
                    || string.IsNullOrWhiteSpace(imapSettings.Username)
                    || string.IsNullOrWhiteSpace(smtpSettings.Username)
                    || string.IsNullOrWhiteSpace(imapSettings.Password)
                    || string.IsNullOrWhiteSpace(smtpSettings.Password)
                    || imapSettings.Port <= 0
                    || smtpSettings.Port <= 0)
                {
                    CustomDialogService.ShowMessage("Configure the setting for Advance Verification");
                    return;
                }
                verifierFunction = new VerifierFunction(this, token, ValidDomainName, SelectedVerificationLevel, 
                                                        smtpSettings, imapSettings);
            }
            else
            {
                verifierFunction = new VerifierFunction(this, token, ValidDomainName, SelectedVerificationLevel);
            }

            Verifying = true;
            NotifyAppButton();
            timerService.StartTimer();

            UpdateValidDomainNameList();
            // Caps workers at four per processor but never more than the number of addresses; with
            // 8 processors and 1000 addresses this gives 32, with 10 addresses it gives 10.
            var degreeOfParallelism = Math.Min(Environment.ProcessorCount * 4, TotalEmail);
            Counter = 0;
            ValidEmail = 0;
            InvalidEmail = 0;

            // Indexes 0 to TotalEmail-1 map directly onto positions in VerifiedDataItems, so
            // TotalEmail must match the loaded list.
            if (VerifiedDataItems.Count > 0)
                await Parallel.ForEachAsync(Enumerable.Range(0, TotalEmail), new ParallelOptions
                    {
                        MaxDegreeOfParallelism = degreeOfParallelism,
                        CancellationToken = token
                    },
                    async (i, ct) => { await ProcessEmailAsync(i, ct); });

            // Cancellation from Stop surfaces as OperationCanceledException from ForEachAsync or a
            // worker, so this completion message is skipped and the cancel message is shown
            // instead.
            CustomDialogService.ShowMessage("Verifying Completed");
        }
        catch (OperationCanceledException)
        {
            CustomDialogService.ShowMessage("Verifying Cancelled");
        }
        catch (Exception e)
        {
            ErrorLogger.LogError(e);
        }
        finally
        {
            // Runs on success, cancel, error and the early return alike, re-enabling Start and
            // Save and disabling Pause and Stop.
            Verifying = false;
            NotifyAppButton();
            timerService.StopTimer();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }
    }

    private async Task ProcessEmailAsync(int index, CancellationToken token)
    {
        // Polls every 500 ms while paused; because Task.Delay takes the token, pressing Stop
        // during a pause throws and ends the run without waiting for resume.
        while (PauseVerifier)
            await Task.Delay(500, token);

        token.ThrowIfCancellationRequested();
        var email = VerifiedDataItems[index].Email;
        var (statusCode, emailServer, verifierResponses) = await verifierFunction.ProcessEmailAsync(email);

        // A status code above 5 counts as Valid and 5 or below as Invalid; for example 6 is Valid
        // and 5 is Invalid. The same threshold is used in UpdateVerificationResults and
        // UpdateCounters.
        saveToDatabaseHelper.InsertIntoVerifierData(email, statusCode,
            statusCode > VerifierFunction.Unverified ? "Valid" : "Invalid", emailServer, verifierResponses);

        // The update is queued to the UI thread without awaiting it, so the counters below may
        // change before the row shows its result.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            UpdateVerificationResults(index, email, statusCode, emailServer, verifierResponses);
        });

        UpdateCounters(statusCode);
    }

    /// <summary>
    /// Runs on the UI thread because it changes bound items and the bound collection.
    /// </summary>
    private void UpdateVerificationResults(int index, string email, int statusCode, string server, string verifierResponses)
    {
        // Update existing or add new verification result
        var existingItem = VerifiedDataItems.FirstOrDefault(item => item.Email == email);

        // Matches by address text, so when an address appears twice, both workers update the first
        // matching row and the later row stays Pending.
        if (existingItem != null)
        {
            existingItem.VerifierCode = statusCode;
            existingItem.VerifierValidity = statusCode > VerifierFunction.Unverified ? "Valid" : "Invalid";
            existingItem.VerifierServer = server;
            existingItem.VerifierResponses = verifierResponses;
        }
        else
        {
            // Only reached if the address is no longer in the list. The row number is derived from
            // the zero-based worker index, so index 4 becomes No 5.
            VerifiedDataItems.Add(new VerifierModel
            {
                No = index + 1,
                Email = email,
                VerifierCode = statusCode,
                VerifierResponses = verifierResponses,
                VerifierValidity = statusCode > VerifierFunction.Unverified ? "Valid" : "Invalid",
                VerifierServer = server,
            });
        }
    }

    private void UpdateCounters(int statusCode)
    {
        lock (counterLock)
        {
            // Counter, ValidEmail and InvalidEmail are changed from worker threads; the lock keeps
            // the three increments consistent with each other.
            Counter++;
            if (statusCode > VerifierFunction.Unverified)
                ValidEmail++;
            else
                InvalidEmail++;
        }
    }

    /// <summary>
    /// An empty selection returns early and leaves the current list untouched.
    /// </summary>
    private void SelectFile()
    {
        FileOrFolderLocation = fileAndFolderService.AllFileSelector();

        if (string.IsNullOrWhiteSpace(FileOrFolderLocation)) return;

        VerifiedDataItems.Clear();
        TotalEmail = 0;

        using var reader = new StreamReader(FileOrFolderLocation);
        // The first record is always read as the header, so it never becomes a list item.
        using var csv = new CsvHelper.CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, false);
        csv.Read();
        csv.ReadHeader();

        // Picks the first column whose name contains "email" in any letter case; for example
        // "Work_Email" matches.
        var emailIndex =
            Array.FindIndex(csv.Context.Reader?.HeaderRecord!, column => column.ToLower().Contains("email"));

        // A missing e-mail column is only an error when the file has several columns; a
        // single-column file falls through and reads column 0 on every row.
        if (emailIndex == -1)
            if (csv.Parser.Record?.Length > 1)
            {
                CustomDialogService.ShowMessage("Email column not found in the CSV file.");
                return;
            }

        var i = 1;
        while (csv.Read())
        {
            var email = csv.Parser.Record?.Length == 1 ? csv.GetField<string>(0) : csv.GetField<string>(emailIndex);
            VerifiedDataItems.Add(new VerifierModel
            {
                No = i++,
                Email = email,
                VerifierCode = 0,
                VerifierValidity = "Pending",
                VerifierServer = "Unknown",
                VerifierResponses = "",
            });
            // TotalEmail counts every data row, including rows whose field is empty.
            TotalEmail++;
        }

        ProcessTime = "0 seconds";
        NotifyAppButton();
    }

    private void SelectFromDatabasePopUp()
    {
        try
        {
            // The list is cleared before the dialog opens, so cancelling the dialog leaves it
            // empty.
            TotalEmail = 0;
            VerifiedDataItems.Clear();

            var dialog = new VerifierDatabaseSelector();
            if (dialog.ShowDialog() != true) return;

            var verifierDataTable = dialog.Emails;

            if (verifierDataTable.Rows.Count is 0)
            {
                CustomDialogService.ShowMessage("No emails found in the specified range.");
                return;
            }

            var i = 1;
            foreach (DataRow emailRow in verifierDataTable.Rows)
            {
                var email = emailRow["Email"]?.ToString() ?? string.Empty;
                // Blank addresses are skipped, and i only advances for added rows, so numbering
                // has no gaps. For example, rows "a", "", "b" become No 1 and 2.
                if (!string.IsNullOrWhiteSpace(email))
                    VerifiedDataItems.Add(new VerifierModel
                    {
                        No = i++,
                        Email = email,
                        VerifierCode = 0,
                        VerifierValidity = "Pending",
                        VerifierServer = "Unknown",
                        VerifierResponses = "",
                    });
            }

            // Set from the final count because skipped blanks make the row count unreliable.
            TotalEmail = VerifiedDataItems.Count;
            ProcessTime = "0 seconds";
            NotifyAppButton();
        }
        catch (Exception e)
        {
            ErrorLogger.LogError(e);
        }
    }

    private void PauseButton()
    {
        try
        {
            // The new value also updates the button label through OnPauseVerifierChanged; workers
            // see it on their next check.
            PauseVerifier = !PauseVerifier;
            timerService.ToggleTimer();
            NotifyAppButton();
        }
        catch (Exception e)
        {
            ErrorLogger.LogError(e);
        }
    }

    private void StopButton()
    {
        StopVerifier = true;
        // A run stopped while paused must not leave the next run waiting in the pause loop.
        PauseVerifier = false;
        // Only cancels; Verifying, the message and disposal of the source are handled by the
        // finally block of StartVerifierAsync once the workers unwind.
        cancellationTokenSource?.Cancel();
        timerService.StopTimer();
        NotifyAppButton();
    }

    private void ClearVerifier()
    {
        VerifiedDataItems.Clear();
        NotifyAppButton();
    }

    private async Task ExportEmail()
    {
        try
        {
            // VerifierResponses is not exported; the file holds number, address, code, validity
            // and server only.
            var dataTable = new DataTable();
            dataTable.Columns.Add("No", typeof(int));
            dataTable.Columns.Add("Email");
            dataTable.Columns.Add("VerifierCode");
            dataTable.Columns.Add("VerifierValidity");
            dataTable.Columns.Add("VerifierServer");

            foreach (var item in VerifiedDataItems)
            {
                var newRow = dataTable.NewRow();
                newRow["No"] = item.No;
                newRow["Email"] = item.Email ?? string.Empty;
                newRow["VerifierCode"] = item.VerifierCode;
                newRow["VerifierValidity"] = item.VerifierValidity ?? string.Empty;
                newRow["VerifierServer"] = item.VerifierServer ?? string.Empty;
                dataTable.Rows.Add(newRow);
            }

            FileAndFolderService.ExportDataTable(dataTable);
        }
        catch (Exception e)
        {
            ErrorLogger.LogError(e);
        }
    }

    private void SettingsPopup()
    {
        var settingsDialog = new VerifierSettings();
        // Settings are replaced only when the dialog returns true, so cancelling keeps the
        // previous SMTP and IMAP values.
        if (settingsDialog.ShowDialog() != true) return;
        
        smtpSettings = settingsDialog.CurrentSmtpSettings;
        imapSettings = settingsDialog.CurrentImapSettings;
    }

    private void UpdateValidDomainNameList()
    {
        ValidDomainName.Clear();
        // Splits on either CR or LF and drops empty pieces, so "@gmail\r\n@yahoo" yields two
        // entries instead of leaving an empty one between them. Each entry is then trimmed.
        foreach (var domain in (ValidDomainNameWord?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries) ??
                                [])
                 .Select(d => d.Trim())) ValidDomainName.Add(domain);

        // The list is refilled in place, which raises no change event by itself, so the property
        // change is raised by hand.
        OnPropertyChanged(nameof(ValidDomainName));
    }
    

    private void LoadDefaultData()
    {
        // A missing stored value comes back as null and keeps the current field value.
        SelectedVerificationLevel = UserSaveDataService.RetrieveUserData("verifierSelectedVerificationLevelValue") ?? SelectedVerificationLevel;
        ValidDomainNameWord = UserSaveDataService.RetrieveUserData("verifierValidDomainNameWordValue") ?? ValidDomainNameWord;
        RepairEmailCheckBox = UserSaveDataService.RetrieveUserData("verifierRepairEmailCheckBoxValue") == "True";
    }

    partial void OnFileOrFolderLocationChanged(string oldValue, string newValue)
    {
        NotifyAppButton();
    }

    partial void OnPauseVerifierChanged(bool oldValue, bool newValue)
    {
        PauseButtonContent = newValue ? "Resume Verifier" : "Pause Verifier";
        NotifyAppButton();
    }

    partial void OnSelectedVerificationLevelChanged(string oldValue, string newValue)
    {
        // The settings popup is shown only for the Advance level, the only level that uses SMTP
        // and IMAP settings.
        SettingsPopupVisibility = newValue == "Advance" ? Visibility.Visible : Visibility.Collapsed;
    }

    partial void OnVerifyingChanged(bool oldValue, bool newValue)
    {
        NotifyAppButton();
    }
}
