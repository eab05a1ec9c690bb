/*
 * Sends an HTML email built from a template file, unless the notification email settings turn
 * email off. Entity short codes in the template are replaced first, then each custom short code.
 * The subject is then read from a meta tag in that finished body and passed through short-code
 * replacement again. Delivery uses an SSL SMTP connection set up from the same settings, and a
 * failed send is swallowed, so callers get no error from it.
 */
using Garmerio.API.Models.Settings;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.Shared.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    public class EmailService : IEmailService
    {
        private readonly IEntityService entityService;

        private readonly IShortCodeService shortcodeService;

        public EmailService(IEntityService entityService, IShortCodeService shortcodeService)
        {
            this.entityService = entityService;
            this.shortcodeService = shortcodeService;
        }

        public async Task SendEmail(string templateFilename, string recipientEmail, string recipientName = null, Dictionary<string, object> customShortCodes = null, params DataEntity[] entities)
        {
            NotificationsEmailSettings emailSettings = await entityService.GetSetting<NotificationsEmailSettings>();
            if (!emailSettings.UseEmail)
            {
                return;
            }

            using (MailMessage msg = new MailMessage())
            {
                // The template is read from an EmailTemplates folder beside the executable, so a
                // missing file throws here before anything is sent.
                string body = shortcodeService.ReplaceShortCodes(File.ReadAllText(await MediaService.GetExecutablePath() + Path.DirectorySeparatorChar + "EmailTemplates" + Path.DirectorySeparatorChar + templateFilename), entities);

                if (customShortCodes != null)
                {
                    foreach (KeyValuePair<string, object> kv in customShortCodes)
                    {
                        // Custom keys are wrapped in braces, so a key "Name" replaces every
                        // "{Name}" in the body.
                        body = body.Replace("{" + kv.Key + "}", kv.Value.ToString());
                    }
                }

                msg.To.Add(new MailAddress(recipientEmail, recipientName));
                msg.From = new MailAddress(emailSettings.SenderEmail);
                // The subject is taken from the body after all replacements, so custom codes
                // inside the meta tag are already filled in.
                msg.Subject = shortcodeService.ReplaceShortCodes(GetEmailSubject(body), entities);
                msg.IsBodyHtml = true;
                msg.Body = body;

                SmtpClient client = new()
                {
                    Host = emailSettings.SMTPServer,
                    Port = emailSettings.SMTPPort,
                    EnableSsl = true,
                    Credentials = new NetworkCredential(emailSettings.SMTPUsername, emailSettings.SMTPPassword)
                };

                using (client)
                {
                    try
                    {
                        await client.SendMailAsync(msg);
                    }
                    catch
                    {
                        // Do nothing, fail silently
                    }
                }
            }
        }

        private string GetEmailSubject(string body)
        {
            string result = string.Empty;
            // Only a tag written in exactly this form is found, and with no match the subject
            // stays empty.
            Match match = new Regex("<meta name=\"subject\" content=\"(.*)\" />").Match(body);
            if (match.Success)
            {
                result = match.Groups[1].Value;
            }

            return result;
        }
    }
}
