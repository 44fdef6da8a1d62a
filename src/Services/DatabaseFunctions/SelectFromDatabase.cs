/*
 * Reads email rows from the numbered email_database_N.db shard files in the app data folder. The
 * static pager merges all shards in ascending Email_Id order. The instance queries run one
 * filtered command per shard in parallel, then merge, sort and trim the results.
 * GetWhereClauseExtension turns search rows into SQL text and stores their values in
 * searchParameters, which CreateSearchCommand copies into each shard's command.
 * ValidateExportRange fills the export range with defaults before any command is built.
 */
using Email_Manager_Pro.Models.ExporterModels;
using Email_Manager_Pro.Services.GeneralFunctions;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Email_Manager_Pro.Services.DatabaseFunctions
{
    internal class SelectFromDatabase
    {
        /// <summary>
        /// Holds the parameters added by GetWhereClauseExtension. Entries are never removed, and
        /// all of them are attached to every command CreateSearchCommand builds.
        /// </summary>
        private readonly ConcurrentBag<SQLiteParameter> searchParameters;

        public SelectFromDatabase(int exportAmount, int exportFrom, int exportTo)
        {
            searchParameters = [];
            ExportAmount = exportAmount;
            ExportFrom = exportFrom;
            ExportTo = exportTo;
        }

        public int ExportAmount { get; set; }
        public int ExportFrom { get; set; }
        public int ExportTo { get; set; }

        /// <summary>
        /// Returns page currentPage (counted from 1) of pageSize rows across all shards in
        /// ascending Email_Id order. It does a k-way merge: each shard keeps one open reader, and a
        /// priority queue keyed by each reader's current Email_Id always yields the shard whose
        /// next id is smallest.
        /// </summary>
        public static DataTable SelectEmailsForDatabase(int pageSize, int currentPage)
        {
            DataTable returnTable = new();
            PriorityQueue<(SQLiteDataReader reader, SQLiteConnection connection), int> readerQueue = new();
            List<SQLiteConnection> allConnections = [];
            // Each shard's reader and then its command, disposed in that order by the finally
            // block so that no statement keeps a shard file open.
            List<IDisposable> readersAndCommands = [];

            try
            {
                for (int i = 1; i <= StorageFolder.TotalDatabaseShard; i++)
                {
                    string shardPath = Path.Combine(StorageFolder.AppdataFolder, $"email_database_{i}.db");
                    if (!File.Exists(shardPath)) continue;

                    SQLiteConnection connection = new($"Data Source={shardPath};Version=3;");
                    connection.Open();
                    allConnections.Add(connection);

                    SQLiteCommand command = new("SELECT * FROM Email_Data ORDER BY Email_Id ASC", connection);
                    SQLiteDataReader reader = command.ExecuteReader();
                    readersAndCommands.Add(reader);
                    readersAndCommands.Add(command);
                    if (reader.HasRows)
                    {
                        // The column layout comes from the first shard that has rows, and rows
                        // from every shard are later copied into it by position.
                        if (returnTable.Columns.Count == 0)
                        {
                            for (int j = 0; j < reader.FieldCount; j++)
                                returnTable.Columns.Add(reader.GetName(j), reader.GetFieldType(j));
                        }

                        // Each reader is moved to its first row before it is enqueued, because the
                        // priority is read from the current row's Email_Id.
                        if (reader.Read()) readerQueue.Enqueue((reader, connection), reader.GetInt32(reader.GetOrdinal("Email_Id")));
                    }
                }

                // Example: page 3 with pageSize 50 gives skipRows 100, so the first 100 merged
                // rows are read and discarded and the next 50 are kept.
                int skipRows = (currentPage - 1) * pageSize;
                int currentRow = 0;
                int rowsAdded = 0;

                // Stops when the page is full or every shard is used up. A pageSize of 0 or less
                // returns a table with columns but no rows.
                while (readerQueue.Count > 0 && rowsAdded < pageSize)
                {
                    var (reader, conn) = readerQueue.Dequeue();
                    int currentEmailId = reader.GetInt32(reader.GetOrdinal("Email_Id"));

                    if (currentRow < skipRows) { currentRow++; }
                    else
                    {
                        DataRow dataRow = returnTable.NewRow();
                        for (int i = 0; i < reader.FieldCount; i++) dataRow[i] = reader[i];
                        returnTable.Rows.Add(dataRow);
                        rowsAdded++;
                    }

                    // After a row is consumed, its reader moves on and is queued again under its
                    // new id. A shard with no rows left is closed at once and dropped from
                    // allConnections, so the finally block only closes connections that are still
                    // open.
                    if (reader.Read())  readerQueue.Enqueue((reader, conn), reader.GetInt32(reader.GetOrdinal("Email_Id")));
                    else
                    {
                        reader.Close();
                        conn.Close();
                        allConnections.Remove(conn);
                    }
                }
                // The finally block still runs after this return and closes the connections of
                // shards that were not read to the end.
                return returnTable;
            }
            catch (Exception ex) { ErrorLogger.LogError(ex); }
            finally
            {
                foreach (IDisposable item in readersAndCommands) item.Dispose();
                foreach (SQLiteConnection conn in allConnections)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            return returnTable;
        }

        /// <summary>
        /// Returns the rows matching genericSearches whose Email_Id lies between ExportFrom and
        /// ExportTo, gathered from every shard, ordered by Email_Id, capped at ExportAmount rows
        /// and without the Email_Id column. On failure the error is logged and the table built so
        /// far, possibly empty, is returned.
        /// </summary>
        public DataTable SelectData(ObservableCollection<SearchModel> genericSearches)
        {
            DataTable finalTable = new();
            try
            {
                string whereClauseExtension = GetWhereClauseExtension(genericSearches);
                ValidateExportRange();

                var shardResults = new ConcurrentBag<DataTable>();

                // Each shard opens its own connection and command inside the loop body because
                // shards are queried at the same time. Results are collected in a thread-safe bag
                // whose order is not fixed.
                Parallel.For(1, StorageFolder.TotalDatabaseShard + 1, (i) =>
                {
                    string shardPath = Path.Combine(StorageFolder.AppdataFolder, $"email_database_{i}.db");
                    if (!File.Exists(shardPath)) return;

                    using var connection = new SQLiteConnection($"Data Source={shardPath};Version=3;");
                    connection.Open();

                    using var command = CreateSearchCommand(connection, whereClauseExtension);

                    using var adapter = new SQLiteDataAdapter(command);
                    var shardTable = new DataTable();
                    adapter.Fill(shardTable);

                    if (shardTable.Rows.Count > 0) shardResults.Add(shardTable);
                });

                if (shardResults.Any())
                {
                    // Clone copies only the schema of one shard's table, and Merge then adds every
                    // shard's rows, including that first shard's.
                    finalTable = shardResults.First().Clone();
                    foreach (var shardTable in shardResults)
                    {
                        finalTable.Merge(shardTable);
                    }

                    // The bag hands tables back in no set order, so the merged rows are sorted
                    // again by Email_Id through the default view and copied into a new table.
                    finalTable.DefaultView.Sort = "Email_Id ASC";
                    finalTable = finalTable.DefaultView.ToTable();

                    // Keeps the first ExportAmount rows in Email_Id order. For example, 1200
                    // matching rows with ExportAmount 1000 keep the 1000 rows with the lowest ids.
                    if (ExportAmount > 0 && finalTable.Rows.Count > ExportAmount)
                        finalTable = finalTable.AsEnumerable().Take(ExportAmount).CopyToDataTable();
                }

                if (finalTable.Columns.Contains("Email_Id"))
                    finalTable.Columns.Remove("Email_Id");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

            return finalTable;
        }

        /// <summary>
        /// Follows the same flow as SelectData. When selectSortedEmail is false, it also limits the
        /// results to rows whose Sorter_Provider is NULL or empty.
        /// </summary>
        public DataTable SelectDataSorter(ObservableCollection<SearchModel> genericSearches, bool selectSortedEmail)
        {
            DataTable finalTable = new();
            try
            {
                string whereClauseExtension = GetWhereClauseExtension(genericSearches);
                if (!selectSortedEmail)
                    whereClauseExtension += " AND (Sorter_Provider IS NULL OR Sorter_Provider = '')";
                ValidateExportRange();

                var shardResults = new ConcurrentBag<DataTable>();
                Parallel.For(1, StorageFolder.TotalDatabaseShard + 1, (i) =>
                {
                    string shardPath = Path.Combine(StorageFolder.AppdataFolder, $"email_database_{i}.db");
                    if (!File.Exists(shardPath)) return;

                    using var connection = new SQLiteConnection($"Data Source={shardPath};Version=3;");
                    connection.Open();

                    using var command = CreateSearchCommand(connection, whereClauseExtension);

                    using var adapter = new SQLiteDataAdapter(command);
                    var shardTable = new DataTable();
                    adapter.Fill(shardTable);

                    if (shardTable.Rows.Count > 0) shardResults.Add(shardTable);
                });

                if (shardResults.Any())
                {
                    finalTable = shardResults.First().Clone();
                    foreach (var shardTable in shardResults)
                    {
                        finalTable.Merge(shardTable);
                    }

                    finalTable.DefaultView.Sort = "Email_Id ASC";
                    finalTable = finalTable.DefaultView.ToTable();

                    if (ExportAmount > 0 && finalTable.Rows.Count > ExportAmount)
                        finalTable = finalTable.AsEnumerable().Take(ExportAmount).CopyToDataTable();
                }

                if (finalTable.Columns.Contains("Email_Id"))
                    finalTable.Columns.Remove("Email_Id");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

            return finalTable;
        }

        /// <summary>
        /// Follows the same flow as SelectData. When selectVerifiedEmail is false, only rows whose
        /// Verifier_Code is NULL or empty are returned.
        /// </summary>
        public DataTable SelectDataVerifier(ObservableCollection<SearchModel> genericSearches, bool selectVerifiedEmail)
        {
            DataTable finalTable = new();
            try
            {
                string whereClauseExtension = GetWhereClauseExtension(genericSearches);
                if (!selectVerifiedEmail)
                    whereClauseExtension += " AND (Verifier_Code IS NULL OR Verifier_Code = '')";
                ValidateExportRange();

                var shardResults = new ConcurrentBag<DataTable>();
                Parallel.For(1, StorageFolder.TotalDatabaseShard + 1, (i) =>
                {
                    string shardPath = Path.Combine(StorageFolder.AppdataFolder, $"email_database_{i}.db");
                    if (!File.Exists(shardPath)) return;

                    using var connection = new SQLiteConnection($"Data Source={shardPath};Version=3;");
                    connection.Open();

                    using var command = CreateSearchCommand(connection, whereClauseExtension);

                    using var adapter = new SQLiteDataAdapter(command);
                    var shardTable = new DataTable();
                    adapter.Fill(shardTable);

                    if (shardTable.Rows.Count > 0) shardResults.Add(shardTable);
                });

                if (shardResults.Any())
                {
                    finalTable = shardResults.First().Clone();
                    foreach (var shardTable in shardResults)
                    {
                        finalTable.Merge(shardTable);
                    }

                    finalTable.DefaultView.Sort = "Email_Id ASC";
                    finalTable = finalTable.DefaultView.ToTable();

                    if (ExportAmount > 0 && finalTable.Rows.Count > ExportAmount)
                        finalTable = finalTable.AsEnumerable().Take(ExportAmount).CopyToDataTable();
                }

                if (finalTable.Columns.Contains("Email_Id")) 
                    finalTable.Columns.Remove("Email_Id");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }

            return finalTable;
        }

        /// <summary>
        /// Replaces values of 0 or less with defaults: ExportAmount and ExportTo become
        /// ManageDatabase.GetRowCountOfTable(), and ExportFrom becomes 1. It writes the properties
        /// themselves, so the defaults stay for later calls on the same instance. For example, 0
        /// and 0 become the range 1 to the row count.
        /// </summary>
        private void ValidateExportRange()
        {
            if (ExportAmount <= 0) ExportAmount = ManageDatabase.GetRowCountOfTable();
            if (ExportFrom <= 0) ExportFrom = 1;
            if (ExportTo <= 0) ExportTo = ManageDatabase.GetRowCountOfTable();
        }

        private SQLiteCommand CreateSearchCommand(SQLiteConnection connection, string whereClause)
        {
            SQLiteCommand sqliteCommand = new(BuildCommandText(whereClause), connection);
            sqliteCommand.Parameters.AddWithValue("@ExportFrom", ExportFrom);
            sqliteCommand.Parameters.AddWithValue("@ExportTo", ExportTo);
            foreach (SQLiteParameter param in searchParameters)
                sqliteCommand.Parameters.Add(param.Clone());
            return sqliteCommand;
        }

        private string BuildCommandText(string whereClause)
        {
            // WHERE 1=1 lets every appended condition start with AND, even when the search clause
            // is empty.
            StringBuilder commandBuilder = new("SELECT * \r\nFROM Email_Data \r\nWHERE 1=1");

            commandBuilder.Append(whereClause);
            // BETWEEN includes both ends, so ExportFrom 1 and ExportTo 500 select Email_Id 1
            // through 500 in each shard.
            commandBuilder.Append(" AND Email_Id BETWEEN @ExportFrom AND @ExportTo ");
            commandBuilder.Append(" ORDER BY Email_Id ASC");

            return commandBuilder.ToString();
        }

        public string GetWhereClauseExtension(ObservableCollection<SearchModel> genericSearches)
        {
            StringBuilder whereClauseExtension = new();

            try
            {
                foreach (SearchModel se in genericSearches)
                {
                    // The column name is written straight into the SQL text, so only names made of
                    // letters, digits and underscores are accepted. Any other search row is
                    // skipped without a message.
                    if (!string.IsNullOrEmpty(se.ColumnName) && Regex.IsMatch(se.ColumnName, "^[A-Za-z0-9_]+$"))
                    {
                        // Only the exact text "Do" gives like; any other value, including null,
                        // gives not like.
                        string likeKeyword = se.DoOrDoNot == "Do" ? "like" : "not like";
                        // Names come from the bag's current size, so the first condition uses
                        // @SearchValue0 and the next @SearchValue1. An action type other than the
                        // three below adds neither text nor a parameter.
                        string parameterName = $"@SearchValue{searchParameters.Count}";
                        switch (se.ActionType)
                        {
                            case "Start With":
                                whereClauseExtension.Append($" AND Email_Data.{se.ColumnName} {likeKeyword} {parameterName}");
                                // Example: column Email, "Do", "Start With" and value abc append "
                                // AND Email_Data.Email like @SearchValue0" with the parameter
                                // value abc%.
                                searchParameters.Add(new SQLiteParameter(parameterName, $"{se.SearchValue}%"));
                                break;
                            case "End With":
                                whereClauseExtension.Append($" AND Email_Data.{se.ColumnName} {likeKeyword} {parameterName}");
                                searchParameters.Add(new SQLiteParameter(parameterName, $"%{se.SearchValue}"));
                                break;
                            case "Contain":
                                whereClauseExtension.Append($" AND Email_Data.{se.ColumnName} {likeKeyword} {parameterName}");
                                searchParameters.Add(new SQLiteParameter(parameterName, $"%{se.SearchValue}%"));
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the conditions built so far are still returned, and the parameters
                // already added stay in searchParameters.
                ErrorLogger.LogError(ex);
            }

            return whereClauseExtension.ToString();
        }
    }
}
