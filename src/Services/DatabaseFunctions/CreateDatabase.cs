/*
 * Prepares the SQLite files in the app data folder: a set of numbered email shard databases, a
 * domain database and a settings database, each created if missing and given its table.
 * InitializeDatabase must run first, because it stores the domain and settings connection strings
 * that the table builders here and DomainDatabaseManager read. GetShardDatabaseName maps an
 * address to one of the shard files that the loop creates, so both must agree on the 1-based file
 * naming. Every step logs an error and rethrows it, so a failed setup reaches the caller.
 */
using Email_Manager_Pro.Services.GeneralFunctions;
using System.Data.SQLite;
using static Email_Manager_Pro.Services.GeneralFunctions.StorageFolder;

namespace Email_Manager_Pro.Services.DatabaseFunctions;

internal static class CreateDatabase
{
    public static void InitializeDatabase()
    {
        try
        {
            // With no app data folder nothing is created and the connection strings are left
            // unset, so later database calls have nothing to connect to.
            if (AppdataFolder == null) return;

            // Define database file paths
            var domainDatabasePath = Path.Combine(AppdataFolder, "domain_database.db");
            var defaultDatabasePath = Path.Combine(AppdataFolder, "default_database.db");

            // Ensure database files exist
            if (!File.Exists(domainDatabasePath))
                SQLiteConnection.CreateFile(domainDatabasePath);

            if (!File.Exists(defaultDatabasePath))
                SQLiteConnection.CreateFile(defaultDatabasePath);

            // Build connection strings
            DatabaseConnection.DomainConnectionString = $"Data Source={domainDatabasePath};Version=3;Pooling=True;";
            // These must be assigned before CreateDomainDatabase and CreateSettingDatabase run,
            // since those methods open connections from these properties.
            DatabaseConnection.SettingConnectionString = $"Data Source={defaultDatabasePath};Version=3;Pooling=True;";

            // Loop to create each shard database
            for (var shardIndex = 1; shardIndex <= TotalDatabaseShard; shardIndex++)
                CreateShardDatabase($"email_database_{shardIndex}.db");

            // Create Domain and Settings databases
            CreateDomainDatabase();
            CreateSettingDatabase();

            // Configure database properties (e.g., synchronous mode, journal mode)
            ConfigureDatabaseSettings(DatabaseConnection.DomainConnectionString);
            // Runs after the tables are built, and once more for each shard inside
            // CreateShardDatabase.
            ConfigureDatabaseSettings(DatabaseConnection.SettingConnectionString);
        }

        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            throw;
        }
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS makes this safe to rerun on an existing shard. Because Email is
    /// UNIQUE, inserting the same address twice into one shard fails.
    /// </summary>
    private static void CreateEmailTable(string emailConnectionString)
    {
        try
        {
            using var connection = new SQLiteConnection(emailConnectionString);
            connection.Open();

            // Create table for email
            using var command = new SQLiteCommand(connection);
            command.CommandText = @"
            CREATE TABLE IF NOT EXISTS Email_Data (
                Email_Id INTEGER primary key,
                Email TEXT NOT NULL UNIQUE,                          
                Email_Tag TEXT,
                Email_DateAdded DATE,
                Extractor_Type INTEGER,
                Extractor_Url TEXT,
                Extractor_Country TEXT,
                Extractor_Keyword TEXT,
                Extractor_SearchEngine INTEGER,
                Extractor_Depth INTEGER,
                Extractor_Date DATE,
                Verifier_Code INTEGER,
                Verifier_Validity TEXT,
                Verifier_Server TEXT,
                Verifier_Responses TEXT,
                Verifier_Date DATE,
                Sorter_Provider TEXT,
                Sorter_Software TEXT,
                Sorter_Date DATE
            );
            CREATE INDEX IF NOT EXISTS idx_email ON Email_Data (Email);";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            throw;
        }
    }

    private static void CreateDomainDatabase()
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.DomainConnectionString);
            connection.Open();

            // Create table for DomainStorage
            using var command = new SQLiteCommand(connection);
            // The UNIQUE constraint on Domain keeps at most one row per domain, which the reads
            // and upserts in DomainDatabaseManager rely on.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS DomainStorage (
                    Domain_Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Domain TEXT UNIQUE, 
                    Sorter_Provider TEXT, 
                    Sorter_Software TEXT, 
                    Verifier_Code INTEGER, 
                    Verifier_Server TEXT, 
                    Verifier_Date DATE
                );";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            throw;
        }
    }

    private static void CreateSettingDatabase()
    {
        try
        {
            using var connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
            connection.Open();

            // Create table for Default_Settings
            using var command = new SQLiteCommand(connection);
            // The UNIQUE constraint on key allows one stored value per setting name.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Default_Settings (
                    key TEXT UNIQUE,
                    value TEXT
                );";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            throw;

        }
    }

    /// <summary>
    /// WAL journal mode is recorded in the database file itself, so later connections to the same
    /// file keep it.
    /// </summary>
    private static void ConfigureDatabaseSettings(string connectionString)
    {
        try
        {
            using var connection = new SQLiteConnection(connectionString);
            connection.Open();
            using var command = new SQLiteCommand(connection);
            command.CommandText = @"
                 PRAGMA journal_mode=WAL;
                 PRAGMA synchronous=NORMAL;";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
            throw;
        }
    }

    /// <summary>
    /// Hashes the exact address text, so addresses that differ only in case or whitespace can land
    /// in different shards. For example, a hash value of 1234 with TotalDatabaseShard of 4 gives
    /// 1234 % 4 = 2, which returns email_database_3.db.
    /// </summary>
    internal static string GetShardDatabaseName(string email)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hashBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(email));
        // Reads the first four hash bytes as an int in the platform's byte order, then takes the
        // absolute value so the remainder below is never negative.
        var hashValue = Math.Abs(BitConverter.ToInt32(hashBytes, 0));
        var shardIndex = hashValue % TotalDatabaseShard;

        // The + 1 turns the 0-based remainder into the 1-based names that InitializeDatabase
        // creates.
        return $"email_database_{shardIndex + 1}.db";
    }

    /// <summary>
    /// Creates the file if it is missing and builds its table. Calling it again for an existing
    /// shard changes nothing.
    /// </summary>
    internal static void CreateShardDatabase(string databaseName)
    {
        if (AppdataFolder == null) return;
        var shardDatabasePath = Path.Combine(AppdataFolder, databaseName);

        // Ensure the database file exists
        if (!File.Exists(shardDatabasePath))
            SQLiteConnection.CreateFile(shardDatabasePath);

        var shardConnectionString = $"Data Source={shardDatabasePath};Version=3;Pooling=True;";

        // Create the email table and configure database settings
        CreateEmailTable(shardConnectionString);
        ConfigureDatabaseSettings(shardConnectionString);
    }
}
