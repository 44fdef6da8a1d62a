/*
 * Appends errors to error_log.txt in the data folder, one dated line per entry. A known error is a
 * message of the program's own; KnownErrorAndLogError also shows its message to the user.
 */
namespace Email_Manager_Pro.Services.GeneralFunctions;

public static class ErrorLogger
{
    private static readonly object fileLock = new();

    public static void LogError(Exception exception) => Append("ERROR " + exception);

    public static void KnownError(string message) => Append("KNOWN " + message);

    /// <summary>
    /// Logs both, then shows the message and returns the dialog's result.
    /// </summary>
    public static bool? KnownErrorAndLogError(string message, Exception exception)
    {
        KnownError(message);
        LogError(exception);
        return CustomDialogService.ShowMessage(message);
    }

    /// <summary>
    /// A log that cannot be written is given up silently: there is nowhere left to report it.
    /// </summary>
    private static void Append(string text)
    {
        try
        {
            lock (fileLock)
                File.AppendAllText(Path.Combine(StorageFolder.AppdataFolder, "error_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
