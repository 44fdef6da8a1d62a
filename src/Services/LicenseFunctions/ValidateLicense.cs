/*
 * Checks the product licence against an online licence server and requests trial keys, sending a
 * hardware string that identifies the machine with each call. CheckLicenseFileAsync reads a saved
 * key from the app data folder and passes it to ValidateLicenseKeyAsync. GetTrialLicenseKeyAsync
 * asks the server for a new key, and SkipLicense asks the server whether the check may be
 * bypassed. Every request goes through the shared HttpClientHelper.instance, and every reply is
 * parsed into LicenseServerResponse. Failures are shown to the user through CustomDialogService
 * and logged through ErrorLogger, and end as false or null rather than an exception, except in
 * SkipLicense.
 */
using System.Text.Json;
using Email_Manager_Pro.Services.GeneralFunctions;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Email_Manager_Pro.Services.LicenseFunctions
{
    internal class ValidateLicense
    {
        private static readonly CustomDialogService customDialogService = new CustomDialogService();

        /// <summary>
        /// Reply shape shared by all endpoints. Newtonsoft matches property names regardless of
        /// case, and a missing Valid field reads as false.
        /// </summary>
        private class LicenseServerResponse
        {
            public string LicenseKey { get; set; }
            public string Text { get; set; }
            public bool Valid { get; set; }
        }

        /// <summary>
        /// Returns true only when the server's reply has Valid set. An empty or null key fails
        /// before any request is made.
        /// </summary>
        internal static async Task<bool> ValidateLicenseKeyAsync(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                ErrorLogger.KnownError("License key is missing.");
                return false;
            }

            // The hardware string ties the check to this machine. It goes into the query together
            // with the key and the fixed item code.
            string hwid = new HardwareInfo().GetHardwareString();
            string item = "UEH";

            try
            {
                string url =
                    $"https://license.vendor.example/validate-license?licenseKey={licenseKey}&hwid={hwid}&item={item}";


                var response = await HttpClientHelper.instance.GetAsync(url);
                string responseContent = await response.Content.ReadAsStringAsync();

                // The body is parsed before the status is checked, so that a 400 reply can show
                // the server's own Text. A body that is not JSON makes the parser throw, which
                // ends in the general catch below as a logged false.
                var result = JsonConvert.DeserializeObject<LicenseServerResponse>(responseContent);

                // Other non-success statuses are not rejected here; they pass only if their body
                // says Valid.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    CustomDialogService.ShowMessage(result?.Text ?? "Bad Request: Invalid input.");
                    return false;
                }

                if (result == null)
                {
                    CustomDialogService.ShowMessage("Invalid response from license server.");
                    ErrorLogger.KnownError("Invalid response from license server.");
                    return false;
                }

                if (!result.Valid)
                {
                    CustomDialogService.ShowMessage("License validation failed: " + result.Text);
                    ErrorLogger.KnownError("License validation failed: " + result.Text);
                }


                return result.Valid;
            }
            catch (HttpRequestException httpEx)
            {
                // Check for network-specific errors
                var socketException = httpEx.InnerException as SocketException;
                // A network-unreachable or host-not-found error at the socket level shows a
                // specific message and returns at once. Otherwise the exception text is searched
                // for the same two conditions, and any other error is shown with its own message.
                // Every branch returns false.
                if (socketException != null)
                {
                    if (socketException.SocketErrorCode == SocketError.NetworkUnreachable ||
                        socketException.SocketErrorCode == SocketError.HostNotFound)
                    {
                        CustomDialogService.ShowMessage(
                            "No internet connection. Please check your network and try again.");
                        ErrorLogger.KnownError("License validation failed due to no internet connection.");
                        return false;
                    }
                }

                // Check for DNS resolution issues or no internet access
                if (httpEx.Message.Contains("A connection attempt failed", StringComparison.OrdinalIgnoreCase) ||
                    httpEx.Message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
                {
                    CustomDialogService.ShowMessage(
                        "No internet connection or DNS resolution failed. Please check your network and try again.");
                    ErrorLogger.KnownError(
                        "License validation failed due to no internet connection or DNS issues.");
                }
                else
                {
                    CustomDialogService.ShowMessage("HTTP error during license validation: " + httpEx.Message);
                    ErrorLogger.KnownError("HTTP error during license validation: " + httpEx.Message);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Catches JSON parse errors and any other failure, such as an HTTP client timeout.
                // These are logged without showing a dialog.
                ErrorLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the server for a 7-day trial key for this machine and returns it, or null on any
        /// failure. The reply's Valid field decides whether LicenseKey is returned, not the status
        /// code. The one exception is a 400, which is reported with the server's Text.
        /// </summary>
        internal static async Task<string> GetTrialLicenseKeyAsync()
        {
            string hwid = new HardwareInfo().GetHardwareString();
            string item = "UEH";

            try
            {
                string url =
                    $"https://license.vendor.example/get-trial-license?trialDays={7}&hwid={hwid}&item={item}";

                var response = await HttpClientHelper.instance.GetAsync(url);
                string responseContent = await response.Content.ReadAsStringAsync();

                var result = JsonConvert.DeserializeObject<LicenseServerResponse>(responseContent);

                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    CustomDialogService.ShowMessage(result?.Text ?? "Bad Request: Invalid input.");
                    return null;
                }

                if (result == null)
                {
                    CustomDialogService.ShowMessage("Invalid response from license server.");
                    ErrorLogger.KnownError("Invalid response from license server.");
                    return null;
                }

                if (result.Valid)
                {
                    // This can still be null if the server left out LicenseKey; the caller
                    // receives it as it is.
                    return result.LicenseKey;
                }

                CustomDialogService.ShowMessage("Trial license request failed: " + result.Text);
                ErrorLogger.KnownError("Trial license request failed: " + result.Text);
                return null;
            }
            // Network Unreachable.
            catch (HttpRequestException httpEx)
            {
                // Same error classification as in ValidateLicenseKeyAsync, with null returned
                // instead of false.
                var socketException = httpEx.InnerException as SocketException;
                if (socketException != null)
                {
                    if (socketException.SocketErrorCode == SocketError.NetworkUnreachable ||
                        socketException.SocketErrorCode == SocketError.HostNotFound)
                    {
                        CustomDialogService.ShowMessage(
                            "No internet connection. Please check your network and try again.");
                        ErrorLogger.KnownError("License validation failed due to no internet connection.");
                        return null;
                    }
                }
                // Check for DNS resolution issues or no internet access.

                if (httpEx.Message.Contains("A connection attempt failed", StringComparison.OrdinalIgnoreCase) ||
                    httpEx.Message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
                {
                    CustomDialogService.ShowMessage(
                        "No internet connection or DNS resolution failed. Please check your network and try again.");
                    ErrorLogger.KnownError(
                        "License validation failed due to no internet connection or DNS issues.");
                }
                else
                {
                    CustomDialogService.ShowMessage("HTTP error during license validation: " + httpEx.Message);
                    ErrorLogger.KnownError("HTTP error during license validation: " + httpEx.Message);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Parse errors and other unexpected failures are only logged, with no dialog
                // shown.
                ErrorLogger.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns false without contacting the server when the app data folder is unknown or
        /// contains no file named license. Otherwise the online check decides the result.
        /// </summary>
        internal static async Task<bool> CheckLicenseFileAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(StorageFolder.AppdataFolder))
                {
                    return false;
                }

                string licenseFilePath = Path.Combine(StorageFolder.AppdataFolder, "license");
                if (!File.Exists(licenseFilePath))
                {
                    return false;
                }

                string licenseKey = await File.ReadAllTextAsync(licenseFilePath);
                // Trimming drops a trailing newline or spaces. A file holding only whitespace
                // becomes empty, and ValidateLicenseKeyAsync rejects it before making any request.
                licenseKey = licenseKey.Trim();

                bool isValid = await ValidateLicenseKeyAsync(licenseKey);
                return isValid;
            }
            catch (Exception ex)
            {
                // Read errors, such as a locked or unreadable file, are logged and end as false.
                ErrorLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the Valid field of the server's reply, or false for a non-success status. Only
        /// HttpRequestException is caught. A timeout, a body that is not JSON, or an empty body,
        /// which deserializes to null, therefore reaches the caller as an exception.
        /// </summary>
        internal static async Task<bool> SkipLicense()
        {
            try
            {
                var response = await HttpClientHelper.instance.GetAsync("https://license.vendor.example/skip-license");
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                string responseContent = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<LicenseServerResponse>(responseContent);
                return result.Valid;
            }
            catch (HttpRequestException e)
            {
                ErrorLogger.LogError(e);
                return false;
            }
        }
    }
}
