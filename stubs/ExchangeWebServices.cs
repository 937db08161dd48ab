// Stand-in for the EWS Managed API (NuGet package Microsoft.Exchange.WebServices), which is not
// served here: only the members that MailUtility calls. SendAndSaveCopy posts the message as XML
// over HTTP to service.Url, with the credentials as Basic authentication, and throws when the
// answer is not a success.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2010_SP1
    }

    public class WebCredentials
    {
        public WebCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    public class ExchangeService
    {
        /// <summary>
        /// Ignores the requested version, which the real class keeps.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public void AutodiscoverUrl(string emailAddress)
        {
            // Builds the URL from the text after the last @, with no Autodiscover lookup, unlike
            // the real method.
            Url = new Uri("https://" + emailAddress.Split('@').Last() + "/EWS/Exchange.asmx");
        }
    }

    public class AttachmentCollection : List<KeyValuePair<string, byte[]>>
    {
        public void AddFileAttachment(string name, byte[] content)
        {
            Add(new KeyValuePair<string, byte[]>(name, content));
        }
    }

    public class EmailMessage
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly ExchangeService service;

        public EmailMessage(ExchangeService service)
        {
            this.service = service;
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> ToRecipients { get; } = new List<string>();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        /// <summary>
        /// Posts plain XML and saves no copy, unlike the real EWS request, which also files the
        /// mail in Sent Items.
        /// </summary>
        public void SendAndSaveCopy()
        {
            var message = new XElement("Message",
                new XElement("Subject", Subject),
                new XElement("Body", Body),
                ToRecipients.Select(a => new XElement("To", a)),
                Attachments.Select(a => new XElement("Attachment", new XAttribute("Name", a.Key), Convert.ToBase64String(a.Value))));
            var credentials = Encoding.UTF8.GetBytes(service.Credentials.UserName + ":" + service.Credentials.Password);
            var request = new HttpRequestMessage(HttpMethod.Post, service.Url)
            {
                Content = new StringContent(message.ToString(), Encoding.UTF8, "text/xml")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
            Client.SendAsync(request).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }
    }
}
