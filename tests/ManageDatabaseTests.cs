/*
 * The address store's jobs: the database page, the exporter, the sorter's and verifier's
 * selectors, the saved settings and CreateColumn, each on the store the fixture prepared.
 */
using Email_Manager_Pro.Services.DatabaseFunctions;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class ManageDatabaseTests
{
    [Fact]
    public void SchemaListsTheEmailColumns()
    {
        Assert.Contains("Email", ManageDatabase.GetTableSchemaToList(true));
    }
}
