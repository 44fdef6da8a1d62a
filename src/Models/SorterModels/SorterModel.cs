/*
 * Holds one sorted address with its row number, provider and software; the toolkit generates
 * notifying public properties, so the class stays partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.SorterModels;

public partial class SorterModel : ObservableObject
{
    [ObservableProperty]
    private string email;
    [ObservableProperty]
    private int no;
    [ObservableProperty]
    private string sorterProvider;
    [ObservableProperty]
    private string sorterSoftware;
}
