// Stand-in for the Azure.Communication.Email client, which can't be had here.
// Send never uses the network: it delivers each message as one file into the mail folder,
// named by the environment variable MAIL_FOLDER (default: the folder "mail" in the working directory).
using Azure;

namespace Azure.Communication.Email
{
    public class EmailClient
    {
        public EmailClient(string connectionString)
        {
        }

        public EmailSendOperation Send(WaitUntil wait, EmailMessage message)
        {
            var folder = Environment.GetEnvironmentVariable("MAIL_FOLDER") ?? "mail";
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(folder, id + ".eml"),
                $"From: {message.Sender}\nTo: {message.Recipient}\nSubject: {message.Content.Subject}\n\n{message.Content.Html}");
            return new EmailSendOperation(id);
        }
    }

    public class EmailContent
    {
        public EmailContent(string subject)
        {
            Subject = subject;
        }

        public string Subject { get; }
        public string? PlainText { get; set; }
        public string? Html { get; set; }
    }

    public class EmailMessage
    {
        public EmailMessage(string sender, string recipient, EmailContent content)
        {
            Sender = sender;
            Recipient = recipient;
            Content = content;
        }

        public string Sender { get; }
        public string Recipient { get; }
        public EmailContent Content { get; }
    }

    public class EmailSendOperation
    {
        public EmailSendOperation(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
