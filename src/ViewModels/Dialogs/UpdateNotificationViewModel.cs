/*
 * Drives the update dialog: it shows the offered version, and on Update Now it streams the package
 * from the given URL into the user's Downloads folder, publishing percent and megabyte progress as
 * it goes. After a download it selects the file in Explorer and shuts the application down.
 * IsDownloading gates the Update Now command through CanExecuteUpdaterNow, and UpdaterNow raises
 * NotifyCanExecuteChanged after each change, so the button stays disabled during a download and is
 * enabled again afterwards, even on failure. Download errors are logged, wrapped and rethrown, and
 * UpdaterNow turns them into a message box. Update Later hands control back to the
 * UpdateNotification window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Services.GeneralFunctions;
using Email_Manager_Pro.Views.Dialogs;

namespace Email_Manager_Pro.ViewModels.Dialogs
{
    internal partial class UpdateNotificationViewModel : ObservableObject
    {
        /// <summary>
        /// Always the Downloads folder directly under the user profile; the package is saved there
        /// under its URL file name.
        /// </summary>
        private readonly string downloadsPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        private readonly UpdateNotification updateNotification;
        private readonly string updateUrl;

        [ObservableProperty] private string downloadProgress = "Download Progress:";
        [ObservableProperty] private double downloadProgressValue;
        [ObservableProperty] private bool isDownloading;
        [ObservableProperty] private string? newVersion;
        [ObservableProperty] private Visibility updateLaterVisibility;

        public UpdateNotificationViewModel(string version, string url, UpdateNotification updateNotification)
        {
            // Only this display text is kept; the bare version string is not stored.
            NewVersion = version + " Version is Available";
            updateUrl = url;
            this.updateNotification = updateNotification;

            // The can-execute check is only re-queried when NotifyCanExecuteChanged is raised,
            // which UpdaterNow does around every IsDownloading change.
            UpdaterNowCommand = new AsyncRelayCommand(UpdaterNow, CanExecuteUpdaterNow);
            UpdaterLaterCommand = new RelayCommand(UpdaterLater);
        }

        public RelayCommand UpdaterLaterCommand { get; }

        public IAsyncRelayCommand UpdaterNowCommand { get; }

        private bool CanExecuteUpdaterNow()
        {
            return !IsDownloading;
        }

        private async Task DownloadUpdatePackage(string url, string destinationFilePath)
        {
            try
            {
                using var client = new HttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // chunks below rather than buffered whole, which is what allows progress to be
                // reported as it downloads.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws here, before the destination file is created.
                response.EnsureSuccessStatusCode();

                // Null when the server sends no Content-Length; the file still downloads, but the
                // progress value and text are never updated.
                var totalBytes = response.Content.Headers.ContentLength;

                await using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create overwrites an earlier file of the same name; FileShare.None
                // keeps other processes out while it is written.
                await using var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write,
                    FileShare.None);

                var buffer = new byte[8192];
                long totalBytesRead = 0;
                int bytesRead;

                // ReadAsync returns 0 only at the end of the stream, which ends the loop; each
                // chunk may be shorter than 8192, so only bytesRead bytes are written.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalBytesRead += bytesRead;

                    if (totalBytes.HasValue)
                    {
                        // Example: with 3 MiB read of a 12 MiB package, 3145728 / 12582912 × 100
                        // gives 25, and the text reads 3.00 MB of 12.00 MB.
                        var progress = totalBytesRead / (double)totalBytes.Value * 100;
                        DownloadProgressValue = progress;
                        var downloadedMB = totalBytesRead / 1024.0 / 1024.0;
                        var totalMB = totalBytes.Value / 1024.0 / 1024.0;
                        DownloadProgress = $"Download Progress: {downloadedMB:F2} MB of {totalMB:F2} MB";
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here, then rethrown wrapped, so the message box in UpdaterNow shows the
                // wrapper's text while the original exception remains as InnerException.
                ErrorLogger.LogError(ex);
                throw new InvalidOperationException("Failed to download the update package.", ex);
            }
        }

        private static void ShowFileInFolder(string filePath)
        {
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // quotes keep a path containing spaces as a single argument.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + filePath + "\"",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private void UpdaterLater()
        {
            updateNotification.UpdateNowOrLater();
        }

        private async Task UpdaterNow()
        {
            IsDownloading = true;
            UpdaterNowCommand.NotifyCanExecuteChanged();

            try
            {
                if (!string.IsNullOrEmpty(updateUrl))
                {
                    // LocalPath excludes the query string, so a URL ending in /Setup.exe?x=1 saves
                    // as Setup.exe; an unparsable URL throws into the catch below.
                    var fileName = Path.GetFileName(new Uri(updateUrl).LocalPath);
                    var downloadFilePath = Path.Combine(downloadsPath, fileName);

                    await DownloadUpdatePackage(updateUrl, downloadFilePath);

                    // The application shuts down only when the file is on disk; otherwise the
                    // dialog stays open with the command enabled again.
                    if (File.Exists(downloadFilePath))
                    {
                        ShowFileInFolder(downloadFilePath);
                        Application.Current.Shutdown();
                    }
                }
                else
                {
                    // A null or empty URL skips the download entirely and only reports the
                    // problem.
                    MessageBox.Show("Failed to retrieve the update URL. Please try again later.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Catches URL parsing, download and Explorer launch failures alike, so none of
                // them escapes the async command.
                MessageBox.Show("An error occurred while updating: " + ex.Message, "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, so a failed or finished download always enables the command
                // again.
                IsDownloading = false;
                UpdaterNowCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
