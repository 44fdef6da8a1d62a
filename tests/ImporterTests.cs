/*
 * The importer's jobs as ImporterViewModel runs them: a file is prepared into rows through the
 * user's column mapping, then written to the store by ImportToDbWithSemaphoreAsync, which reports
 * to a recording stand-in for the view model.
 */
using System.Collections.Concurrent;
using System.Data.SQLite;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.ImporterFunctions;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class ImporterTests
{
    private sealed class Recorder : IImporterServiceContract
    {
        public int Imported, Bad, Completed;
        public ConcurrentBag<string> NewEmails = [];
        public bool PauseImport { get; set; }
        public void IncrementNumberOfBadEmails() => Interlocked.Increment(ref Bad);
        public void IncrementNumberOfEmailImported() => Interlocked.Increment(ref Imported);
        public void OnImportCompleted() => Interlocked.Increment(ref Completed);
        public void UpdateNewEmail(string email) => NewEmails.Add(email);
    }

    private static string WriteFile(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The named column of the address's row, or null when the store lacks the address.</summary>
    private static object Read(string email, string column)
    {
        string file = Path.Combine(StorageFolder.AppdataFolder, CreateDatabase.GetShardDatabaseName(email));
        using SQLiteConnection connection = new($"Data Source={file};Version=3;");
        connection.Open();
        using SQLiteCommand command = new($"SELECT {column} FROM Email_Data WHERE Email = @Email", connection);
        command.Parameters.AddWithValue("@Email", email);
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task CsvImportWritesGoodRowsWithTagAndReportsNewAddresses()
    {
        string id = Guid.NewGuid().ToString("N");
        string first = $"csv1-{id}@example.com", second = $"csv2-{id}@example.com";
        // The address is not the first column and its header is quoted; Notes is left unmapped.
        string path = WriteFile($"Country,\"Email\",Notes\nDE,{first},x\nFR,not-an-address,y\nIT, {second} ,z\n");
        Dictionary<string, string> mappings = new() { ["Country"] = "Extractor_Country", ["Email"] = "Email" };
        List<string> rows = [];
        Recorder recorder = new();
        ImporterFunctions importer = new(recorder);

        Assert.Equal(3, importer.PrepareTextFile(mappings, path, rows, true, CancellationToken.None));
        await importer.ImportToDbWithSemaphoreAsync(rows, "fair", CancellationToken.None, 4);

        Assert.Equal((2, 1, 1), (recorder.Imported, recorder.Bad, recorder.Completed));
        Assert.Equal(new[] { first, second }, recorder.NewEmails.Order());
        Assert.Equal("DE", Read(first, "Extractor_Country"));
        Assert.Equal("IT", Read(second, "Extractor_Country"));
        Assert.Equal("fair", Read(first, "Email_Tag"));
        Assert.Null(Read("not-an-address", "Email"));

        // The view model hands the same list in again when the same file is imported twice.
        Recorder again = new();
        importer = new(again);
        Assert.Equal(3, importer.PrepareTextFile(mappings, path, rows, true, CancellationToken.None));
        Assert.Equal(3, rows.Count);
        await importer.ImportToDbWithSemaphoreAsync(rows, "fair", CancellationToken.None, 4);
        Assert.Equal((2, 1, 1), (again.Imported, again.Bad, again.Completed));
        Assert.Empty(again.NewEmails);
    }

    [Fact]
    public async Task ExcelImportWritesTheFirstSheetsRows()
    {
        // The mapping names the email column in lower case, as the view model allows.
        Dictionary<string, string> mappings = new() { ["Name"] = "Extractor_Keyword", ["Email"] = "email" };
        List<string> rows = [];
        Recorder recorder = new();
        ImporterFunctions importer = new(recorder);

        Assert.Equal(2, importer.PrepareExcelFile(mappings, Path.Combine("Data", "Import.xlsx"), rows, true, CancellationToken.None));
        await importer.ImportToDbWithSemaphoreAsync(rows, null, CancellationToken.None, 2);

        Assert.Equal((2, 0, 1), (recorder.Imported, recorder.Bad, recorder.Completed));
        Assert.Equal("Ann", Read("xlsx-ann@example.com", "Extractor_Keyword"));
        Assert.Equal("Bob", Read("xlsx-bob@example.com", "Extractor_Keyword"));
        Assert.Equal(DBNull.Value, Read("xlsx-ann@example.com", "Email_Tag"));
    }

    [Fact]
    public async Task MappedTagColumnWinsOverTypedTagInFileWithoutHeader()
    {
        string id = Guid.NewGuid().ToString("N");
        string first = $"tag1-{id}@example.com", second = $"tag2-{id}@example.com";
        string path = WriteFile($"{first},gold\n{second},silver\n");
        // Without a header the first line's texts still name the positions, and that line is data.
        Dictionary<string, string> mappings = new() { [first] = "Email", ["gold"] = "Email_Tag" };
        List<string> rows = [];
        ImporterFunctions importer = new(new Recorder());

        Assert.Equal(2, importer.PrepareTextFile(mappings, path, rows, false, CancellationToken.None));
        await importer.ImportToDbWithSemaphoreAsync(rows, "typed", CancellationToken.None, 2);

        Assert.Equal("gold", Read(first, "Email_Tag"));
        Assert.Equal("silver", Read(second, "Email_Tag"));
    }

    [Fact]
    public async Task CancellationEndsPreparationAndAPausedImport()
    {
        string email = $"cancel-{Guid.NewGuid():N}@example.com";
        string path = WriteFile($"Email\n{email}\n");
        Dictionary<string, string> mappings = new() { ["Email"] = "Email" };
        List<string> rows = [];
        Recorder recorder = new() { PauseImport = true };
        ImporterFunctions importer = new(recorder);
        using CancellationTokenSource cancelled = new();
        cancelled.Cancel();

        Assert.Throws<OperationCanceledException>(() => importer.PrepareTextFile(mappings, path, rows, true, cancelled.Token));
        importer.PrepareTextFile(mappings, path, rows, true, CancellationToken.None);

        using CancellationTokenSource stop = new(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => importer.ImportToDbWithSemaphoreAsync(rows, null, stop.Token, 2));
        Assert.Equal((0, 1), (recorder.Imported, recorder.Completed));
        Assert.Null(Read(email, "Email"));
    }
}
