/*
 * Update notice whose view model gets the version, the download link and this window.
 */
using Email_Manager_Pro.ViewModels.Dialogs;
using System.Windows.Controls;


namespace Email_Manager_Pro.Views.Dialogs
{
    public partial class UpdateNotification
    {
        public UpdateNotification(string version, string url)
        {
            InitializeComponent();
            DataContext = new UpdateNotificationViewModel(version, url, this);
        }

        /// <summary>
        /// Always reports true; setting DialogResult throws unless the window was opened with
        /// ShowDialog.
        /// </summary>
        public void UpdateNowOrLater()
        {
            DialogResult = true;
            Close();
        }
    }
}
