/*
 * Stand-in for the Ookii.Dialogs.Wpf package, which NuGet does not serve: the two dialogs the
 * program calls, handing on to WPF's own OpenFolderDialog and SaveFileDialog.
 */
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog();
        var result = dialog.ShowDialog();
        if (result == true) SelectedPath = dialog.FolderName;
        return result;
    }
}

public class VistaSaveFileDialog
{
    public string FileName { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    public bool? ShowDialog()
    {
        var dialog = new SaveFileDialog { FileName = FileName, Filter = Filter, Title = Title };
        var result = dialog.ShowDialog();
        if (result == true) FileName = dialog.FileName;
        return result;
    }
}
