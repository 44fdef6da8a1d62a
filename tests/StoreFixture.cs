/*
 * Points the program's data folder at a new temporary folder and prepares the address store in
 * it once for the whole run. The data folder and connection strings are static, so every test
 * class joins the one "Store" collection and the tests run one at a time.
 */
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Email_Manager_Pro.Tests;

public sealed class StoreFixture : IDisposable
{
    public StoreFixture()
    {
        StorageFolder.AppdataFolder = Directory.CreateTempSubdirectory("store-").FullName;
        CreateDatabase.InitializeDatabase();
    }

    public void Dispose()
    {
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        Directory.Delete(StorageFolder.AppdataFolder, true);
    }
}

[CollectionDefinition("Store")]
public class StoreCollection : ICollectionFixture<StoreFixture>;
