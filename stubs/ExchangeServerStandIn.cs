// Stand-in for an Exchange server: an HttpListener on a loopback prefix that takes the messages
// that EmailMessage.SendAndSaveCopy posts and keeps each, with the user name and password that
// came with it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Stubs
{
    public class ExchangeMessage
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
        public Dictionary<string, byte[]> Attachments { get; set; }
    }

    public sealed class ExchangeServerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };

        public ExchangeServerStandIn(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public ConcurrentQueue<ExchangeMessage> Messages { get; } = new ConcurrentQueue<ExchangeMessage>();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // HttpListener with Basic authentication only parses the credentials and keeps
                // whatever password arrives, whereas a real Exchange server checks them and
                // refuses wrong ones.
                var identity = (HttpListenerBasicIdentity)context.User.Identity;
                XElement message;
                using (var reader = new StreamReader(context.Request.InputStream))
                    message = XElement.Parse(reader.ReadToEnd());
                Messages.Enqueue(new ExchangeMessage
                {
                    UserName = identity.Name,
                    Password = identity.Password,
                    Subject = (string)message.Element("Subject"),
                    Body = (string)message.Element("Body"),
                    To = message.Elements("To").Select(a => a.Value).ToList(),
                    Attachments = message.Elements("Attachment").ToDictionary(a => (string)a.Attribute("Name"), a => Convert.FromBase64String(a.Value))
                });
                // Answers with an empty success response, where Exchange would send back a SOAP
                // reply.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
