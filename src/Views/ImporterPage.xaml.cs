/*
 * The Importer screen; its view model is its DataContext, set by the main window.
 */
namespace Email_Manager_Pro.Views;

public partial class ImporterPage
{
    public ImporterPage() => InitializeComponent();
}
