/*
 * The Verifier Settings page of the settings window, showing its title.
 */
namespace Email_Manager_Pro.Views.SettingsPages;

public partial class VerifierSettingsPage
{
    public VerifierSettingsPage() => InitializeComponent();
}
