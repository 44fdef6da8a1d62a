/*
 * Asks the user for files and folders through the system dialogs, and exports a table as a CSV or
 * TXT file with a header row. Each selector returns the chosen path, or an empty string when the
 * user cancels.
 */
using System.Data;
using System.Globalization;
using CsvHelper;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public class FileAndFolderService
{
    public string CsvAndTxtFileSelector() => SelectFile("CSV and TXT files (*.csv;*.txt)|*.csv;*.txt");

    public string AllFileSelector() =>
        SelectFile("CSV, TXT and Excel files (*.csv;*.txt;*.xlsx;*.xlsm;*.xlsb;*.xls)|*.csv;*.txt;*.xlsx;*.xlsm;*.xlsb;*.xls|All files (*.*)|*.*");

    public string AllFolderSelector()
    {
        var dialog = new VistaFolderBrowserDialog();
        return dialog.ShowDialog() == true ? dialog.SelectedPath : string.Empty;
    }

    /// <summary>
    /// Asks where to save, then writes the column names and every row, quoting fields as CSV
    /// needs. Nothing is written when the user cancels. A file that cannot be written is reported
    /// to the user here, because the screens start the export without awaiting it.
    /// </summary>
    public static async Task ExportDataTable(DataTable dataTable)
    {
        var dialog = new VistaSaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
            Title = "Export"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            await using var writer = new StreamWriter(dialog.FileName);
            await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture);
            foreach (DataColumn column in dataTable.Columns) csv.WriteField(column.ColumnName);
            await csv.NextRecordAsync();
            foreach (DataRow row in dataTable.Rows)
            {
                foreach (var value in row.ItemArray) csv.WriteField(value?.ToString());
                await csv.NextRecordAsync();
            }
        }
        catch (Exception ex)
        {
            _ = ErrorLogger.KnownErrorAndLogError("An error occurred while exporting the file", ex);
        }
    }

    private static string SelectFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
    }
}
