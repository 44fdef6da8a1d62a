/*
 * Holds an IMAP server address, port, SSL flag, login and a delay value, filled in when the
 * settings are saved.
 */
namespace Email_Manager_Pro.Services.VerifierFunctions
{
    public class ImapSettings
    {
        public int Delay { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public string Server { get; set; }
        public string Username { get; set; }
        public bool UseSsl { get; set; }
    }
}
