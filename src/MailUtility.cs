/*
 * Sends e-mail through either SMTP or Exchange Web Services, using settings read from a
 * database-backed configuration list. The public SendMail and SendMailAsync methods first run a
 * stored procedure on the recipient string to choose between two SMTP key sets, then load the
 * settings into instance fields. A second stored procedure supplies an allowed-address list that
 * filters the recipients. The chosen engine then sends the mail. Because the loaders and senders
 * share these fields, a load must happen before any private send method runs, and each public call
 * does this itself.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;
using log4net.Config;
using Microsoft.Exchange.WebServices.Data;
using SoldeVex.Core.AppConfiguration;
using SoldeVex.ERP.Data.Access;
using SoldeVex.ERP.Data.Contract.Core.Workflow;
using System.Linq;

namespace SoldeVex.Core.MailUtility
{
    /// <summary>
    /// Holds one set of mail settings per instance; each public send call reloads them, so values
    /// from an earlier call survive only where the new load does not assign them.
    /// </summary>
    public class MailUtility
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection on the current method.
        /// </summary>
        private static readonly ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// When it has subscribers, its handlers are attached to asynchronous SMTP sends in place
        /// of SendCompletedCallback. They receive the token passed to SendMailAsync as UserState.
        /// </summary>
        public event System.Net.Mail.SendCompletedEventHandler SendMailCompleted;
        /// <summary>
        /// Picks the transport. A configuration value of "1" selects EXCHANGE, and any other value,
        /// including a missing one, selects SMTP.
        /// </summary>
        private enum MailEngine
        {
            SMTP,
            EXCHANGE
        }

        /// <summary>
        /// Starts as SMTP and keeps its last assigned value if a later load throws before reaching
        /// the engine choice.
        /// </summary>
        private MailEngine mailEngine = MailEngine.SMTP;
        private string mailFrom;
        private string mailPass;
        private string mailHost;
        private string mailDomain;
        /// <summary>
        /// Set by bool.TryParse, so an unparsable or missing SmtpSslEnabled value leaves it false
        /// rather than keeping the previous value.
        /// </summary>
        private bool mailSslEnable;
        /// <summary>
        /// Default SMTP port, kept when the configured port is missing or not an integer.
        /// </summary>
        private int mailPort = 25;
        /// <summary>
        /// SmtpClient timeout in milliseconds; 10000 is ten seconds and is kept when the configured
        /// value does not parse.
        /// </summary>
        private int mailTimeout = 10000;
        /// <summary>
        /// Set by bool.TryParse like mailSslEnable, so an invalid flag reads as false and the
        /// password is then used as stored.
        /// </summary>
        private bool mailPassEncEnable;
        /// <summary>
        /// Blank leaves the process-wide protocol setting as it is; "tls" in any case selects TLS
        /// 1.0, and any other text selects TLS 1.2.
        /// </summary>
        private string mailSecurityProtocol;

        /// <summary>
        /// Used both to build the configuration Workflow and to run the recipient stored
        /// procedures, so every send path needs it to be non-null.
        /// </summary>
        private DbAccess dbaccess;

        /// <summary>
        /// A null argument leaves dbaccess at its default null, and the first database call in
        /// SendMail or SendMailAsync then throws.
        /// </summary>
        public MailUtility(DbAccess _dbaccess)
        {
            if (_dbaccess != null)
                dbaccess = _dbaccess;
        }

        /// <summary>
        /// Fills the mail fields from the first key set (SmtpUser, SmtpHost, SmtpPort and so on).
        /// Keys are matched case-insensitively, and the first match wins. A missing key yields
        /// null. Any exception is logged and swallowed, so the fields assigned before the failure
        /// remain as they are.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                var workflow = new SoldeVex.Core.AppConfiguration.Workflow(dbaccess);
                // Loads the full name/value list for the fixed arguments shown; every setting
                // below is picked from this one list.
                var list = workflow.LoadDbConfiguration("00000", "");
                // FirstOrDefault returns null when no entry named MailEngine exists, which selects
                // SMTP below.
                var mailenginenumber = list
                                       .Where(a => a.name.ToLower() == "MailEngine".ToLower())
                                       .Select(a => a.value).FirstOrDefault();
                string strmailPassEncEnable;

                if (!string.IsNullOrWhiteSpace(mailenginenumber) && mailenginenumber.Equals("1"))
                {
                    this.mailEngine = MailEngine.EXCHANGE;
                    this.mailFrom = list
                                    .Where(a => a.name.ToLower() == "ExchangeUser".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailPass = list.Where(a => a.name.ToLower() == "ExchangePassword".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailHost = list.Where(a => a.name.ToLower() == "ExchangeHost".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    // The Exchange branch reads no port, timeout, SSL, domain or protocol values,
                    // so those fields keep their defaults or whatever an earlier load set.
                    strmailPassEncEnable = list.Where(a => a.name.ToLower() == "ExchangePasswordIsEncript".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                }
                else
                {
                    this.mailEngine = MailEngine.SMTP;
                    this.mailFrom = list
                                    .Where(a => a.name.ToLower() == "SmtpUser".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailPass = list.Where(a => a.name.ToLower() == "SmtpPassword".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailHost = list.Where(a => a.name.ToLower() == "SmtpHost".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailDomain = list.Where(a => a.name.ToLower() == "SmtpDomain".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailSecurityProtocol = list.Where(a => a.name.ToLower() == "SmtpSecurityProtocol".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailtimeout = list.Where(a => a.name.ToLower() == "SmtpTimeout".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailsslenable = list.Where(a => a.name.ToLower() == "SmtpSslEnabled".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailport = list.Where(a => a.name.ToLower() == "SmtpPort".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    strmailPassEncEnable = list.Where(a => a.name.ToLower() == "SmtpPasswordIsEncript".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();

                    // On a failed parse only an error is logged, and mailTimeout keeps its
                    // previous value. For example, "abc" leaves 10000 on a fresh instance.
                    if (!int.TryParse(strmailtimeout, out var timeout))
                        Log.Error("SmtpTimeout:" + strmailtimeout + " is't valid int");
                    else
                        this.mailTimeout = timeout;

                    // TryParse writes into the field directly, so a failure sets mailSslEnable to
                    // false.
                    if (!bool.TryParse(strmailsslenable, out this.mailSslEnable))
                        Log.Error("SmtpSslEnabled:" + strmailsslenable + " is't valid bool");

                    if (!int.TryParse(strmailport, out var port))
                        Log.Error("SmtpPort:" + strmailport + " is't valid int");
                    else
                        this.mailPort = port;
                }

                // A missing or invalid flag logs an error, leaves mailPassEncEnable false and
                // keeps mailPass undecoded.
                if (bool.TryParse(strmailPassEncEnable, out this.mailPassEncEnable))
                {
                    if (this.mailPassEncEnable)
                    {
                        try
                        {
                            // The stored password is Base64 text whose bytes are read as UTF-8.
                            // For example, "cGFzcw==" becomes "pass". If decoding fails, mailPass
                            // keeps the raw stored text.
                            var byteArray = System.Convert.FromBase64String(this.mailPass);
                            this.mailPass = System.Text.Encoding.UTF8.GetString(byteArray);
                        }
                        catch (Exception ex)
                        {
                            var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                            Log.Error("SmtpPassword:" + s);
                        }
                    }
                }
                else
                {
                    Log.Error("SmtpPasswordIsEncript:" + strmailPassEncEnable + " is't valid bool");
                }
            }
            catch (Exception ex)
            {
                // Builds one log line from the message plus either the inner exception or the
                // stack trace; the same pattern is used in every catch below.
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }
        }

        /// <summary>
        /// Same as LoadConfiguration, but the SMTP user, password, host, timeout, SSL, port and
        /// encryption flag come from keys ending in "2". Domain and security protocol still come
        /// from the unsuffixed keys, and the Exchange branch reads the same keys as the first
        /// loader.
        /// </summary>
        private void LoadConfiguration2()
        {
            try
            {
                var workflow = new SoldeVex.Core.AppConfiguration.Workflow(dbaccess);
                var list = workflow.LoadDbConfiguration("00000", "");
                var mailenginenumber = list
                                       .Where(a => a.name.ToLower() == "MailEngine".ToLower())
                                       .Select(a => a.value).FirstOrDefault();
                string strmailPassEncEnable;

                if (!string.IsNullOrWhiteSpace(mailenginenumber) && mailenginenumber.Equals("1"))
                {
                    this.mailEngine = MailEngine.EXCHANGE;
                    this.mailFrom = list
                                    .Where(a => a.name.ToLower() == "ExchangeUser".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailPass = list.Where(a => a.name.ToLower() == "ExchangePassword".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailHost = list.Where(a => a.name.ToLower() == "ExchangeHost".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    strmailPassEncEnable = list.Where(a => a.name.ToLower() == "ExchangePasswordIsEncript".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                }
                else
                {
                    this.mailEngine = MailEngine.SMTP;
                    this.mailFrom = list
                                    .Where(a => a.name.ToLower() == "SmtpUser2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailPass = list.Where(a => a.name.ToLower() == "SmtpPassword2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailHost = list.Where(a => a.name.ToLower() == "SmtpHost2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    // SmtpDomain and SmtpSecurityProtocol have no "2" variant, so both SMTP key
                    // sets share them.
                    this.mailDomain = list.Where(a => a.name.ToLower() == "SmtpDomain".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    this.mailSecurityProtocol = list.Where(a => a.name.ToLower() == "SmtpSecurityProtocol".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailtimeout = list.Where(a => a.name.ToLower() == "SmtpTimeout2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailsslenable = list.Where(a => a.name.ToLower() == "SmtpSslEnabled2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    var strmailport = list.Where(a => a.name.ToLower() == "SmtpPort2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();
                    strmailPassEncEnable = list.Where(a => a.name.ToLower() == "SmtpPasswordIsEncript2".ToLower())
                                    .Select(a => a.value)
                                    .FirstOrDefault();

                    if (!int.TryParse(strmailtimeout, out var timeout))
                        Log.Error("SmtpTimeout2:" + strmailtimeout + " is't valid int");
                    else
                        this.mailTimeout = timeout;

                    if (!bool.TryParse(strmailsslenable, out this.mailSslEnable))
                        Log.Error("SmtpSslEnabled2:" + strmailsslenable + " is't valid bool");

                    if (!int.TryParse(strmailport, out var port))
                        Log.Error("SmtpPort2:" + strmailport + " is't valid int");
                    else
                        this.mailPort = port;
                }

                if (bool.TryParse(strmailPassEncEnable, out this.mailPassEncEnable))
                {
                    if (this.mailPassEncEnable)
                    {
                        try
                        {
                            var byteArray = System.Convert.FromBase64String(this.mailPass);
                            this.mailPass = System.Text.Encoding.UTF8.GetString(byteArray);
                        }
                        catch (Exception ex)
                        {
                            var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                            Log.Error("SmtpPassword2:" + s);
                        }
                    }
                }
                else
                {
                    Log.Error("SmtpPasswordIsEncript2:" + strmailPassEncEnable + " is't valid bool");
                }
            }
            catch (Exception ex)
            {
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }
        }

        /// <summary>
        /// Accepts a server certificate only when the framework found no chain, name or
        /// availability errors. It is installed process-wide through ServicePointManager, so it
        /// affects every connection in the process.
        /// </summary>
        public static bool OnValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends with no attachment: an empty file name skips the attachment step in the full
        /// overload.
        /// </summary>
        private bool SendMailExchange(string to, string subject, string body)
        {

            return SendMailExchange(to, subject, body, string.Empty, new byte[0]);
        }

        /// <summary>
        /// Returns true only when SendAndSaveCopy completes without throwing. An empty recipient
        /// string returns false, and any exception, including a null mailFrom, is logged and
        /// returns false.
        /// </summary>
        private bool SendMailExchange(string to, string subject, string body, string fileAttachedName, byte[] fileAttachedContents)
        {
            bool result = true;

            // Set before the try block and left in place afterwards, so it stays the process-wide
            // validator for later HTTPS calls as well.
            ServicePointManager.ServerCertificateValidationCallback = OnValidationCallback;

            try
            {
                if (string.IsNullOrWhiteSpace(to))
                    return false;

                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                service.Credentials = new WebCredentials(mailFrom.Split('@').First(), mailPass);
                // A configured host is used as the service URL. Without one, Autodiscover resolves
                // the endpoint from the mailFrom address.
                if (!string.IsNullOrWhiteSpace(mailHost))
                    service.Url = new Uri(mailHost);
                else
                    service.AutodiscoverUrl(mailFrom);

                EmailMessage message = new EmailMessage(service);
                message.Subject = subject;
                message.Body = body;
                // Recipients are comma-separated; RemoveEmptyEntries drops empty pieces such as
                // the one after a trailing comma.
                var sTo = to.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in sTo)
                {
                    message.ToRecipients.Add(s);
                }

                if (!string.IsNullOrWhiteSpace(fileAttachedName))
                {
                    // Attached only when a name is given, so the empty byte array from the short
                    // overload never becomes an attachment.
                    message.Attachments.AddFileAttachment(fileAttachedName, fileAttachedContents);
                }

                Log.Debug("---start setup---");
                Log.Debug("ExchangeService  : Exchange2010_SP1");
                Log.Debug("UserName         :" + mailFrom);
                Log.Debug("Password         : not show");
                Log.Debug("Host             :" + mailHost);
                Log.Debug("AutoDiscoverUrl  :" + string.IsNullOrWhiteSpace(mailHost));
                Log.Debug("---end setup---");

                Log.Debug("Send " + to);

                // Sends the message and keeps a copy in the sender's Sent Items.
                message.SendAndSaveCopy();

                Log.Debug("Sent " + to);
            }
            catch (Exception ex)
            {
                result = false;
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }

            return result;
        }

        /// <summary>
        /// Passes an empty attachment name and an empty byte array, which makes the full overload
        /// skip the attachment.
        /// </summary>
        private bool SendMailSmtp(string from, string to, string cc, string subject, string body,
                                  string smtphost, string smtp_user, string smtp_password,
                                  int smtp_port, bool enablessl,
                                  int smtp_timeout, string smtp_domain, string smtp_security_protocol)
        {

            return SendMailSmtp( from,  to,  cc,  subject,  body,
                                   smtphost,  smtp_user,  smtp_password,
                                   smtp_port,  enablessl,
                                   smtp_timeout,  smtp_domain,  smtp_security_protocol, string.Empty, new byte[0]);
        }

        /// <summary>
        /// Sends synchronously and returns true only after smtp.Send returns. Invalid addresses, a
        /// null from, to or cc, and network failures are logged and return false. The finally block
        /// disposes the client and the message on every path.
        /// </summary>
        private bool SendMailSmtp(string from, string to, string cc, string subject, string body,
                                  string smtphost, string smtp_user, string smtp_password,
                                  int smtp_port, bool enablessl,
                                  int smtp_timeout, string smtp_domain, string smtp_security_protocol, string fileAttachedName, byte[] fileAttachedContents)
        {
            bool result = false;
            MailMessage mail = null;
            SmtpClient smtp = null;
            try
            {
                mail = new MailMessage();
                mail.From = new MailAddress(from);
                // Split on commas with empty pieces removed. Each piece must parse as a
                // MailAddress, or the exception ends the send with false.
                var sTo = to.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in sTo)
                {
                    mail.To.Add(new MailAddress(s));
                }

                // SendMail passes "" here, which splits into no entries, so no CC is added.
                var sCC = cc.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in sCC)
                {
                    mail.CC.Add(new MailAddress(s));
                }

                mail.Subject = subject;
                mail.Body = body;
                // The body is always sent as HTML.
                mail.IsBodyHtml = true;

                if (!string.IsNullOrWhiteSpace(fileAttachedName))
                {
                    // The stream is not disposed here; disposing the MailMessage in finally also
                    // disposes its attachments.
                    var ms = new System.IO.MemoryStream(fileAttachedContents);
                    var attachment = new System.Net.Mail.Attachment(ms, fileAttachedName, "application/octet-stream");
                    mail.Attachments.Add(attachment);
                }

                // The credentials set in this initializer are replaced at the next step, so the
                // user name that reaches the server is smtp_user, not from.
                smtp = new SmtpClient
                {
                    Credentials = !string.IsNullOrWhiteSpace(smtp_domain) ?
                            new NetworkCredential(from, smtp_password, smtp_domain) :
                            new NetworkCredential(from, smtp_password),
                    EnableSsl = enablessl,
                    Timeout = smtp_timeout
                };

                // Passes smtp_domain even when it is null or empty. The host, port, SSL and
                // timeout are assigned after the initializer.
                smtp.Credentials = new NetworkCredential(smtp_user, smtp_password, smtp_domain);
                smtp.Host = smtphost;
                smtp.Port = smtp_port;
                smtp.EnableSsl = enablessl;
                smtp.Timeout = smtp_timeout;

                // ServicePointManager.SecurityProtocol is global to the process, so the chosen
                // version also applies to other connections opened afterwards.
                if (!string.IsNullOrWhiteSpace(smtp_security_protocol))
                {
                    if (smtp_security_protocol.ToLower() == "tls")
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    else
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // Installs the same no-errors-only certificate rule as OnValidationCallback,
                // replacing whatever validator was set before, process-wide.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                // NetworkCredential answers GetCredential with itself, so these values are the
                // smtp_user and smtp_domain assigned above, read back only for the debug log.
                var username = smtp.Credentials.GetCredential(string.Empty, 0, string.Empty).UserName;
                var userdomain = smtp.Credentials.GetCredential(string.Empty, 0, string.Empty).Domain;

                Log.Debug("---start setup---");
                Log.Debug("ClientCertificates     :" + smtp.ClientCertificates);
                Log.Debug("Credentials");
                Log.Debug("            UserName   :" + username);
                Log.Debug("            Password   :not show");
                Log.Debug("            Domain     :" + userdomain);
                Log.Debug("DeliveryMethod         :" + smtp.DeliveryMethod.ToString());
                Log.Debug("EnableSsl              :" + string.Format("{0}", smtp.EnableSsl));
                Log.Debug("Host                   :" + smtp.Host);
                Log.Debug("PickupDirectoryLocation:" + smtp.PickupDirectoryLocation);
                Log.Debug("Port                   :" + string.Format("{0}", smtp.Port));
                Log.Debug("ServicePoint           :" + smtp.ServicePoint);
                Log.Debug("TargetName             :" + smtp.TargetName);
                Log.Debug("Timeout                :" + string.Format("{0}", smtp.Timeout));
                Log.Debug("UseDefaultCredentials  :" + string.Format("{0}", smtp.UseDefaultCredentials));
                Log.Debug("SecurityProtocolType   :" + string.Format("{0}", ServicePointManager.SecurityProtocol));
                Log.Debug("---end setup---");

                Log.Debug("Send " + mail.To.ToString());

                smtp.Send(mail);

                Log.Debug("Sent " + mail.To.ToString());

                result = true;
            }
            catch (Exception ex)
            {
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }
            finally
            {
                // Runs after both success and failure; the null checks cover an exception thrown
                // before either object was created.
                smtp?.Dispose();
                mail?.Dispose();
            }

            return result;
        }
        /// <summary>
        /// Default completion handler used when SendMailCompleted has no subscribers. It only logs
        /// the outcome, keyed by the token passed as the user state.
        /// </summary>
        private void SendCompletedCallback(Object sender, AsyncCompletedEventArgs e)
        {
            // The user state is the token string handed to SendAsync in SendMailSmtpAsync.
            var token = (string)e.UserState;
            
            // Checked independently of the error test below, so a cancelled send also produces one
            // of the two messages that follow.
            if (e.Cancelled)
            {
                Log.Debug(string.Format("Smtp Message sending canceled {0}",token));
                //cancelled
            }
            if (e.Error != null)
            {
                Log.Debug(string.Format("Smtp Message sending error {0}:{1}",token, e.Error));
                //error
            }
            else
            {
                Log.Debug(string.Format("Smtp Message sent {0}", token));
                //send complete
            }
        }

        /// <summary>
        /// Starts an asynchronous SMTP send with no attachment and returns true once SendAsync has
        /// been called without throwing. The real outcome arrives later through the SendCompleted
        /// handlers. Exceptions raised while building the message or starting the send are logged
        /// and return false.
        /// </summary>
        private bool SendMailSmtpAsync(string from, string to, string cc, string subject, string body,
                                    string smtphost, string smtp_user, string smtp_password,
                                    int smtp_port, bool enablessl,
                                    int smtp_timeout, string smtp_domain, string smtp_security_protocol,string token)
        {
            bool result = false;
            try
            {
                // Not wrapped in using, because the message must outlive this method until the
                // send completes; it is disposed by the completion handler added below.
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(from);
                var sTo = to.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in sTo)
                {
                    mail.To.Add(new MailAddress(s));
                }

                var sCC = cc.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in sCC)
                {
                    mail.CC.Add(new MailAddress(s));
                }

                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = true;

                // As in the synchronous path, these credentials are overwritten on the next step
                // by smtp_user, smtp_password and smtp_domain.
                SmtpClient smtp = new SmtpClient
                {
                    Credentials = !string.IsNullOrWhiteSpace(smtp_domain) ?
                        new NetworkCredential(from, smtp_password, smtp_domain) :
                        new NetworkCredential(from, smtp_password),
                    EnableSsl = enablessl,
                    Timeout = smtp_timeout
                };

                smtp.Credentials = new NetworkCredential(smtp_user, smtp_password, smtp_domain);
                smtp.Host = smtphost;
                smtp.Port = smtp_port;
                smtp.EnableSsl = enablessl;
                smtp.Timeout = smtp_timeout;

                if (!string.IsNullOrWhiteSpace(smtp_security_protocol))
                {
                    if (smtp_security_protocol.ToLower() == "tls")
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    else
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                ServicePointManager.ServerCertificateValidationCallback =
                    delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                var username = smtp.Credentials.GetCredential(string.Empty, 0, string.Empty).UserName;
                var userdomain = smtp.Credentials.GetCredential(string.Empty, 0, string.Empty).Domain;

                Log.Debug("---start setup---");
                Log.Debug("ClientCertificates     :" + smtp.ClientCertificates);
                Log.Debug("Credentials");
                Log.Debug("            UserName   :" + username);
                Log.Debug("            Password   :not show");
                Log.Debug("            Domain     :" + userdomain);
                Log.Debug("DeliveryMethod         :" + smtp.DeliveryMethod.ToString());
                Log.Debug("EnableSsl              :" + string.Format("{0}", smtp.EnableSsl));
                Log.Debug("Host                   :" + smtp.Host);
                Log.Debug("PickupDirectoryLocation:" + smtp.PickupDirectoryLocation);
                Log.Debug("Port                   :" + string.Format("{0}", smtp.Port));
                Log.Debug("ServicePoint           :" + smtp.ServicePoint);
                Log.Debug("TargetName             :" + smtp.TargetName);
                Log.Debug("Timeout                :" + string.Format("{0}", smtp.Timeout));
                Log.Debug("UseDefaultCredentials  :" + string.Format("{0}", smtp.UseDefaultCredentials));
                Log.Debug("SecurityProtocolType   :" + string.Format("{0}", ServicePointManager.SecurityProtocol));
                Log.Debug("---end setup---");

                Log.Debug("Send " + mail.To.ToString());

                // new SendCompletedEventHandler(this.SendMailCompleted) wraps the event's current
                // invocation list, so subscribers added after this point are not called for this
                // send.
                if (this.SendMailCompleted == null)
                    smtp.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(SendCompletedCallback);
                else
                    smtp.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(this.SendMailCompleted);
                // Added last, so it runs after the logging or subscriber handler has seen the
                // result. Disposing here frees the client and the message once the send finishes.
                smtp.SendCompleted += (sender, e) => { smtp.Dispose(); mail.Dispose(); };

                // Returns immediately; the token comes back as UserState in every SendCompleted
                // handler.
                smtp.SendAsync(mail, token);

                Log.Debug("Sent " + mail.To.ToString());

                // True here means only that the send was started; failures that happen later show
                // up in the completion handlers.
                result = true;
            }
            catch (Exception ex)
            {
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }

            return result;
        }

        /// <summary>
        /// Sends without an attachment through the full overload.
        /// </summary>
        public bool SendMail(string to, string subject, string body)
        {
            return SendMail(to, subject, body, string.Empty, new byte[0]);
        }

        /// <summary>
        /// Picks the SMTP key set from the first stored procedure's result for the recipient
        /// string, and takes the allowed-address list from the second. It sends only to recipients
        /// found in that list, on the configured engine. Returns false when no recipient survives
        /// the filter or the engine reports a failure. A null to passes the SQL formatting but
        /// throws NullReferenceException at the filtering step, because nothing in this method
        /// catches it.
        /// </summary>
        public bool SendMail(string to, string subject, string body, string fileAttachedName, byte[] fileAttachedContents)
        {
            bool _result = false;

            var sql = string.Format(" EXEC DORRILIN_ESS_MAIL_COMPID '{0}'", (to ?? string.Empty).Replace("'", "''"));
           
            DBParameter[] inputParameters = new DBParameter[] { };
            DBParameter[] outputParameters = new DBParameter[] { };
            var errMsg = string.Empty;
            Log.Info("Async String" + sql);
            // The empty parameter arrays mean all input travels inside the SQL text built above.
            var listdict = dbaccess.ExecuteToDictionary(inputParameters, ref outputParameters, false, sql, ref errMsg);
            Log.Info("Async Get EmpID" + listdict);
            // Any returned row selects the "2" key set; no rows selects the first.
            if (listdict.Count() > 0)
			{
                LoadConfiguration2();
                Log.Info("Async Load SMTP2");
			}
			else
			{
                LoadConfiguration();
                Log.Info("Async Load SMTP1");
			}
            
            var sql2 = string.Format(" EXEC DORRILIN_ESS_MAIL_COMPID_CCHR '{0}'", (to ?? string.Empty).Replace("'", "''"));

            DBParameter[] inputParameters2 = new DBParameter[] { };
            DBParameter[] outputParameters2 = new DBParameter[] { };
            var errMsg2 = string.Empty;
            var listdict2 = dbaccess.ExecuteToDictionary(inputParameters2, ref outputParameters2, false, sql2, ref errMsg2);
            Log.Info("Email To : " + to);
            string emailCC = string.Empty;
            if (listdict2.Count() > 0)
            {
                // Only the EmailCC column of the first row is used as the allowed-address list.
                emailCC = listdict2.FirstOrDefault()["EmailCC"].ToString();
                Log.Info("EmailCC: " + emailCC);
            }
            // With no rows from the second query, emailCC stays empty, this list is empty, and
            // every recipient is filtered out below.
            var keepEmails = emailCC
            .Split(',')
            .Select(x => x.Trim())                // <- Trim dulu
            .Where(x => !string.IsNullOrWhiteSpace(x)) // <- jaga-jaga hapus kosong
            .ToList();
            to = string.Join(", ",
                to
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => keepEmails.Contains(x, StringComparer.OrdinalIgnoreCase))
            );
            Log.Info("Filtered recipient list: " + to);
            // An empty filtered list stops the send and returns false before any mail engine is
            // contacted.
            if (string.IsNullOrWhiteSpace(to))
            {
                Log.Warn("Tidak ada penerima email setelah difilter. Pengiriman dibatalkan.");
                return false;
            }
			// mailEngine was just set by whichever loader ran above.
			if (mailEngine.Equals(MailEngine.EXCHANGE))
			{
                Log.Info("SendMailExchange");
                _result = SendMailExchange(to, subject, body, fileAttachedName, fileAttachedContents);
			}
			else
			{

                Log.Info("SendMailSmtp");
                // mailFrom serves as both the sender address and the SMTP login user, and the CC
                // list is always empty.
                _result = SendMailSmtp(mailFrom, to, "", subject, body,
                        mailHost, mailFrom, mailPass,
                        mailPort, mailSslEnable,
                        mailTimeout, mailDomain, mailSecurityProtocol, fileAttachedName, fileAttachedContents);
			}

			return _result;
        }


        /// <summary>
        /// Same lookup, configuration choice and recipient filtering as SendMail. On SMTP the send
        /// starts asynchronously and the token identifies it in the completion handlers. On
        /// Exchange the send is synchronous and the token is not used.
        /// </summary>
        public bool SendMailAsync(string to, string subject, string body, string token)
        {
            bool _result = false;

            // Quotes are doubled as in SendMail, and null becomes an empty string for the query
            // only.
            var sql = string.Format(" EXEC DORRILIN_ESS_MAIL_COMPID '{0}'", (to ?? string.Empty).Replace("'", "''"));

            DBParameter[] inputParameters = new DBParameter[] { };
            DBParameter[] outputParameters = new DBParameter[] { };
            var errMsg = string.Empty;
            Log.Info("Async String" + sql);
            var listdict = dbaccess.ExecuteToDictionary(inputParameters, ref outputParameters, false, sql, ref errMsg);
            Log.Info("Async Get EmpID" + listdict);
            // Any returned row selects the "2" key set, matching SendMail.
            if (listdict.Count() > 0)
            {
                LoadConfiguration2();
                Log.Info("Async Load SMTP2");
            }
            else
            {
                LoadConfiguration();
                Log.Info("Async Load SMTP1");
            }

            var sql2 = string.Format(" EXEC DORRILIN_ESS_MAIL_COMPID_CCHR '{0}'", (to ?? string.Empty).Replace("'", "''"));

            DBParameter[] inputParameters2 = new DBParameter[] { };
            DBParameter[] outputParameters2 = new DBParameter[] { };
            var errMsg2 = string.Empty;
            var listdict2 = dbaccess.ExecuteToDictionary(inputParameters2, ref outputParameters2, false, sql2, ref errMsg2);
            Log.Info("Email To : " + to);
            string emailCC = string.Empty;
            if (listdict2.Count() > 0)
            {
                emailCC = listdict2.FirstOrDefault()["EmailCC"].ToString();
                Log.Info("EmailCC: " + emailCC);
            }
            // An empty EmailCC leaves this list empty, so the check below returns false.
            var keepEmails = emailCC
            .Split(',')
            .Select(x => x.Trim())                // <- Trim dulu
            .Where(x => !string.IsNullOrWhiteSpace(x)) // <- jaga-jaga hapus kosong
            .ToList();
            // Same case-insensitive, trimmed filter as in SendMail; the order of the original
            // recipients is kept.
            to = string.Join(", ",
                to
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => keepEmails.Contains(x, StringComparer.OrdinalIgnoreCase))
            );
            Log.Info("Filtered recipient list: " + to);
            if (string.IsNullOrWhiteSpace(to))
            {
                Log.Warn("Tidak ada penerima email setelah difilter. Pengiriman dibatalkan.");
                return false;
            }
            // The Exchange path ignores the token and blocks until the message has been sent.
            if (mailEngine.Equals(MailEngine.EXCHANGE))
            {
                Log.Info("SendMailExchange");
                // Uses the overload without an attachment; the Exchange send itself is
                // synchronous.
                _result = SendMailExchange(to, subject, body);
            }
            else
            {

                Log.Info("SendMailSmtpAsync");
                // The result only reports whether the asynchronous send started; delivery errors
                // are reported later through SendCompleted.
                _result = SendMailSmtpAsync(mailFrom, to, "", subject, body,
                        mailHost, mailFrom, mailPass,
                        mailPort, mailSslEnable,
                        mailTimeout, mailDomain, mailSecurityProtocol, token);
            }

            return _result;
        }


    }
}
