/*
 * Records one address found by an extractor, with the url, server or file it came from.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.EmailExtractorModels;

public partial class FoundEmailModel : ObservableObject
{
    /// <summary>
    /// Nullable, so a row can leave Depth unset; the generated property keeps the int? type.
    /// </summary>
    [ObservableProperty]
    private int? depth;
    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private string file;
    [ObservableProperty]
    private int? no;
    [ObservableProperty]
    private string server;
    [ObservableProperty]
    private string url;
}
