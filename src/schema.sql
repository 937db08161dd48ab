-- Schema of the mail helper, in MariaDB's dialect: the settings that Workflow.LoadDbConfiguration
-- reads, and the two stored procedures that MailUtility.SendMail and SendMailAsync run, each
-- answering from a table of its own. The seed rows mail through an SMTP server on this machine.

DROP TABLE IF EXISTS AppConfiguration;
CREATE TABLE AppConfiguration (
    CompanyId VARCHAR(10) NOT NULL,
    Module VARCHAR(50) NOT NULL,
    Name VARCHAR(100) NOT NULL,
    Value VARCHAR(1000) NULL,
    PRIMARY KEY (CompanyId, Module, Name)
);

-- The addresses whose company mails through the second account.
DROP TABLE IF EXISTS EssMailSecondAccount;
CREATE TABLE EssMailSecondAccount (
    Email VARCHAR(200) NOT NULL PRIMARY KEY,
    CompanyId VARCHAR(10) NOT NULL
);

-- The addresses that may be mailed.
DROP TABLE IF EXISTS EssMailAllowed;
CREATE TABLE EssMailAllowed (
    Email VARCHAR(200) NOT NULL PRIMARY KEY
);

-- A row for each address of p_to (comma-separated) whose company mails through the second account.
DROP PROCEDURE IF EXISTS DORRILIN_ESS_MAIL_COMPID;
CREATE PROCEDURE DORRILIN_ESS_MAIL_COMPID(IN p_to TEXT)
    SELECT Email, CompanyId FROM EssMailSecondAccount WHERE FIND_IN_SET(Email, REPLACE(p_to, ' ', '')) > 0;

-- One row whose EmailCC holds, comma-separated, the addresses that may be mailed.
DROP PROCEDURE IF EXISTS DORRILIN_ESS_MAIL_COMPID_CCHR;
CREATE PROCEDURE DORRILIN_ESS_MAIL_COMPID_CCHR(IN p_to TEXT)
    SELECT GROUP_CONCAT(Email ORDER BY Email SEPARATOR ',') AS EmailCC FROM EssMailAllowed;

INSERT INTO AppConfiguration (CompanyId, Module, Name, Value) VALUES
    ('00000', '', 'MailEngine', '0'),
    ('00000', '', 'SmtpUser', 'mailer@localhost'),
    ('00000', '', 'SmtpPassword', 'mailer'),
    ('00000', '', 'SmtpPasswordIsEncript', 'false'),
    ('00000', '', 'SmtpHost', '127.0.0.1'),
    ('00000', '', 'SmtpPort', '2525'),
    ('00000', '', 'SmtpSslEnabled', 'false'),
    ('00000', '', 'SmtpTimeout', '10000'),
    ('00000', '', 'SmtpDomain', ''),
    ('00000', '', 'SmtpSecurityProtocol', ''),
    ('00000', '', 'SmtpUser2', 'mailer2@localhost'),
    ('00000', '', 'SmtpPassword2', 'bWFpbGVyMg=='),
    ('00000', '', 'SmtpPasswordIsEncript2', 'true'),
    ('00000', '', 'SmtpHost2', '127.0.0.1'),
    ('00000', '', 'SmtpPort2', '2525'),
    ('00000', '', 'SmtpSslEnabled2', 'false'),
    ('00000', '', 'SmtpTimeout2', '10000');

INSERT INTO EssMailAllowed (Email) VALUES ('staff@example.com'), ('branch@example.com');
INSERT INTO EssMailSecondAccount (Email, CompanyId) VALUES ('branch@example.com', '00002');
