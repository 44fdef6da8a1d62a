/*
 * The one pattern the three extractors use to pick e-mail addresses out of text.
 */
using System.Text.RegularExpressions;

namespace Email_Manager_Pro.Services.EmailExtractorFunctions;

internal static partial class EmailAddressFinder
{
    [GeneratedRegex(@"[A-Za-z0-9._+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex AddressPattern();

    /// <summary>
    /// Each address in the text once, in the order first met; two spellings that differ only in
    /// case count as one.
    /// </summary>
    public static List<string> Find(string text) =>
        AddressPattern().Matches(text).Select(match => match.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
