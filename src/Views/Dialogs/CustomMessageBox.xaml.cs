/*
 * Plain message window whose OK button only closes it, without setting DialogResult.
 */
using System.Windows;

namespace Email_Manager_Pro.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox
    {
        public CustomMessageBox() => InitializeComponent();

        private void OKButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
