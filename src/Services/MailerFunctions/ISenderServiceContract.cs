/*
 * What MailerFunction reads from and reports back to the mailer's view model.
 */
using MimeKit;

namespace Email_Manager_Pro.Services.MailerFunctions;

public interface ISenderServiceContract
{
    List<MimePart> Attachments { get; }
    string Body { get; }
    bool HtmlMailCheckMark { get; }
    string Subject { get; }
    int ThreadCount { get; }
    void IncrementNumberOfEmailSent();
    void IncrementNumberOfFailedEmailsSent();
}
