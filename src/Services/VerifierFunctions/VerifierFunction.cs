namespace Email_Manager_Pro.Services.VerifierFunctions;

internal class VerifierFunction
{
    public VerifierFunction(IVerifierServiceContract viewModel, CancellationToken cancellationToken, List<string> validDomainName, string level) => throw new NotImplementedException();
    public VerifierFunction(IVerifierServiceContract viewModel, CancellationToken cancellationToken, List<string> validDomainName, string level, SmtpSettings smtpSettings, ImapSettings imapSettings) => throw new NotImplementedException();
    public Task<(int statusCode, string server, string responses)> ProcessEmailAsync(string email) => throw new NotImplementedException();
}
