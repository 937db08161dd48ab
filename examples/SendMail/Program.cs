// Sends one mail through MailUtility as a caller of the library does, on the database that
// MAIL_DB names (by default this machine's MariaDB, through the SQL Server stand-in):
//   dotnet run --project examples/SendMail -- TO SUBJECT BODY [ATTACHMENT]
using System;
using System.IO;
using log4net;
using log4net.Config;
using SoldeVex.ERP.Data.Access;
using Stubs;

namespace SoldeVex.Core.MailUtility.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SendMail TO SUBJECT BODY [ATTACHMENT]");
                return 1;
            }

            BasicConfigurator.Configure(LogManager.GetRepository(typeof(MailUtility).Assembly));
            var connectionString = Environment.GetEnvironmentVariable("MAIL_DB")
                ?? "Server=localhost;Database=mailutility;User ID=mail;Password=mail";
            var mailUtility = new MailUtility(new DbAccess(SqlServerStandInFactory.Instance, connectionString));

            var result = args.Length > 3
                ? mailUtility.SendMail(args[0], args[1], args[2], Path.GetFileName(args[3]), File.ReadAllBytes(args[3]))
                : mailUtility.SendMail(args[0], args[1], args[2]);

            Console.WriteLine("SendMail returned " + result);
            return result ? 0 : 1;
        }
    }
}
