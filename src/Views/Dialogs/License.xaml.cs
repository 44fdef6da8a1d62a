/*
 * Licence key window whose behaviour lives entirely in a LicenseViewModel that receives this
 * window.
 */
using Email_Manager_Pro.ViewModels.Dialogs;

namespace Email_Manager_Pro.Views.Dialogs
{
    public partial class License
    {
        public License()
        {
            InitializeComponent();
            DataContext = new LicenseViewModel(this);
        }
    }
}
