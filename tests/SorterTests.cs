/*
 * The sorter's domain check against the mail test host (run inside the emtest namespace): the
 * provider from the MX name, the software from the greeting, a domain without MX, and answers kept
 * in DomainStorage.
 */
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.SorterFunctions;

namespace Email_Manager_Pro.Tests;

[Collection("Store")]
public class SorterTests
{
    private readonly SorterFunctions sorter = new();

    [Fact]
    public async Task NamesProviderAndSoftwareFromTheMx()
    {
        Assert.Equal(("Google", "Postfix"), await sorter.CheckDomainAsync("googlemx.test", true, default));
        Assert.Equal(("example.test", ""), await sorter.CheckDomainAsync("example.test", false, default));
        Assert.Equal((SorterFunctions.NoMx, SorterFunctions.Unknown), await sorter.CheckDomainAsync("nomx.test", true, default));
    }

    [Fact]
    public async Task KnownDomainIsAnsweredFromDomainStorage()
    {
        // stored.test does not resolve, so only the stored row can give this answer.
        DomainDatabaseManager.AddOrUpdateDomainDetailsSorter("stored.test", "Marker", "Exim");
        Assert.Equal(("Marker", "Exim"), await sorter.CheckDomainAsync("Stored.Test", true, default));

        // A row stored without software is looked up again when the software is asked for.
        DomainDatabaseManager.AddOrUpdateDomainDetailsSorter("nomx.test", "Marker", "");
        await sorter.CheckDomainAsync("nomx.test", true, default);
        Assert.Equal((SorterFunctions.NoMx, SorterFunctions.Unknown), DomainDatabaseManager.GetDomainDetailsSorter("nomx.test"));
    }
}
