/*
 * The address store's jobs: the database page, the exporter, the sorter's and verifier's
 * selectors, the saved settings and CreateColumn. Tests that need exact row ids or change the
 * schema work on a store of their own, made by FreshStore.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.ExporterModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.ViewModels;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class ManageDatabaseTests
{
    /// <summary>
    /// Goes through the screen's view model. A window's buttons read themselves when told their
    /// command changed, which WPF allows only on the thread that runs the command.
    /// </summary>
    [Fact]
    public async Task DatabasePageWalksEveryShardInIdOrderWithNextAndPrevious()
    {
        using var store = new FreshStore();
        var helper = new SaveToDatabaseHelper();
        var emails = Enumerable.Range(1, 12).Select(i => $"page{i}@example.test").ToList();
        emails.ForEach(email => helper.InsertIntoExtractorData(email, 3, "file.txt"));
        Assert.True(emails.Select(CreateDatabase.GetShardDatabaseName).Distinct().Count() > 1);
        var viewModel = new DatabaseViewModel { PageSize = 5 };
        var raisedOn = new List<int>();
        EventHandler record = (_, _) => raisedOn.Add(Environment.CurrentManagedThreadId);
        viewModel.NextDataCommand.CanExecuteChanged += record;
        viewModel.PreviousDataCommand.CanExecuteChanged += record;
        // Each load clears the table shown before, so the rows are copied out as they are shown.
        List<(string Email, int Id)> Shown() => viewModel.EmailsDataItems.AsEnumerable()
            .Select(r => (r.Field<string>("Email"), Convert.ToInt32(r["Email_Id"]))).ToList();
        var pages = new List<List<(string Email, int Id)>> { Shown() };

        async Task<List<(string Email, int Id)>> Run(IAsyncRelayCommand command, int page)
        {
            raisedOn.Clear();
            int commandThread = Environment.CurrentManagedThreadId;
            await command.ExecuteAsync(null);
            Assert.Equal(page, viewModel.CurrentPage);
            Assert.NotEmpty(raisedOn);
            Assert.All(raisedOn, id => Assert.Equal(commandThread, id));
            pages.Add(Shown());
            return pages[^1];
        }

        var second = await Run(viewModel.NextDataCommand, 2);
        await Run(viewModel.NextDataCommand, 3);
        Assert.False(viewModel.NextDataCommand.CanExecute(null));
        Assert.Equal(second, await Run(viewModel.PreviousDataCommand, 2));

        Assert.Equal(new[] { 5, 5, 2, 5 }, pages.Select(p => p.Count));
        var rows = pages.Take(3).SelectMany(p => p).ToList();
        Assert.Equal(emails.Order(), rows.Select(r => r.Email).Order());
        Assert.Equal(rows.Select(r => r.Id).Order(), rows.Select(r => r.Id));
        Assert.Equal(12, viewModel.TotalEmailCounter);
        // Paging leaves no shard file open once the pooled connections are let go.
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"),
            fd => new FileInfo(fd).LinkTarget?.StartsWith(StorageFolder.AppdataFolder) == true);
    }

    [Fact]
    public void ExporterSelectsByRulesRangeAndAmount()
    {
        using var store = new FreshStore();
        // Addresses of one shard get the ids 1, 2, 3 ... in the order they are written.
        var emails = ShardOneAddresses("keep{0}@example.test", "keep{0}@example.org", "drop{0}@example.test",
            "keep{0}@example.test", "keep{0}@example.test");
        foreach (var email in emails) ManageDatabase.Instance.InsertNewEmailOnly(email, []);
        var rules = new ObservableCollection<SearchModel>
        {
            new() { ColumnName = "Email", ActionType = "Contain", DoOrDoNot = "Do", SearchValue = "keep" },
            new() { ColumnName = "Email", ActionType = "End With", DoOrDoNot = "Do not", SearchValue = ".org" }
        };

        var inRange = new SelectFromDatabase(0, 1, 4).SelectData(rules);
        var limited = new SelectFromDatabase(1, 1, 5).SelectData(rules);

        Assert.Equal(new[] { emails[0], emails[3] }, inRange.AsEnumerable().Select(r => r.Field<string>("Email")));
        Assert.Equal(new[] { emails[0] }, limited.AsEnumerable().Select(r => r.Field<string>("Email")));
        Assert.False(inRange.Columns.Contains("Email_Id"));
    }

    [Fact]
    public async Task SorterAndVerifierSelectorsLeaveOutDoneRowsUnlessAsked()
    {
        using var store = new FreshStore();
        await ManageDatabase.Instance.InsertOrUpdateEmail("fresh@example.test", []);
        await ManageDatabase.Instance.InsertOrUpdateEmail("sorted@example.test", new() { ["Sorter_Provider"] = "Google" });
        await ManageDatabase.Instance.InsertOrUpdateEmail("verified@example.test", new() { ["Verifier_Code"] = "6" });
        ObservableCollection<SearchModel> all = [new SearchModel()];

        Assert.Equal(["fresh@example.test", "verified@example.test"], Emails(new SelectFromDatabase(0, 0, 0).SelectDataSorter(all, false)));
        Assert.Equal(3, new SelectFromDatabase(0, 0, 0).SelectDataSorter(all, true).Rows.Count);
        Assert.Equal(["fresh@example.test", "sorted@example.test"], Emails(new SelectFromDatabase(0, 0, 0).SelectDataVerifier(all, false)));
        Assert.Equal(3, new SelectFromDatabase(0, 0, 0).SelectDataVerifier(all, true).Rows.Count);
    }

    [Fact]
    public async Task WritesInsertNewAddressesAndUpdateKnownOnes()
    {
        var email = $"{Guid.NewGuid():N}@example.test";

        Assert.True(await ManageDatabase.Instance.InsertOrUpdateEmail(email, new() { ["Sorter_Provider"] = "Zoho" }));
        Assert.False(await ManageDatabase.Instance.InsertOrUpdateEmail(email, new() { ["Sorter_Provider"] = "Yahoo" }));
        ManageDatabase.Instance.InsertNewEmailOnly(email, new() { ["Extractor_Url"] = "https://example.test" });

        var row = Row(email);
        Assert.Equal("Yahoo", row["Sorter_Provider"]);
        Assert.NotEqual(DBNull.Value, row["Sorter_Date"]);
        Assert.NotEqual(DBNull.Value, row["Email_DateAdded"]);
        Assert.Equal(DBNull.Value, row["Extractor_Url"]);
        await Assert.ThrowsAsync<ArgumentException>(() =>
            ManageDatabase.Instance.InsertOrUpdateEmail(email, new() { ["Email = '' --"] = "x" }));
    }

    [Fact]
    public void SavedSettingReadsBackAndIsReplaced()
    {
        UserSaveDataService.SaveUserData("testSetting", "first");
        Assert.Equal("first", UserSaveDataService.RetrieveUserData("testSetting"));
        UserSaveDataService.SaveUserData("testSetting", "second");
        Assert.Equal("second", UserSaveDataService.RetrieveUserData("testSetting"));
    }

    [Fact]
    public async Task CreateColumnAddsAColumnImportsCanFillAndRefusesBadNames()
    {
        using var store = new FreshStore();
        var schema = ManageDatabase.GetTableSchemaToList(false);

        await ManageDatabase.CreateColumn("bad name; DROP TABLE Email_Data");
        await ManageDatabase.CreateColumn("email");
        Assert.Equal(schema, ManageDatabase.GetTableSchemaToList(false));

        await ManageDatabase.CreateColumn("Country_Code");
        Assert.Equal(schema.Append("Country_Code"), ManageDatabase.GetTableSchemaToList(false));
        await ManageDatabase.Instance.InsertOrUpdateEmail("column@example.test", new() { ["Country_Code"] = "NZ" });
        Assert.Equal("NZ", Row("column@example.test")["Country_Code"]);
    }

    private static DataRow Row(string email) =>
        new SelectFromDatabase(0, 0, 0).SelectData(
            [new SearchModel { ColumnName = "Email", ActionType = "Contain", DoOrDoNot = "Do", SearchValue = email }]).Rows[0];

    private static IEnumerable<string> Emails(DataTable table) =>
        table.AsEnumerable().Select(r => r.Field<string>("Email")).Order();

    /// <summary>
    /// One address per pattern, each numbered until it falls in the first shard.
    /// </summary>
    private static List<string> ShardOneAddresses(params string[] patterns)
    {
        var n = 0;
        return patterns.Select(pattern =>
        {
            string email;
            do email = string.Format(pattern, n++);
            while (CreateDatabase.GetShardDatabaseName(email) != "email_database_1.db");
            return email;
        }).ToList();
    }

    /// <summary>
    /// Points the program at an empty store until disposed, then back at the run's store.
    /// </summary>
    private sealed class FreshStore : IDisposable
    {
        private readonly string runFolder = StorageFolder.AppdataFolder;

        public FreshStore()
        {
            StorageFolder.AppdataFolder = Directory.CreateTempSubdirectory("fresh-").FullName;
            CreateDatabase.InitializeDatabase();
        }

        public void Dispose()
        {
            StorageFolder.AppdataFolder = runFolder;
            CreateDatabase.InitializeDatabase();
        }
    }
}
