/*
 * Holds the connection strings of the domain and settings databases, which
 * CreateDatabase.InitializeDatabase sets and the database managers read.
 */
namespace Email_Manager_Pro.Services.GeneralFunctions;

public static class DatabaseConnection
{
    public static string DomainConnectionString { get; set; }
    public static string SettingConnectionString { get; set; }
}
