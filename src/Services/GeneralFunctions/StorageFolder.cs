/*
 * Knows where the program keeps its files: the data folder under the user's application data,
 * created on first use, and how many email_database_N.db shard files the address store uses.
 */
namespace Email_Manager_Pro.Services.GeneralFunctions;

public static class StorageFolder
{
    private static string appdataFolder;

    /// <summary>
    /// Created when first read, so callers can write into it at once. Setting it points the
    /// program, and the tests, at another folder.
    /// </summary>
    public static string AppdataFolder
    {
        get
        {
            appdataFolder ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Email_Manager_Pro");
            Directory.CreateDirectory(appdataFolder);
            return appdataFolder;
        }
        set => appdataFolder = value;
    }

    public static int TotalDatabaseShard { get; } = 10;
}
