namespace Email_Manager_Pro.Services.SorterFunctions;

internal class SorterFunctions
{
    public Task<(string provider, string software)> CheckDomainAsync(string domain, bool checkSoftware, CancellationToken cancellationToken) => throw new NotImplementedException();
}
