/*
 * Records a provider sort result for one address in the database reached through
 * DatabaseConnection.DomainConnectionString. It updates the existing row for that address or
 * inserts a new one. Errors are not caught here and reach the caller.
 */
using Email_Manager_Pro.Services.GeneralFunctions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Email_Manager_Pro.Services.DatabaseFunctions
{
    internal class SorterDatabaseManager
    {
        public static void InsertIntoProviderSorterData(string email, string? provider = null, string? software = null)
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();

            using var checkCommand = new SQLiteCommand("SELECT COUNT(1) FROM Email_Data WHERE Email = @Email", connection);
            checkCommand.Parameters.AddWithValue("@Email", email);

            // COUNT(1) comes back as a long. Any count above 0 means a row for this address
            // exists, and every matching row is updated.
            long count = (long)checkCommand.ExecuteScalar();

            if (count > 0)
            {
                var setClauses = new List<string>();
                // In an update, a null argument leaves that column unchanged, while Sorter_Date is
                // always stamped. For example, a provider with a null software gives SET
                // Sorter_Provider = @Sorter_Provider, Sorter_Date = datetime('now').
                if (provider != null) setClauses.Add("Sorter_Provider = @Sorter_Provider");
                if (software != null) setClauses.Add("Sorter_Software = @Sorter_Software");
                // datetime('now') is SQLite's current UTC time as text.
                setClauses.Add("Sorter_Date = datetime('now')");

                string updateQuery = $"UPDATE Email_Data SET {string.Join(", ", setClauses)} WHERE Email = @Email";

                using var updateCommand = new SQLiteCommand(updateQuery, connection);
                updateCommand.Parameters.AddWithValue("@Email", email);
                if (provider != null) updateCommand.Parameters.AddWithValue("@Sorter_Provider", provider);
                if (software != null) updateCommand.Parameters.AddWithValue("@Sorter_Software", software);
                updateCommand.ExecuteNonQuery();
            }
            else
            {
                var insertColumns = new List<string> { "Email", "Sorter_Provider", "Sorter_Software", "Sorter_Date" };
                var insertParams = new List<string> { "@Email", "@Sorter_Provider", "@Sorter_Software", "datetime('now')" };

                string insertQuery = $"INSERT INTO Email_Data ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertParams)})";

                using var insertCommand = new SQLiteCommand(insertQuery, connection);
                insertCommand.Parameters.AddWithValue("@Email", email);
                // In an insert, both sorter columns are always listed, so a null argument is
                // stored as SQL NULL.
                insertCommand.Parameters.AddWithValue("@Sorter_Provider", provider ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@Sorter_Software", software ?? (object)DBNull.Value);
                insertCommand.ExecuteNonQuery();
            }
        }
    }
}
