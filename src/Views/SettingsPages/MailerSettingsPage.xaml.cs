/*
 * The Mailer Settings page of the settings window, showing its title.
 */
namespace Email_Manager_Pro.Views.SettingsPages;

public partial class MailerSettingsPage
{
    public MailerSettingsPage() => InitializeComponent();
}
