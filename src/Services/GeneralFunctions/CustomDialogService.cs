/*
 * Shows a message to the user in the program's CustomMessageBox, as a dialog on the UI thread
 * whichever thread asks.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Email_Manager_Pro.Views.Dialogs;

namespace Email_Manager_Pro.Services.GeneralFunctions;

public class CustomDialogService
{
    /// <summary>
    /// Returns the dialog's result. A message that cannot be shown, as when no application is
    /// running, is logged instead and gives null.
    /// </summary>
    public static bool? ShowMessage(string message)
    {
        try
        {
            return ShowOnUiThread(message);
        }
        catch (Exception ex)
        {
            ErrorLogger.KnownError(message);
            ErrorLogger.LogError(ex);
            return null;
        }
    }

    /// <summary>
    /// Kept apart from ShowMessage so that a missing window system fails inside its try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool? ShowOnUiThread(string message) =>
        Application.Current.Dispatcher.Invoke(() =>
        {
            var messageBox = new CustomMessageBox();
            messageBox.Message.Text = message;
            return messageBox.ShowDialog();
        });
}
