/*
 * Stand-in for the ExcelDataReader.DataSet package, which NuGet does not serve: AsDataSet reads
 * every sheet of an ExcelDataReader into a DataTable of its own, taking the column names from the
 * first row when the table configuration asks for a header row.
 */
using System.Data;

namespace ExcelDataReader;

public class ExcelDataTableConfiguration
{
    public bool UseHeaderRow { get; set; }
}

public class ExcelDataSetConfiguration
{
    public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; } =
        _ => new ExcelDataTableConfiguration();
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
    {
        var dataSet = new DataSet();
        do
        {
            var tableConfiguration = configuration.ConfigureDataTable(reader);
            var table = new DataTable(reader.Name);
            var first = true;
            while (reader.Read())
            {
                if (first)
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // A blank or repeated header cell gets the positional name, as a sheet
                        // without a header row does.
                        var name = tableConfiguration.UseHeaderRow ? Convert.ToString(reader.GetValue(i)) : null;
                        if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = $"Column{i}";
                        table.Columns.Add(name, typeof(object));
                    }
                    first = false;
                    if (tableConfiguration.UseHeaderRow) continue;
                }

                var values = new object[table.Columns.Count];
                for (var i = 0; i < values.Length && i < reader.FieldCount; i++)
                    values[i] = reader.GetValue(i) ?? DBNull.Value;
                table.Rows.Add(values);
            }
            dataSet.Tables.Add(table);
        } while (reader.NextResult());

        return dataSet;
    }
}
