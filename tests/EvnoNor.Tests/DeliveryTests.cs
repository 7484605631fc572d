/*
 * Sends an application-update alert and checks what the mail API receives. An email address gets
 * the HTML body with its disclaimer, its unsubscribe link and a token. A phone address gets plain
 * text and the subject from the resources. A send the API refuses is logged on each failed try.
 */
using System.IO;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class DeliveryTests
    {
        readonly StandIns stand;

        public DeliveryTests(StandIns stand)
        {
            this.stand = stand;
        }

        static void CheckForUpdate(EvnoNor service)
        {
            StandIns.Call(StandIns.Field<CMonitor>(service, "m_monitor"), "checkApplicationUpdate");
        }

        [Fact]
        public void AnEmailRecipientGetsTheHtmlBodyWithDisclaimerAndUnsubscribeLink()
        {
            stand.Lista("config", "2.1.0");
            CheckForUpdate(stand.NewService());
            Message message = Assert.Single(stand.Messages());
            Assert.Equal(StandIns.Email, message.To);
            Assert.Equal("SSD Dashboard: an alert about your drives", message.Subject);
            Assert.StartsWith("<html><body><p>A new version", message.Body);
            // The unsubscribe link is built from the server URL, the email_alerts folder and the
            // culture name, here en-US.
            Assert.Contains("because you turned on alerts in SSD Dashboard. <a href='http://127.0.0.1:18080/ssd_dashboard/email_alerts/en-US/unsubscribe.html'>", message.Body);
            Assert.NotNull(message.Token);
        }

        [Fact]
        public void APhoneRecipientGetsThePlainTextWithTheTextLinkAndTheResourceSubject()
        {
            stand.Lista("config", "2.1.0");
            // With this address the alert goes out as a text message, not as HTML mail.
            CheckForUpdate(stand.NewService(email: "5551234567@sms.example"));
            Message message = Assert.Single(stand.Messages());
            Assert.Equal("5551234567@sms.example", message.To);
            Assert.Equal("SSD Dashboard alert", message.Subject);
            Assert.Equal("SSD Dashboard: a new version is available. Stop these texts: http://downloads.example/us.htm", message.Body);
        }

        [Fact]
        public void AFailedSendIsTriedTwiceMore()
        {
            stand.Lista("config", "2.1.0");
            string template = Path.Combine(stand.Server, "ssd_dashboard/email_alerts/en-US/application_update.html");
            string original = File.ReadAllText(template);
            // A double quote breaks the JSON message, so the mail API refuses every try.
            File.WriteAllText(template, original.Replace("A new version", "A \"new\" version"));
            try
            {
                CheckForUpdate(stand.NewService());
            }
            finally
            {
                // The template is restored in finally because the server folder is shared with the
                // other tests.
                File.WriteAllText(template, original);
            }
            Assert.Empty(stand.Messages());
            // Each refused try leaves its own numbered log line, and no message arrives.
            Assert.Contains("Try 1. Failed to send email: Application Update", stand.EventLog());
            Assert.Contains("Try 2. Failed to send email: Application Update", stand.EventLog());
        }
    }
}
