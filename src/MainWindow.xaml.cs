/*
 * The main window: a tab per screen, each page shown with its own view model, created once, and
 * a Settings menu item that opens the settings window. On closing, every screen saves its
 * settings, so they come back on the next start.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.ViewModels;
using Email_Manager_Pro.Views;
using Email_Manager_Pro.Views.Dialogs;

namespace Email_Manager_Pro;

public partial class MainWindow
{
    private readonly List<ISaveDefaultData> screens = [];

    public MainWindow()
    {
        InitializeComponent();
        AddScreen("Database", new DatabasePage(), new DatabaseViewModel());
        AddScreen("Exporter", new ExporterPage(), new ExporterViewModel());
        AddScreen("Importer", new ImporterPage(), new ImporterViewModel());
        AddScreen("Splitter", new SplitterPage(), new SplitterViewModel());
        AddScreen("Sorter", new SorterPage(), new SorterViewModel());
        AddScreen("Verifier", new VerifierPage(), new VerifierViewModel());
        AddScreen("File Extractor", new EmailExtractorFilePage(), new EmailExtractorFileViewModel());
        AddScreen("Website Extractor", new EmailExtractorWebsitePage(), new EmailExtractorWebsiteViewModel());
        AddScreen("Account Extractor", new EmailExtractorAccountPage(), new EmailExtractorAccountViewModel());
        AddScreen("Mailer", new ProMailerPage(), new ProMailerViewModel());
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// A Frame hosts the page, and a page in a Frame does not inherit the DataContext, so the page
    /// gets its view model directly.
    /// </summary>
    private void AddScreen(string header, Page page, ISaveDefaultData viewModel)
    {
        page.DataContext = viewModel;
        screens.Add(viewModel);
        Tabs.Items.Add(new TabItem
        {
            Header = header,
            Content = new Frame { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden }
        });
    }

    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        foreach (var screen in screens)
        {
            try
            {
                screen.SaveDefaultData();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e) =>
        new GeneralSettings { Owner = this }.ShowDialog();
}
