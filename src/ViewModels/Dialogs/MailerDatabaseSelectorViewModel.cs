/*
 * Lets the user pick address rows from the local database. The choice is made by a From–To row
 * range, a maximum amount, and any number of text filter rows built from column names, action
 * types and Do/Do not options. The dropdown lists and defaults are loaded once in the constructor.
 * OnSelect checks the inputs, runs SelectFromDatabase and stores the result in SelectedEmails. It
 * closes with DialogResult true only when at least one row came back, and the caller then reads
 * SelectedEmails.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.ExporterModels;
using Email_Manager_Pro.Services.DatabaseFunctions;

namespace Email_Manager_Pro.ViewModels.Dialogs;

public partial class MailerDatabaseSelectorViewModel : ObservableObject
{
    private readonly Window window;
    [ObservableProperty] private int amountToSelect;

    [ObservableProperty] private ObservableCollection<SearchModel> genericSearches = [];

    [ObservableProperty] private int selectFromText;

    [ObservableProperty] private int selectToText;

    public MailerDatabaseSelectorViewModel(Window window)
    {
        SelectCommand = new RelayCommand(OnSelect);
        CancelCommand = new RelayCommand(OnCancel);
        AddMoreRowCommand = new RelayCommand(AddMoreRow);
        this.window = window;
        LoadInitialContent();
    }

    public ICommand SelectCommand { get; }
    public ICommand CancelCommand { get; }
    public IRelayCommand AddMoreRowCommand { get; }

    public List<string> ActionTypes { get; private set; }

    public List<string> ColumnNames { get; private set; }

    public DataTable SelectedEmails { get; private set; } = new DataTable();

    public List<string> DoOrDoNots { get; private set; }

    private void LoadInitialContent()
    {
        // Starts with a single empty filter row; AddMoreRow appends further ones.
        GenericSearches = [new SearchModel()];
        ColumnNames = ManageDatabase.GetTableSchemaToList(true);
        ActionTypes = ["Start With", "End With", "Contain"];
        DoOrDoNots = ["Do", "Do not"];
        // Defaults cover the whole table, e.g. 500 rows gives From 1, To 500, Amount 500. An empty
        // table gives To 0 and Amount 0, which OnSelect rejects.
        SelectFromText = 1;
        SelectToText = ManageDatabase.GetRowCountOfTable();
        AmountToSelect = ManageDatabase.GetRowCountOfTable();
    }

    public void AddMoreRow()
    {
        GenericSearches.Add(new SearchModel());
    }

    private void OnSelect()
    {
        // Only zero or negative bounds are rejected here; From greater than To is passed on
        // unchecked.
        if (SelectFromText <= 0 || SelectToText <= 0)
        {
            MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (AmountToSelect <= 0)
        {
            MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var selector = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);

        // SelectedEmails is replaced even when empty; in that case the dialog stays open for new
        // criteria.
        SelectedEmails = selector.SelectData(GenericSearches);

        if (SelectedEmails.Rows.Count == 0)
        {
            MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        window.DialogResult = true;
        window.Close();
    }

    private void OnCancel()
    {
        window.DialogResult = false;
        window.Close();
    }
}
