/*
 * Holds an SMTP server address, port, SSL flag, login and sender identity, filled in when the
 * verifier settings are saved.
 */
namespace Email_Manager_Pro.Services.VerifierFunctions
{
    public class SmtpSettings
    {
        public string FromAddress { get; set; }
        public string FromName { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public string Server { get; set; }
        public string Username { get; set; }
        public bool UseSsl { get; set; }
    }
}
