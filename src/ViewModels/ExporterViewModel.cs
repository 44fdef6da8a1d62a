/*
 * Drives the exporter screen by holding the search rules, range and amount the user edits, running
 * the search on request and showing the matching rows with their count. The constructor wires the
 * commands and then fills the rule choices and one blank rule. StartSearch hands the range values
 * and rules to SelectFromDatabase, and ProcessResults swaps in the returned table, sets the count
 * and rechecks whether export is allowed.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.ExporterModels;
using Email_Manager_Pro.Services.DatabaseFunctions;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.ViewModels;

public partial class ExporterViewModel : ObservableObject, ISaveDefaultData
{
    [ObservableProperty] private int totalSelectedEmailCounter;

    /// <summary>
    /// The amount and the range end both start at the table's row count, so the initial range runs
    /// from 1 to that count.
    /// </summary>
    [ObservableProperty] private int exportAmount = ManageDatabase.GetRowCountOfTable();

    [ObservableProperty] private int exportFrom = 1;

    [ObservableProperty] private int exportTo = ManageDatabase.GetRowCountOfTable();

    [ObservableProperty] private ObservableCollection<SearchModel> genericSearches = new();

    [ObservableProperty] private int totalEmailCounter = ManageDatabase.GetRowCountOfTable();

    [ObservableProperty] private DataTable emailListDataGrid = new();

    public ExporterViewModel()
    {
        StartSearchCommand = new RelayCommand(StartSearch); //StartSearchButton
        ExportEmailCommand = new RelayCommand(ExportEmail, CanExport); //ExportTxTFileButton
        AddMoreRowCommand = new RelayCommand(AddMoreRow);

        LoadDefaultData();
        LoadInitialContent();
    }

    public List<string> ActionTypes { get; private set; }
    public List<string> ColumnNames { get; private set; }
    public List<string> DoOrDoNots { get; private set; }

    public IRelayCommand AddMoreRowCommand { get; }
    public IRelayCommand ExportEmailCommand { get; }
    public IRelayCommand StartSearchCommand { get; }

    public void SaveDefaultData()
    {
    }

    public void AddMoreRow()
    {
        GenericSearches.Add(new SearchModel());
    }

    private bool CanExport()
    {
        // Export stays disabled while the grid is empty; this is only rechecked when
        // ProcessResults notifies the command.
        return EmailListDataGrid.Rows.Count > 0;
    }

    private void ExportEmail()
    {
        FileAndFolderService.ExportDataTable(EmailListDataGrid);
    }

    private void LoadDefaultData()
    {
    }

    private void LoadInitialContent()
    {
        // Starts with one blank rule so there is always a row to fill; AddMoreRow appends more.
        GenericSearches = new ObservableCollection<SearchModel>
        {
            new()
        };

        ColumnNames = ManageDatabase.GetTableSchemaToList(true);
        ActionTypes = ["Start With", "End With", "Contain"];
        DoOrDoNots = ["Do", "Do not"];
    }

    private void StartSearch()
    {
        try
        {
            var db = new SelectFromDatabase(ExportAmount, ExportFrom, ExportTo);
            var dataTable = db.SelectData(GenericSearches);
            ProcessResults(dataTable);
        }
        catch (Exception exception)
        {
            // On failure ProcessResults is skipped, so the previous rows and count stay on screen.
            ErrorLogger.LogError(exception);
        }
    }

    private void ProcessResults(DataTable dataTable)
    {
        EmailListDataGrid.Clear();
        // Assigning through the property raises the change notification the bound grid needs to
        // show the new table.
        EmailListDataGrid = dataTable;
        TotalSelectedEmailCounter = dataTable.Rows.Count;
        // Without this the export button keeps its old enabled state after the row count changes.
        ExportEmailCommand.NotifyCanExecuteChanged();
    }
}
