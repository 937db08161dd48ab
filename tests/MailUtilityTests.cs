using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using log4net.Config;
using MimeKit;
using netDumbster.smtp;
using SoldeVex.ERP.Data.Access;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeVex.Core.MailUtility.Tests
{
    public class MailUtilityTests : IDisposable
    {
        /// <summary>
        /// MAIL_TEST_DB overrides the connection string; the database must already hold the
        /// AppConfiguration, EssMailAllowed and EssMailSecondAccount tables, or the constructor's
        /// Execute calls fail.
        /// </summary>
        private static readonly string ConnectionString = Environment.GetEnvironmentVariable("MAIL_TEST_DB")
            ?? "Server=localhost;Database=mailutility_test;User ID=mail;Password=mail";
        /// <summary>
        /// Static, so the one appender set up in the static constructor collects events from every
        /// test. Nothing here clears it, so a log assertion can also match lines left by an earlier
        /// test.
        /// </summary>
        private static readonly MemoryAppender LogLines = new MemoryAppender();
        private readonly DbAccess dbaccess = new DbAccess(SqlServerStandInFactory.Instance, ConnectionString);
        /// <summary>
        /// Each test instance starts its own SMTP server, on a port that FreePort found free a
        /// moment earlier.
        /// </summary>
        private readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start(FreePort());

        static MailUtilityTests()
        {
            // Configures log4net once for the repository of MailUtility's assembly and sends its
            // events to LogLines.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(MailUtility).Assembly), LogLines);
        }

        public MailUtilityTests()
        {
            Execute("DELETE FROM AppConfiguration");
            Execute("DELETE FROM EssMailAllowed");
            Execute("DELETE FROM EssMailSecondAccount");
            Execute("INSERT INTO EssMailAllowed (Email) VALUES (@staff), (@branch)",
                new DBParameter("@staff", "staff@example.com"), new DBParameter("@branch", "branch@example.com"));
            Execute("INSERT INTO EssMailSecondAccount (Email, CompanyId) VALUES (@branch, @companyId)",
                new DBParameter("@branch", "branch@example.com"), new DBParameter("@companyId", "00002"));
            foreach (var suffix in new[] { "", "2" })
            {
                Set("SmtpUser" + suffix, "mailer" + suffix + "@example.com");
                Set("SmtpPassword" + suffix, "secret");
                Set("SmtpPasswordIsEncript" + suffix, "false");
                Set("SmtpHost" + suffix, "127.0.0.1");
                Set("SmtpPort" + suffix, smtp.Configuration.Port.ToString());
                Set("SmtpSslEnabled" + suffix, "false");
                Set("SmtpTimeout" + suffix, "10000");
            }
            // Another company's settings, which LoadDbConfiguration("00000", "") must not read.
            Set("SmtpUser", "other@example.com", "00001");
        }

        public void Dispose()
        {
            smtp.Stop();
        }

        [Fact]
        public void SendMail_OverSmtp_MailsOnlyTheAllowedRecipientsFromTheFirstAccount()
        {
            Assert.True(new MailUtility(dbaccess).SendMail("staff@example.com, stranger@example.com", "Payslip", "<b>Hello</b>"));

            var mail = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal("mailer@example.com", mail.FromAddress.Address);
            Assert.Equal(new[] { "staff@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("Payslip", mail.Subject);
        }

        [Fact]
        public void SendMail_WithAttachment_SendsItsNameAndBytes()
        {
            var contents = Encoding.UTF8.GetBytes("slip of December");

            Assert.True(new MailUtility(dbaccess).SendMail("staff@example.com", "Payslip", "Attached", "slip.txt", contents));

            // netDumbster keeps the raw message text, so MimeKit parses it to reach the
            // attachment's decoded name and bytes.
            var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(Assert.Single(smtp.ReceivedEmail).Data)));
            var attachment = (MimePart)Assert.Single(mail.Attachments);
            var received = new MemoryStream();
            attachment.Content.DecodeTo(received);
            Assert.Equal("slip.txt", attachment.FileName);
            Assert.Equal(contents, received.ToArray());
        }

        [Fact]
        public void SendMail_ToACompanyOfTheSecondAccount_SendsFromTheSecondAccount()
        {
            Assert.True(new MailUtility(dbaccess).SendMail("branch@example.com", "Payslip", "Hello"));

            Assert.Equal("mailer2@example.com", Assert.Single(smtp.ReceivedEmail).FromAddress.Address);
        }

        [Fact]
        public async Task SendMailAsync_RaisesSendMailCompletedWithTheToken()
        {
            var mailUtility = new MailUtility(dbaccess);
            var completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
            mailUtility.SendMailCompleted += (sender, args) => completed.TrySetResult(args);

            Assert.True(mailUtility.SendMailAsync("staff@example.com", "Payslip", "Hello", "token-1"));

            // Waits at most 10 seconds for the event; if WhenAny returns the delay task instead,
            // Assert.Same fails.
            Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(10000)));
            var e = await completed.Task;
            Assert.Null(e.Error);
            Assert.Equal("token-1", e.UserState);
            Assert.Equal(1, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendMailAsync_WithoutListener_LogsTheCompletion()
        {
            Assert.True(new MailUtility(dbaccess).SendMailAsync("staff@example.com", "Payslip", "Hello", "token-2"));

            // With no SendMailCompleted handler the test can only watch the log, polling for up to
            // 10 seconds for the exact line that names this token.
            Assert.True(SpinWait.SpinUntil(() => LogLines.GetEvents().Any(e => e.RenderedMessage == "Smtp Message sent token-2"), 10000));
        }

        [Fact]
        public void SendMail_ThroughExchange_PostsTheAllowedRecipientsAttachmentAndDecodedPassword()
        {
            using (var exchange = StartExchange("s3cret", true))
            {
                Assert.True(new MailUtility(dbaccess).SendMail("staff@example.com, stranger@example.com", "Payslip", "Hello", "slip.txt", new byte[] { 1, 2, 3 }));

                var message = Assert.Single(exchange.Messages);
                Assert.Equal("mailer", message.UserName);
                Assert.Equal("s3cret", message.Password);
                Assert.Equal(new[] { "staff@example.com" }, message.To);
                Assert.Equal("Payslip", message.Subject);
                Assert.Equal(new byte[] { 1, 2, 3 }, message.Attachments["slip.txt"]);
                // With MailEngine set to 1, nothing may reach the SMTP server.
                Assert.Equal(0, smtp.ReceivedEmailCount);
            }
        }

        [Fact]
        public void SendMailAsync_ThroughExchange_PostsTheMessageWithAPlainPassword()
        {
            using (var exchange = StartExchange("plain", false))
            {
                Assert.True(new MailUtility(dbaccess).SendMailAsync("staff@example.com", "Payslip", "Hello", "token"));

                // The check follows the async call without waiting, so the message is expected to
                // be posted before SendMailAsync returns.
                var message = Assert.Single(exchange.Messages);
                Assert.Equal("plain", message.Password);
                Assert.Equal(new[] { "staff@example.com" }, message.To);
            }
        }

        [Fact]
        public void SendMail_WithNoRecipientLeftOrNoDatabase_ReturnsFalseAndSendsNothing()
        {
            Assert.False(new MailUtility(dbaccess).SendMail("stranger@example.com", "Payslip", "Hello"));

            // Adds a second Database key naming a database that is not expected to exist, so the
            // settings cannot be read.
            var unreachable = new DbAccess(SqlServerStandInFactory.Instance, ConnectionString + ";Database=no_such_database");
            Assert.False(new MailUtility(unreachable).SendMail("staff@example.com", "Payslip", "Hello"));
            Assert.Equal(0, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendMail_WhenTheSmtpHostDoesNotAnswer_ReturnsFalse()
        {
            // Points the first account at a loopback port that was free a moment ago, so the
            // connection is expected to be refused.
            Set("SmtpPort", FreePort().ToString());

            Assert.False(new MailUtility(dbaccess).SendMail("staff@example.com", "Payslip", "Hello"));
        }

        [Fact]
        public void SendMail_WithAnSslSecurityProtocolAndADomain_SendsWithTheDomainCredential()
        {
            Set("SmtpSecurityProtocol", "ssl");
            Set("SmtpDomain", "CORP");

            Assert.True(new MailUtility(dbaccess).SendMail("staff@example.com", "Payslip", "Hello"));
            Assert.Equal(1, smtp.ReceivedEmailCount);
            // The domain is checked only through this exact log line, padding included.
            Assert.Contains(LogLines.GetEvents(), e => e.RenderedMessage == "            Domain     :CORP");
        }

        [Fact]
        public void SendMail_WithoutTimeoutOrPort_KeepsTheirDefaults()
        {
            Execute("DELETE FROM AppConfiguration WHERE Name = @name", new DBParameter("@name", "SmtpTimeout"));
            Assert.True(new MailUtility(dbaccess).SendMail("staff@example.com", "Payslip", "Hello"));

            // The send after SmtpPort is removed is not asserted; only the logged fallback port of
            // 25 is checked.
            Execute("DELETE FROM AppConfiguration WHERE Name = @name", new DBParameter("@name", "SmtpPort"));
            new MailUtility(dbaccess).SendMail("staff@example.com", "Payslip", "Hello");
            Assert.Contains(LogLines.GetEvents(), e => e.RenderedMessage == "Port                   :25");
        }

        [Fact]
        public void OnValidationCallback_AcceptsOnlyCertificatesWithoutPolicyErrors()
        {
            // Null sender, certificate and chain are passed, so the result must depend on the
            // policy errors alone.
            Assert.True(MailUtility.OnValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(MailUtility.OnValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        /// <summary>
        /// MailEngine 1 selects Exchange, and ExchangeHost is the full endpoint under the
        /// listener's prefix. With encoded set to true, the password is stored as its Base64 form.
        /// </summary>
        private ExchangeServerStandIn StartExchange(string password, bool encoded)
        {
            var prefix = "http://127.0.0.1:" + FreePort() + "/EWS/";
            Set("MailEngine", "1");
            Set("ExchangeUser", "mailer@example.com");
            Set("ExchangePassword", encoded ? Convert.ToBase64String(Encoding.UTF8.GetBytes(password)) : password);
            Set("ExchangePasswordIsEncript", encoded ? "true" : "false");
            Set("ExchangeHost", prefix + "Exchange.asmx");
            return new ExchangeServerStandIn(prefix);
        }

        private void Set(string name, string value, string companyId = "00000")
        {
            Execute("REPLACE INTO AppConfiguration (CompanyId, Module, Name, Value) VALUES (@companyId, '', @name, @value)",
                new DBParameter("@companyId", companyId), new DBParameter("@name", name), new DBParameter("@value", value));
        }

        /// <summary>
        /// Fails the test on any database error, since ExecuteToDictionary reports errors only
        /// through errMsg; the returned rows are ignored.
        /// </summary>
        private void Execute(string sql, params DBParameter[] inputParameters)
        {
            DBParameter[] outputParameters = new DBParameter[] { };
            var errMsg = string.Empty;
            dbaccess.ExecuteToDictionary(inputParameters, ref outputParameters, false, sql, ref errMsg);
            Assert.Equal(string.Empty, errMsg);
        }

        /// <summary>
        /// Binds to port 0 so the OS picks a free loopback port, then releases it. Another process
        /// could take the port before it is used.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
