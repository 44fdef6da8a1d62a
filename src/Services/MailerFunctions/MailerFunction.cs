/*
 * Sends one message per row of an imported table through a set of SMTP accounts, filling {column}
 * placeholders in the body from that row. SendEmailFunction starts one worker per account. Each
 * worker connects through ConnectAndAuthenticateSmtpClient, then repeatedly takes a row from a
 * shared queue, checks its address, builds the message with PrepareEmailMessage, ComposeEmailBody
 * and PrepareEmailAttachment, and sends it. All workers share the queue, a per-account
 * remaining-limit table and one semaphore. Subject, body, format, attachments and counters come
 * from the injected view model. Rows are handed out with TryDequeue, so each row is taken by
 * exactly one worker.
 */
using System.Data;
using System.Text.RegularExpressions;
using Ookii.Dialogs.Wpf;
using System.Collections.ObjectModel;
using Email_Manager_Pro.Models.BulkMailerModels.ProMailerModels;
using Email_Manager_Pro.Services.GeneralFunctions;
using MimeKit;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Documents;
using System.Net.Security;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Email_Manager_Pro.Services.MailerFunctions
{
    internal class MailerFunction
    {
        /// <summary>
        /// Supplies the subject, body, HTML flag, attachments and thread count, and receives the
        /// sent and failed counts. These values are read again for every message, so a change
        /// during a run affects the messages built after it.
        /// </summary>
        private readonly ISenderServiceContract viewModel;

        public MailerFunction(ISenderServiceContract viewModel)
        {
            this.viewModel = viewModel;
        }

        /// <summary>
        /// Replaces every {name} token with the value of the row's column of that name. For "Hi
        /// {first}, {first}" with first = Ann, the first match replaces both occurrences and the
        /// second match finds nothing left to change. A null cell removes the token. A token naming
        /// no column, or a column that is not a string, makes Field throw. The error is then logged
        /// and the message is returned with that token and any later ones unfilled.
        /// </summary>
        public static string ReplacePlaceholders(string message, DataRow row)
        {
            try
            {
                // The tokens are found in the original template, not in the text as it is being
                // filled. An empty pair {} does not match the pattern and stays as written.
                foreach (Match match in Regex.Matches(message, @"\{([^}]+)\}"))
                {
                    string columnName = match.Groups[1].Value;
                    string replacement = row.Field<string>(columnName);
                    message = message.Replace(match.Value, replacement);
                }
            }
            catch (Exception err)
            {
                ErrorLogger.LogError(err);
            }

            return message;
        }

        /// <summary>
        /// Falls back to the unfilled template if filling throws. ReplacePlaceholders already
        /// catches and logs its own errors, so on failure a partly filled body is what normally
        /// comes back.
        /// </summary>
        public string ComposeEmailBody(DataRow emailRow, string messageTemplate)
        {
            string body = messageTemplate;
            try
            {
                body = ReplacePlaceholders(messageTemplate, emailRow);
            }
            catch (Exception err)
            {
                ErrorLogger.LogError(err);
            }

            return body;
        }

        /// <summary>
        /// Connects and logs in, with one 10-second timeout covering both steps together. MailKit's
        /// Auto option picks the TLS mode from the port and what the server offers. A timeout
        /// arrives as OperationCanceledException and is rethrown, which ends the caller's worker.
        /// Any other failure is logged, shown to the user and rethrown, so that account's worker
        /// ends without taking a row and the other accounts send the rest.
        /// </summary>
        public async Task ConnectAndAuthenticateSmtpClient(SmtpClient client,
            SmtpSettingModel currentSmtpServer, CancellationToken cancellationToken)
        {
            string server = currentSmtpServer.SmtpServer;
            int port = currentSmtpServer.SmtpPort;
            string username = currentSmtpServer.UserName;
            string password = currentSmtpServer.Password;
            // Set a shorter timeout of 10 seconds (adjust as needed)
            using var cts = new CancellationTokenSource(10000);
            try
            {
                await client.ConnectAsync(server, port, MailKit.Security.SecureSocketOptions.Auto, cts.Token);
                await client.AuthenticateAsync(username, password, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // The 10-second connect and login timeout ran out; pass it on.
                throw;
            }
            catch (Exception connectionError)
            {
                ErrorLogger.LogError(connectionError);
                CustomDialogService.ShowMessage(
                    "Failed to authenticate with the SMTP server. Please check your settings and try again.");
                throw;
            }
        }

        /// <summary>
        /// Puts the body first in a multipart/mixed entity and then appends the attachments in list
        /// order.
        /// </summary>
        private MimeEntity PrepareEmailAttachment(TextPart bodyPart, List<MimePart> attachments)
        {
            var mixedPart = new Multipart("mixed") { bodyPart };
            foreach (var attachment in attachments)
            {
                mixedPart.Add(attachment);
            }

            return mixedPart;
        }

        /// <summary>
        /// Starts a message with the account's sender name, its sender address and the current
        /// subject. The caller adds the recipient and the body.
        /// </summary>
        public MimeMessage PrepareEmailMessage(SmtpSettingModel currentSmtpServer)
        {
            var emailMessage = new MimeMessage();
            emailMessage.From.Add(new MailboxAddress(currentSmtpServer.FromName, currentSmtpServer.FromEmail));
            emailMessage.Subject = viewModel.Subject;
            return emailMessage;
        }

        // Sends every row of the table, one worker per SMTP account.
        public async Task SendEmailFunction(
            ObservableCollection<SmtpSettingModel> smtpSettingsCollection,
            DataTable allEmailDataTable,
            CancellationToken cancellationToken)
        {
            // Limits how many sends run at the same time across all accounts; it does not limit
            // the number of workers, which is always one per account. For example, with 5 accounts
            // and a thread count of 2, five connections stay open but only two send at once.
            int numberOfThreads = viewModel.ThreadCount;

            // Semaphore ensures no more than numberOfThreads operations occur simultaneously.
            var smtpSemaphore = new SemaphoreSlim(numberOfThreads);

            // Track the maximum allowed messages per SMTP server.
            var smtpServerLimits = new ConcurrentDictionary<SmtpSettingModel, int>(
                smtpSettingsCollection.ToDictionary(server => server, server => server.TotalLimit));

            // Create a thread-safe queue from the email data.
            var emailQueue = new ConcurrentQueue<DataRow>(allEmailDataTable.AsEnumerable());

            // Each account object may appear only once in the collection, because ToDictionary
            // above throws on a duplicate key before any worker starts. An empty table leaves the
            // queue empty, so every worker stops right after connecting.
            var workerTasks = new List<Task>();

            foreach (var smtpServer in smtpSettingsCollection)
            {
                // Each SMTP server gets one worker task that processes emails continuously.
                workerTasks.Add(Task.Run(async () =>
                {
                    // This client belongs to this worker alone. The outer finally disposes it even
                    // when connecting throws.
                    var client = new SmtpClient();
                    try
                    {
                        // Connect and authenticate the client using the cancellation token.
                        await ConnectAndAuthenticateSmtpClient(client, smtpServer, cancellationToken);
                        try
                        {
                            // Continuously process emails until there are no more or the cancellation token is triggered.
                            while (true)
                            {
                                // Cancellation is raised as an exception that passes through both
                                // finally blocks, so the client is disconnected and disposed.
                                cancellationToken.ThrowIfCancellationRequested();

                                // The limit is checked before a row is taken, so an account that
                                // has used up its limit leaves the remaining rows for the other
                                // accounts. Only a successful send lowers the limit. With
                                // TotalLimit 3, an account sends at most 3 messages, however many
                                // invalid addresses it skips.
                                if (!smtpServerLimits.TryGetValue(smtpServer, out int remainingMessages) ||
                                    remainingMessages <= 0 ||
                                    !emailQueue.TryDequeue(out DataRow emailRow))
                                    break;

                                // Validate the email address.
                                string emailToAddress = emailRow["email"].ToString();
                                // A rejected address still uses up its row and is counted as
                                // failed. It takes neither a unit of the account's limit nor a
                                // semaphore slot.
                                if (!EmailService.IsEmailValid(emailToAddress))
                                {
                                    viewModel.IncrementNumberOfFailedEmailsSent();
                                    continue;
                                }

                                // Compose the email body.
                                string emailBody = ComposeEmailBody(emailRow, viewModel.Body);

                                // Prepare the MimeMessage.
                                var emailMessage = PrepareEmailMessage(smtpServer);
                                // Each message gets exactly one recipient, with an empty display
                                // name.
                                emailMessage.To.Add(new MailboxAddress("", emailToAddress));

                                // The HTML check mark only changes the declared MIME subtype; the
                                // filled text is used unchanged.
                                var bodyPart = new TextPart(viewModel.HtmlMailCheckMark ? TextFormat.Html
                                    : TextFormat.Plain)
                                { Text = emailBody };
                                emailMessage.Body = (viewModel.Attachments != null && viewModel.Attachments.Count > 0)
                                    ? PrepareEmailAttachment(bodyPart, viewModel.Attachments)
                                    : bodyPart;

                                // Wait for an available slot in the semaphore.
                                await smtpSemaphore.WaitAsync(cancellationToken);
                                // The slot is taken only around the send, after the message is
                                // built, so composing a message never delays other workers.
                                try
                                {
                                    // Send the email using the cancellation token.
                                    await client.SendAsync(emailMessage, cancellationToken);
                                    // The message is counted only after SendAsync completes. An
                                    // exception from SendAsync skips both the count and the limit
                                    // decrement and ends this worker; the exception then comes out
                                    // of Task.WhenAll.
                                    viewModel.IncrementNumberOfEmailSent();

                                    // Atomically decrement the server-specific limit.
                                    smtpServerLimits.AddOrUpdate(
                                        smtpServer,
                                        addValue: 0,
                                        updateValueFactory:
                                        (_, currentLimit) => currentLimit > 0 ? currentLimit - 1 : 0);
                                }

                                finally
                                {
                                    // Released in finally so that a failed or cancelled send
                                    // cannot keep the slot and stall the other workers.
                                    smtpSemaphore.Release();
                                }
                            }
                        }
                        finally
                        {
                            // Passing true sends the SMTP QUIT command before the connection
                            // closes.
                            await client.DisconnectAsync(true, cancellationToken);
                        }
                    }
                    finally
                    {
                        client.Dispose();
                    }
                }, cancellationToken));
            }

            // Wait for all worker tasks across all SMTP servers to finish.
            await Task.WhenAll(workerTasks);
        }
    }
}
