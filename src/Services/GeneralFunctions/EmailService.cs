/*
 * The one rule for a well-formed address, shared by the importer, the verifier and the mailer.
 */
using System.Text.RegularExpressions;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public static class EmailService
{
    private static readonly Regex EmailPattern =
        new(@"^[A-Za-z0-9._%+'-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}$", RegexOptions.Compiled);

    public static bool IsEmailValid(string email) => !string.IsNullOrWhiteSpace(email) && EmailPattern.IsMatch(email);
}
