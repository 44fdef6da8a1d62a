/*
 * Reads and writes one row per mail domain in the DomainStorage table, through the connection
 * string that CreateDatabase.InitializeDatabase sets. The sorter pair (provider, software) and the
 * verifier pair (code, server, date) are stored in the same row but written independently, so each
 * upsert leaves the other pair's columns untouched. Every method catches and logs its own errors.
 * The reads then return defaults, and the writes simply do nothing.
 */
using Email_Manager_Pro.Services.GeneralFunctions;
using System.Data.SQLite;

namespace Email_Manager_Pro.Services.DatabaseFunctions;

internal class DomainDatabaseManager
{
    public static (string Provider, string Software) GetDomainDetailsSorter(string domain)
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(connection)
            {
                CommandText = "SELECT Sorter_Provider, Sorter_Software FROM DomainStorage WHERE Domain = @Domain"
            };
            command.Parameters.AddWithValue("@Domain", domain);
            using var reader = command.ExecuteReader();

            // Only the first row is read. The UNIQUE constraint on Domain allows at most one, and
            // the comparison uses SQLite's default case-sensitive matching.
            if (reader.Read())
            {
                var provider = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                var software = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                return (provider, software);
            }
        } catch (Exception ex) { ErrorLogger.LogError(ex); }
        // An unknown domain, NULL columns and a failed query all give the same empty pair, so
        // callers cannot tell them apart.
        return (string.Empty, string.Empty);
    }

    public static (int Code, string Server) GetDomainDetailsVerifier(string domain)
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(connection)
            {
                CommandText = "SELECT Verifier_Code, Verifier_Server FROM DomainStorage WHERE Domain = @Domain"
            };
            command.Parameters.AddWithValue("@Domain", domain);
            using var reader = command.ExecuteReader();

            if (reader.Read())
            {
                // A row first created by the sorter upsert has a NULL code and server, so it reads
                // back as (0, empty).
                var code = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                var server = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                return (code, server);
            }
        } catch (Exception ex) { ErrorLogger.LogError(ex); }
        return (0, string.Empty);
    }

    public static void AddOrUpdateDomainDetailsSorter(string domainName, string provider, string software)
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();
            // The transaction makes the update and the possible insert a single unit. If an
            // exception skips Commit, disposing the transaction rolls back any partial write.
            using var transaction = connection.BeginTransaction();
            
            using var updateCommand = new SQLiteCommand(connection)
            {
                CommandText = "UPDATE DomainStorage SET Sorter_Provider = @Provider, Sorter_Software = @Software WHERE Domain = @Domain"
            };
            updateCommand.Parameters.AddWithValue("@Domain", domainName);
            updateCommand.Parameters.AddWithValue("@Provider", provider);
            updateCommand.Parameters.AddWithValue("@Software", software);
            
            var rowsAffected = updateCommand.ExecuteNonQuery();
            
            // Zero affected rows means no row exists for this domain yet. The insert reuses the
            // three parameters already bound to the command.
            if (rowsAffected == 0)
            {
                // A row inserted here has NULL verifier columns until
                // AddOrUpdateDomainDetailsVerifier fills them.
                updateCommand.CommandText = "INSERT INTO DomainStorage (Domain, Sorter_Provider, Sorter_Software) VALUES (@Domain, @Provider, @Software)";
                updateCommand.ExecuteNonQuery();
            }
            transaction.Commit();
        } catch (Exception ex) { ErrorLogger.LogError(ex); }
    }

    public static void AddOrUpdateDomainDetailsVerifier(string domainName, int verifierCode, string verifierServer)
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            
            using var updateCommand = new SQLiteCommand(connection)
            {
                CommandText = "UPDATE DomainStorage SET Verifier_Code = @VerifierCode, Verifier_Server = @VerifierServer, Verifier_Date = datetime('now') WHERE Domain = @Domain"
            };
            updateCommand.Parameters.AddWithValue("@Domain", domainName);
            updateCommand.Parameters.AddWithValue("@VerifierCode", verifierCode);
            updateCommand.Parameters.AddWithValue("@VerifierServer", verifierServer);
            
            // Each successful verifier write restamps Verifier_Date with SQLite's current UTC
            // time, whether it updates or inserts.
            var rowsAffected = updateCommand.ExecuteNonQuery();
            
            if (rowsAffected == 0)
            {
                // A row inserted here has NULL sorter columns, which GetDomainDetailsSorter reads
                // back as empty strings.
                updateCommand.CommandText = "INSERT INTO DomainStorage (Domain, Verifier_Code, Verifier_Server, Verifier_Date) VALUES (@Domain, @VerifierCode, @VerifierServer, datetime('now'))";
                updateCommand.ExecuteNonQuery();
            }
            transaction.Commit();
        } catch (Exception ex) { ErrorLogger.LogError(ex); }
    }
}
