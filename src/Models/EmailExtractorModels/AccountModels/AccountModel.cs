/*
 * One mailbox account for the account extractor: its row number, server type (1 IMAP, 2 POP),
 * server and port, login and whether the connection uses SSL/TLS.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Email_Manager_Pro.Models.EmailExtractorModels.AccountModels;

public partial class AccountModel : ObservableObject
{
    [ObservableProperty]
    private string imapServer;
    [ObservableProperty]
    private int imapPort;
    [ObservableProperty]
    private bool isSslTls;
    [ObservableProperty]
    private int no;
    [ObservableProperty]
    private string password;
    [ObservableProperty]
    private int serverType;
    [ObservableProperty]
    private string userName;
}
