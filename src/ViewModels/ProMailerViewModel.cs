/*
 * Drives the bulk mailer screen. The sending accounts are loaded from the JSON that the
 * MailerSmtpServer dialog saves under proMailerSmtpSettings and can be edited through that dialog;
 * the address table comes from the MailerDatabaseSelector dialog, and attachment files are picked
 * from disk. Start hands this instance to MailerFunction as its ISenderServiceContract (subject,
 * body, HTML flag, attachments, thread count and the sent and failed counters) and runs
 * SendEmailFunction with the accounts, the table and the token that Stop cancels. Subject, body,
 * HTML flag and thread count are saved and loaded as the screen's settings.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.MailerFunctions;
using Email_Manager_Pro.Views.Dialogs;
using Microsoft.Win32;
using MimeKit;

namespace Email_Manager_Pro.ViewModels;

public partial class ProMailerViewModel : ObservableObject, ISenderServiceContract, ITimerServiceContract,
    ISaveDefaultData
{
    private readonly object counterLock = new();

    private readonly TimerService timerService;

    /// <summary>
    /// The chosen files' names and contents. Adding files replaces the whole list, so a run that
    /// is reading it never sees it change under it.
    /// </summary>
    private List<(string FileName, byte[] Data)> attachmentFiles = [];

    /// <summary>
    /// A new source for each run; Stop cancels it and the run disposes it when it ends.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    /// <summary>
    /// The rows chosen in MailerDatabaseSelector; MailerFunction sends one message per row to its
    /// Email column.
    /// </summary>
    private DataTable emailTable = new();

    private bool sending;

    [ObservableProperty] private string body = string.Empty;

    [ObservableProperty] private bool htmlMailCheckMark;

    [ObservableProperty] private int numberOfEmailSent;

    [ObservableProperty] private int numberOfFailedEmailsSent;

    [ObservableProperty] private string processTime = "0 seconds";

    [ObservableProperty] private ObservableCollection<SmtpSettingModel> smtpSettings = [];

    [ObservableProperty] private string subject = string.Empty;

    /// <summary>
    /// How many sends may run at once across all accounts (see MailerFunction.SendEmailFunction).
    /// </summary>
    [ObservableProperty] private int threadCount = 5;

    [ObservableProperty] private int totalEmail;

    public ProMailerViewModel()
    {
        SmtpServerCommand = new RelayCommand(OpenSmtpServer);
        SelectFromDatabaseCommand = new RelayCommand(SelectFromDatabasePopUp);
        AddAttachmentCommand = new RelayCommand(AddAttachment);
        StartMailingCommand = new AsyncRelayCommand(StartMailingAsync, CanStart);
        StopMailingCommand = new RelayCommand(StopMailing, CanStop);
        timerService = new TimerService(this);
        LoadDefaultData();
    }

    public IRelayCommand SmtpServerCommand { get; }
    public IRelayCommand SelectFromDatabaseCommand { get; }
    public IRelayCommand AddAttachmentCommand { get; }
    public IAsyncRelayCommand StartMailingCommand { get; }
    public IRelayCommand StopMailingCommand { get; }

    /// <summary>
    /// Builds new parts from the stored file contents on every read, so messages that are sent at
    /// the same time never share one content stream (MimeKit rewinds and reads a part's stream
    /// while it writes the message).
    /// </summary>
    public List<MimePart> Attachments => attachmentFiles.Select(file => new MimePart(MimeTypes.GetMimeType(file.FileName))
    {
        Content = new MimeContent(new MemoryStream(file.Data, false)),
        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
        ContentTransferEncoding = ContentEncoding.Base64,
        FileName = file.FileName
    }).ToList();

    public void IncrementNumberOfEmailSent()
    {
        // Called from several workers at once; the lock keeps increments from being lost.
        lock (counterLock) NumberOfEmailSent++;
    }

    public void IncrementNumberOfFailedEmailsSent()
    {
        lock (counterLock) NumberOfFailedEmailsSent++;
    }

    public void SaveDefaultData()
    {
        UserSaveDataService.SaveUserData("proMailerSubject", Subject);
        UserSaveDataService.SaveUserData("proMailerBody", Body);
        UserSaveDataService.SaveUserData("proMailerHtmlMailCheckMark", HtmlMailCheckMark.ToString());
        UserSaveDataService.SaveUserData("proMailerThreadCount", ThreadCount.ToString());
    }

    /// <summary>
    /// Reads the account list that MailerSmtpServerViewModel.SaveDefaultData writes. It is written
    /// with ReferenceHandler.Preserve ($id/$values), so it is read with the same option. Nothing
    /// saved, or JSON that cannot be read, gives an empty list.
    /// </summary>
    internal static ObservableCollection<SmtpSettingModel> LoadSmtpSettings()
    {
        try
        {
            string json = UserSaveDataService.RetrieveUserData("proMailerSmtpSettings");
            if (string.IsNullOrWhiteSpace(json)) return [];

            var options = new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.Preserve };
            return JsonSerializer.Deserialize<ObservableCollection<SmtpSettingModel>>(json, options) ?? [];
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            return [];
        }
    }

    private void LoadDefaultData()
    {
        // A missing value keeps the field default.
        Subject = UserSaveDataService.RetrieveUserData("proMailerSubject") ?? Subject;
        Body = UserSaveDataService.RetrieveUserData("proMailerBody") ?? Body;
        HtmlMailCheckMark = UserSaveDataService.RetrieveUserData("proMailerHtmlMailCheckMark") == "True";
        if (int.TryParse(UserSaveDataService.RetrieveUserData("proMailerThreadCount"), out int threads))
            ThreadCount = threads;
        SmtpSettings = LoadSmtpSettings();
    }

    /// <summary>
    /// Start and Stop depend on the run flag, the table and the account list, so this runs after
    /// any change to them.
    /// </summary>
    private void NotifyAppButton()
    {
        SmtpServerCommand.NotifyCanExecuteChanged();
        SelectFromDatabaseCommand.NotifyCanExecuteChanged();
        AddAttachmentCommand.NotifyCanExecuteChanged();
        StartMailingCommand.NotifyCanExecuteChanged();
        StopMailingCommand.NotifyCanExecuteChanged();
    }

    private bool CanStart() => !sending && emailTable.Rows.Count > 0 && SmtpSettings.Count > 0;

    private bool CanStop() => sending;

    private void OpenSmtpServer()
    {
        try
        {
            // The dialog saves the list itself when the user presses Save; only then is the edited
            // list kept here.
            var dialog = new MailerSmtpServer(SmtpSettings);
            if (dialog.ShowDialog() == true)
                SmtpSettings = dialog.ModifiedSmtpSettings;
            NotifyAppButton();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private void SelectFromDatabasePopUp()
    {
        try
        {
            // Cancelling the dialog keeps the current table.
            var dialog = new MailerDatabaseSelector();
            if (dialog.ShowDialog() != true) return;

            emailTable = dialog.Emails;
            TotalEmail = emailTable.Rows.Count;
            NotifyAppButton();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private void AddAttachment()
    {
        try
        {
            var dialog = new OpenFileDialog { Multiselect = true, Title = "Add Attachments" };
            if (dialog.ShowDialog() != true) return;

            // The files are read now, so later changes on disk do not reach messages.
            attachmentFiles = [.. attachmentFiles, .. dialog.FileNames.Select(path => (Path.GetFileName(path), File.ReadAllBytes(path)))];
            OnPropertyChanged(nameof(Attachments));
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            CustomDialogService.ShowMessage("The attachment could not be read.");
        }
    }

    private async Task StartMailingAsync()
    {
        // A thread count below 1 would leave MailerFunction's semaphore without slots.
        if (ThreadCount < 1)
        {
            CustomDialogService.ShowMessage("Please enter a thread count of at least 1.");
            return;
        }

        cancellationTokenSource = new CancellationTokenSource();
        sending = true;
        NotifyAppButton();
        NumberOfEmailSent = 0;
        NumberOfFailedEmailsSent = 0;
        timerService.StartTimer();
        try
        {
            await new MailerFunction(this).SendEmailFunction(SmtpSettings, emailTable, cancellationTokenSource.Token);
            CustomDialogService.ShowMessage(
                $"Mailing Completed. Sent: {NumberOfEmailSent}, Failed: {NumberOfFailedEmailsSent}.");
        }
        catch (OperationCanceledException)
        {
            CustomDialogService.ShowMessage(
                $"Mailing Cancelled. Sent: {NumberOfEmailSent}, Failed: {NumberOfFailedEmailsSent}.");
        }
        catch (Exception ex)
        {
            // A failed send ends its account's worker; the others finish before this is reached.
            ErrorLogger.LogError(ex);
            CustomDialogService.ShowMessage(
                $"Mailing stopped with an error: {ex.Message} Sent: {NumberOfEmailSent}, Failed: {NumberOfFailedEmailsSent}.");
        }
        finally
        {
            timerService.StopTimer();
            sending = false;
            NotifyAppButton();
            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;
        }
    }

    private void StopMailing()
    {
        // Only signals the token; StartMailingAsync reports and cleans up once the workers stop.
        cancellationTokenSource?.Cancel();
    }
}
