/*
 * Starts the program: prepares the data folder and the address store, passes the licence gate,
 * offers an update when the licence server names a newer version, then opens the main window.
 * The program shuts down when the gate is not passed.
 */
using System.Reflection;
using System.Windows;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Services.LicenseFunctions;
using Email_Manager_Pro.ViewModels.Dialogs;
using Email_Manager_Pro.Views.Dialogs;
using Newtonsoft.Json;

namespace Email_Manager_Pro;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // The screens' view models read the store while they are built.
            CreateDatabase.InitializeDatabase();
        }
        catch (Exception)
        {
            CustomDialogService.ShowMessage("The program's database could not be prepared.");
            Shutdown();
            return;
        }

        if (!await PassLicenseGateAsync())
        {
            Shutdown();
            return;
        }

        await OfferUpdateAsync();

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    /// <summary>
    /// The server may waive the check; otherwise the saved key must validate, or the licence
    /// dialog must end with a valid key. SkipLicense can throw, which counts as not waived.
    /// </summary>
    private static async Task<bool> PassLicenseGateAsync()
    {
        try
        {
            if (await ValidateLicense.SkipLicense()) return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }

        if (await ValidateLicense.CheckLicenseFileAsync()) return true;

        var licenseWindow = new License();
        licenseWindow.ShowDialog();
        return ((LicenseViewModel)licenseWindow.DataContext).LicenseResult == LicenseDialogResult.Valid;
    }

    /// <summary>
    /// Asks the licence server for the newest version and its download url; a failed check is
    /// logged and start-up goes on.
    /// </summary>
    private static async Task OfferUpdateAsync()
    {
        try
        {
            var reply = await HttpClientHelper.instance.GetStringAsync("https://license.vendor.example/latest-version?item=UEH");
            var latest = JsonConvert.DeserializeAnonymousType(reply, new { Version = "", Url = "" });
            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            if (!string.IsNullOrEmpty(latest?.Version) && latest.Version != current)
                new UpdateNotification(latest.Version, latest.Url).ShowDialog();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }
}
