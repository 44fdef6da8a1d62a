/*
 * Holds one export filter as five strings: table, column, action, search value and the
 * do-or-do-not choice, each exposed through a generated property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.ExporterModels;

public partial class SearchModel : ObservableObject
{
    [ObservableProperty]
    private string actionType;
    [ObservableProperty]
    private string columnName;
    [ObservableProperty]
    private string doOrDoNot;
    [ObservableProperty]
    private string searchValue;
    [ObservableProperty]
    private string tableName;
}
