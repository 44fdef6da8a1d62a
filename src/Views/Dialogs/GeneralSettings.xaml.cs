/*
 * Settings window that swaps one of four pages into its frame as the user picks a name in the side
 * list. Each page is built once in the constructor and the same instance is reused on every
 * switch, so a page keeps whatever state it holds while other pages are shown.
 */
using Email_Manager_Pro.Views.SettingsPages;
using System.Windows;
using System.Windows.Controls;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for GeneralSettings.xaml
    /// </summary>
    public partial class GeneralSettings
    {
        private readonly GeneralSettingsPage generalSettingsPage;
        private readonly MailerSettingsPage mailerSettingsPage;
        private readonly ProxySettingsPage proxySettingsPage;
        private readonly VerifierSettingsPage verifierSettingsPage;

        public GeneralSettings()
        {
            InitializeComponent();
            generalSettingsPage = new GeneralSettingsPage();
            verifierSettingsPage = new VerifierSettingsPage();
            mailerSettingsPage = new MailerSettingsPage();
            proxySettingsPage = new ProxySettingsPage();
            // The general page is put in place on Loaded because the list starts with nothing
            // selected, which would otherwise leave the frame empty.
            Loaded += GeneralSettings_Loaded;
        }

        private void GeneralSettings_Loaded(object sender, RoutedEventArgs e) =>
            SettingsFrame.Content = generalSettingsPage;

        private void SettingsMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = (string)SettingsMenu.SelectedItem;
            // Guards against the handler running before InitializeComponent has assigned
            // SettingsFrame.
            if (SettingsFrame is not null)
            {
                // Cases must match the list's string items exactly; any other value, including
                // null when nothing is selected, leaves the current page in place.
                switch (selectedItem)
                {
                    case "General Settings":
                        SettingsFrame.Content = generalSettingsPage;
                        break;
                    case "Verifier Settings":
                        SettingsFrame.Content = verifierSettingsPage;
                        break;
                    case "Mailer Settings":
                        SettingsFrame.Content = mailerSettingsPage;
                        break;
                    case "Proxy Settings":
                        SettingsFrame.Content = proxySettingsPage;
                        break;
                }
            }
        }
    }
}
