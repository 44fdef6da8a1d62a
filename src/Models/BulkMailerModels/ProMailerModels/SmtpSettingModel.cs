/*
 * One sending account of the bulk mailer: server, port, SSL flag, login, sender identity and how
 * many messages it may send, with the result of its last test. The test colour is for the screen
 * only and stays out of the saved JSON.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;

public partial class SmtpSettingModel : ObservableObject
{
    [ObservableProperty]
    private string fromEmail;
    [ObservableProperty]
    private string fromName;
    [ObservableProperty]
    private string password;
    [ObservableProperty]
    private int smtpPort;
    [ObservableProperty]
    private string smtpServer;
    [ObservableProperty]
    private bool smtpValid;
    /// <summary>
    /// Holds the Brush the SMTP dialog sets, typed object so the model names no WPF type and its
    /// account list can be read and written where WPF is absent.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private object smtpValidCheckBoxColor;
    [ObservableProperty]
    private int totalLimit;
    [ObservableProperty]
    private string userName;
    [ObservableProperty]
    private bool useSsl;
}
