/*
 * Reads and writes single string settings by key in the Default_Settings table of the settings
 * database, opening a new connection for each call. Failures are logged and turned into null or
 * false instead of exceptions.
 */
using Email_Manager_Pro.Services.GeneralFunctions;
using System;
using System.Data.SQLite;

namespace Email_Manager_Pro.Services.DatabaseFunctions
{
    internal static class UserSaveDataService
    {
        public static string? RetrieveUserData(string key)
        {
            try
            {
                using var connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
                connection.Open();

                using var command = new SQLiteCommand("SELECT value FROM Default_Settings WHERE key = @key", connection);
                command.Parameters.AddWithValue("@key", key);
                object? result = command.ExecuteScalar();
                // Returns null when no row matches, when the stored value is NULL, when the value
                // is not text, or on error, so the caller cannot tell these cases apart.
                return result is DBNull ? null : result as string;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return null;
            }
        }

        public static bool SaveUserData(string key, string? value)
        {
            try
            {
                using var connection = new SQLiteConnection(DatabaseConnection.SettingConnectionString);
                connection.Open();

                using var command = new SQLiteCommand(@"INSERT INTO Default_Settings (key, value) 
                                           VALUES (@key, @value) 
                                           ON CONFLICT(key) DO UPDATE SET value = excluded.value;", connection);
                // ON CONFLICT(key) needs key to be unique or the primary key in SQLite, and a null
                // value is stored as SQL NULL.
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value ?? (object)DBNull.Value);
                return command.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                return false;
            }
        }
    }
}
