/*
 * The texts the XAML names through x:Static.
 */
namespace Email_Manager_Pro;

public static class Resources
{
    public const string Title_VerifierSettings = "Verifier Settings";
    public const string SMTP_Settings = "SMTP Settings";
    public const string IMAP_SETTINGS = "IMAP Settings";
    public const string SAVE_SETTING = "Save Setting";
}
