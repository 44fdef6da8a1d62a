/*
 * Collects a list of mailbox server accounts in a dialog. The constructor wires three commands and
 * seeds the bound collection with one sample row. Add appends blank rows for the user to fill in.
 * Save copies the bound rows into InMemoryServerSettingModels and closes with DialogResult true,
 * while Cancel only closes. Within this class that list is filled only by Save, so a caller
 * reading it after the window closes finds it empty if the user cancelled.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.EmailExtractorModels.AccountModels;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.ViewModels.Dialogs;

internal partial class AccountExtractorServerViewModel : ObservableObject
{
    private readonly Window window;

    [ObservableProperty] private ObservableCollection<AccountModel> serverSettingModels;

    public AccountExtractorServerViewModel(Window window)
    {
        this.window = window;
        // The collection must exist before InitializeDefaultRow runs, because AddNewRow adds
        // straight into it.
        ServerSettingModels = [];
        SaveButtonCommand = new RelayCommand(SaveButtonFunction);
        CancelButtonCommand = new RelayCommand(CancelButtonFunction);
        AddNewRowCommand = new RelayCommand(AddNewRowFunction);
        InitializeDefaultRow();
    }

    public List<AccountModel> InMemoryServerSettingModels { get; set; } = [];
    public ICommand SaveButtonCommand { get; }
    public ICommand CancelButtonCommand { get; }
    public ICommand AddNewRowCommand { get; }

    private void InitializeDefaultRow()
    {
        AddNewRow(1, "host.sample.org", 993, "tester@sample.org", "SamplePassword", true);
    }

    private void CancelButtonFunction()
    {
        try
        {
            window.Close();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private void SaveButtonFunction()
    {
        try
        {
            // ToList takes a snapshot of which rows exist, so later adds to the bound collection
            // do not change the saved list, though the AccountModel objects themselves are shared.
            InMemoryServerSettingModels = ServerSettingModels.ToList();
            window.DialogResult = true;
            window.Close();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogError(ex);
        }
    }

    private void AddNewRowFunction()
    {
        try
        {
            // Blank row: server type 1, empty host and credentials, port 0, SSL/TLS on.
            AddNewRow(1, string.Empty, 0, string.Empty, string.Empty, true);
            MessageBox.Show("Row added successfully.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
    }

    public void AddNewRow(int serverType, string server, int port, string username, string password,
        bool isSslTls)
    {
        var newItem = new AccountModel
        {
            ServerType = serverType,
            ImapServer = server,
            ImapPort = port,
            UserName = username,
            Password = password,
            IsSslTls = isSslTls
        };
        ServerSettingModels.Add(newItem);
    }
}
