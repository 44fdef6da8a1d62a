using CommunityToolkit.Mvvm.ComponentModel;
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.ViewModels;

public partial class ProMailerViewModel : ObservableObject, ISaveDefaultData
{
    public void SaveDefaultData() => throw new NotImplementedException();
}
