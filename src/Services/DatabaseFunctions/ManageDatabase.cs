/*
 * Writes and describes the address store: the Email_Data table spread over the shard files that
 * CreateDatabase makes, an address always living in the shard GetShardDatabaseName names.
 * InsertOrUpdateEmail writes given columns into an address's row, adding the row when the address
 * is new; InsertNewEmailOnly adds an address only when it is new. Column names are written into
 * the SQL text, so only names the table's own schema holds are accepted; values always go in as
 * parameters.
 */
using System.Data.SQLite;
using System.Text.RegularExpressions;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.Services.DatabaseFunctions;

internal class ManageDatabase
{
    public static ManageDatabase Instance { get; } = new();

    /// <summary>
    /// Returns true when the address was new and its row was inserted with Email_DateAdded. A
    /// sorter or verifier column also stamps that part's date column (Sorter_Date, Verifier_Date).
    /// </summary>
    public async Task<bool> InsertOrUpdateEmail(string email, Dictionary<string, string> columnsValues)
    {
        var columns = CheckedColumns(columnsValues.Keys);
        var stamps = new[] { "Sorter", "Verifier" }
            .Where(part => columns.Any(column => column.StartsWith(part + "_")))
            .Select(part => part + "_Date")
            .ToList();

        using var connection = OpenShard(email);
        if (InsertIfNew(connection, email, columns, columnsValues, stamps.Prepend("Email_DateAdded")) > 0) return true;

        if (columns.Count == 0) return false;
        var setClauses = columns.Select((column, i) => $"{column} = @Value{i}")
            .Concat(stamps.Select(stamp => $"{stamp} = datetime('now')"));
        using var updateCommand = new SQLiteCommand(
            $"UPDATE Email_Data SET {string.Join(", ", setClauses)} WHERE Email = @Email", connection);
        AddParameters(updateCommand, email, columns, columnsValues);
        await updateCommand.ExecuteNonQueryAsync();
        return false;
    }

    /// <summary>
    /// Adds the address with its columns, Email_DateAdded and Extractor_Date when its shard does
    /// not hold it yet; an existing row is left as it is.
    /// </summary>
    public void InsertNewEmailOnly(string email, Dictionary<string, string> columnsValues)
    {
        var columns = CheckedColumns(columnsValues.Keys);
        using var connection = OpenShard(email);
        InsertIfNew(connection, email, columns, columnsValues, ["Email_DateAdded", "Extractor_Date"]);
    }

    /// <summary>
    /// How many addresses all shards hold together.
    /// </summary>
    public static int GetRowCountOfTable()
    {
        var total = 0;
        try
        {
            foreach (var connectionString in ShardConnectionStrings())
            {
                using var connection = new SQLiteConnection(connectionString);
                connection.Open();
                using var command = new SQLiteCommand("SELECT COUNT(*) FROM Email_Data", connection);
                total += Convert.ToInt32(command.ExecuteScalar());
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
        return total;
    }

    /// <summary>
    /// The Email_Data column names in table order, read from the first shard; every shard has the
    /// same columns.
    /// </summary>
    public static List<string> GetTableSchemaToList(bool ignoreId)
    {
        List<string> columns = [];
        try
        {
            using var connection = new SQLiteConnection(ShardConnectionString("email_database_1.db"));
            connection.Open();
            using var command = new SQLiteCommand("PRAGMA table_info(Email_Data)", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var name = reader.GetString(reader.GetOrdinal("name"));
                if (!(ignoreId && name == "Email_Id")) columns.Add(name);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
        return columns;
    }

    /// <summary>
    /// Adds a TEXT column to Email_Data in every shard. A name that is not letters, digits and
    /// underscores, or that the table has already (SQLite ignores case in column names), is
    /// refused with a message.
    /// </summary>
    public static async Task CreateColumn(string columnName)
    {
        if (!Regex.IsMatch(columnName ?? string.Empty, "^[A-Za-z0-9_]+$"))
        {
            CustomDialogService.ShowMessage("A column name may hold only letters, digits and underscores.");
            return;
        }
        if (GetTableSchemaToList(false).Contains(columnName, StringComparer.OrdinalIgnoreCase))
        {
            CustomDialogService.ShowMessage($"The column {columnName} exists already.");
            return;
        }

        try
        {
            foreach (var connectionString in ShardConnectionStrings())
            {
                using var connection = new SQLiteConnection(connectionString);
                connection.Open();
                using var command = new SQLiteCommand($"ALTER TABLE Email_Data ADD COLUMN {columnName} TEXT", connection);
                await command.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    /// <summary>
    /// Throws for a name the table does not hold, before any of them reaches SQL text.
    /// </summary>
    private static List<string> CheckedColumns(IEnumerable<string> names)
    {
        var schema = GetTableSchemaToList(true);
        var columns = names.ToList();
        var unknown = columns.FirstOrDefault(name => !schema.Contains(name));
        if (unknown != null) throw new ArgumentException($"Email_Data has no column {unknown}.");
        return columns;
    }

    /// <summary>
    /// Inserts the address with its columns, the date columns stamped now, unless its shard holds
    /// it already; returns how many rows were inserted (1 or 0).
    /// </summary>
    private static int InsertIfNew(SQLiteConnection connection, string email, List<string> columns,
        Dictionary<string, string> columnsValues, IEnumerable<string> dateColumns)
    {
        var dates = dateColumns.ToList();
        var insertColumns = columns.Prepend("Email").Concat(dates);
        var insertValues = columns.Select((_, i) => $"@Value{i}").Prepend("@Email")
            .Concat(dates.Select(_ => "datetime('now')"));
        using var command = new SQLiteCommand(
            $"INSERT INTO Email_Data ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)}) " +
            "ON CONFLICT(Email) DO NOTHING", connection);
        AddParameters(command, email, columns, columnsValues);
        return command.ExecuteNonQuery();
    }

    private static void AddParameters(SQLiteCommand command, string email, List<string> columns,
        Dictionary<string, string> columnsValues)
    {
        command.Parameters.AddWithValue("@Email", email);
        for (var i = 0; i < columns.Count; i++)
            command.Parameters.AddWithValue($"@Value{i}", (object)columnsValues[columns[i]] ?? DBNull.Value);
    }

    private static SQLiteConnection OpenShard(string email)
    {
        var connection = new SQLiteConnection(ShardConnectionString(CreateDatabase.GetShardDatabaseName(email)));
        connection.Open();
        return connection;
    }

    private static string ShardConnectionString(string databaseName) =>
        $"Data Source={Path.Combine(StorageFolder.AppdataFolder, databaseName)};Version=3;Pooling=True;";

    /// <summary>
    /// The shards that exist on disk, so a missing file is skipped rather than created empty.
    /// </summary>
    private static IEnumerable<string> ShardConnectionStrings() =>
        Enumerable.Range(1, StorageFolder.TotalDatabaseShard)
            .Select(i => $"email_database_{i}.db")
            .Where(name => File.Exists(Path.Combine(StorageFolder.AppdataFolder, name)))
            .Select(ShardConnectionString);
}
