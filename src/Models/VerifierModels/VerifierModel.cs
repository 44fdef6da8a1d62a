/*
 * Holds one address's verification result as observable properties for data binding. The toolkit
 * generates a public property with change notification from each private field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.VerifierModels
{
    public partial class VerifierModel : ObservableObject
    {
        [ObservableProperty]
        private string email = null!;

        [ObservableProperty]
        private int no;

        [ObservableProperty]
        private int verifierCode;

        [ObservableProperty]
        private string? verifierResponses;

        [ObservableProperty]
        private string? verifierServer;

        [ObservableProperty]
        private string? verifierValidity;
    }
}
