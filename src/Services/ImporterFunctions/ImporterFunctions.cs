/*
 * Imports a CSV, text or Excel file into the address store for the importer's view model. The
 * Prepare methods turn each data row of the file into one JSON entry holding the row's values
 * under the database columns the user mapped; ImportToDbWithSemaphoreAsync writes those entries
 * through ManageDatabase, several at once, and reports its progress back through
 * IImporterServiceContract.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using ExcelDataReader;

namespace Email_Manager_Pro.Services.ImporterFunctions;

internal class ImporterFunctions
{
    private readonly IImporterServiceContract viewModel;

    public ImporterFunctions(IImporterServiceContract viewModel)
    {
        this.viewModel = viewModel;
        // .xls files keep their text in old code pages, which .NET reads only with this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// A stray quote inside a field is read as text rather than ending the whole file.
    /// </summary>
    public int PrepareTextFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken cancellationToken)
    {
        CsvConfiguration configuration = new(CultureInfo.InvariantCulture) { HasHeaderRecord = false, BadDataFound = null };
        using StreamReader reader = new(filePath);
        using CsvParser parser = new(reader, configuration);
        return PrepareRows(mappings, ReadRecords(parser), allEmailList, containHeader, cancellationToken);
    }

    /// <summary>
    /// Reads the first sheet without a header row, so its first line reaches PrepareRows as the
    /// text file's does. Lines whose cells are all empty are left out, as CsvHelper leaves out
    /// blank lines.
    /// </summary>
    public int PrepareExcelFile(Dictionary<string, string> mappings, string filePath, List<string> allEmailList, bool containHeader, CancellationToken cancellationToken)
    {
        using FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read);
        using IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);
        DataTable sheet = reader.AsDataSet(new ExcelDataSetConfiguration()).Tables[0];
        IEnumerable<string[]> lines = sheet.Rows.Cast<DataRow>()
            .Select(row => row.ItemArray.Select(value => Convert.ToString(value)).ToArray())
            .Where(line => line.Any(value => value != string.Empty));
        return PrepareRows(mappings, lines, allEmailList, containHeader, cancellationToken);
    }

    /// <summary>
    /// Each row is written on a pool thread of its own, at most maxConcurrency at a time; a failed
    /// write is logged and not counted. Cancellation stops new rows from starting and ends with
    /// OperationCanceledException once the rows under way have finished. OnImportCompleted is
    /// called in every case, after the last write.
    /// </summary>
    public async Task ImportToDbWithSemaphoreAsync(List<string> rows, string? tag, CancellationToken cancellationToken, int maxConcurrency)
    {
        using SemaphoreSlim semaphore = new(maxConcurrency);
        List<Task> writes = [];
        try
        {
            foreach (string row in rows)
            {
                while (viewModel.PauseImport)
                {
                    await Task.Delay(200, cancellationToken);
                }

                await semaphore.WaitAsync(cancellationToken);
                writes.Add(Task.Run(async () =>
                {
                    try
                    {
                        await ImportRowAsync(row, tag);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogError(ex);
                    }
                    finally
                    {
                        _ = semaphore.Release();
                    }
                }));
            }
        }
        finally
        {
            await Task.WhenAll(writes);
            viewModel.OnImportCompleted();
        }
    }

    private static IEnumerable<string[]> ReadRecords(CsvParser parser)
    {
        while (parser.Read())
        {
            yield return parser.Record;
        }
    }

    /// <summary>
    /// The mapping's keys are the texts of the file's first line, each standing for its position,
    /// so the first line fixes which position goes to which column; it is a data row as well
    /// unless containHeader is set. The view model hands in the same list on every run, so it is
    /// emptied first and then holds exactly the rows counted.
    /// </summary>
    private static int PrepareRows(Dictionary<string, string> mappings, IEnumerable<string[]> lines, List<string> allEmailList, bool containHeader, CancellationToken cancellationToken)
    {
        allEmailList.Clear();
        Dictionary<int, string>? columnsByPosition = null;
        foreach (string[] line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (columnsByPosition == null)
            {
                columnsByPosition = [];
                for (int position = 0; position < line.Length; position++)
                {
                    if (mappings.TryGetValue(line[position], out string? column))
                    {
                        columnsByPosition[position] = column;
                    }
                }

                if (containHeader)
                {
                    continue;
                }
            }

            // A short line simply lacks the columns it has no cells for.
            Dictionary<string, string> values = [];
            foreach ((int position, string column) in columnsByPosition)
            {
                if (position < line.Length)
                {
                    values[column] = line[position];
                }
            }

            allEmailList.Add(JsonSerializer.Serialize(values));
        }

        return allEmailList.Count;
    }

    /// <summary>
    /// The address goes to InsertOrUpdateEmail on its own, the rest of the row as its columns. The
    /// view model accepts the email column's name in any case, so it is looked up that way.
    /// </summary>
    private async Task ImportRowAsync(string row, string? tag)
    {
        Dictionary<string, string> values = JsonSerializer.Deserialize<Dictionary<string, string>>(row);
        string emailColumn = values.Keys.FirstOrDefault(key => key.Equals("Email", StringComparison.OrdinalIgnoreCase)) ?? "Email";
        _ = values.Remove(emailColumn, out string? email);
        email = email?.Trim();
        if (!EmailService.IsEmailValid(email))
        {
            viewModel.IncrementNumberOfBadEmails();
            return;
        }

        // A file column mapped to Email_Tag wins over the typed tag.
        if (!string.IsNullOrEmpty(tag) && !values.ContainsKey("Email_Tag"))
        {
            values["Email_Tag"] = tag;
        }

        if (await ManageDatabase.Instance.InsertOrUpdateEmail(email, values))
        {
            viewModel.UpdateNewEmail(email);
        }

        viewModel.IncrementNumberOfEmailImported();
    }
}
