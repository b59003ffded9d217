/*
 * Builds and sends one email over SMTP with MailKit from settings held in public fields: sender,
 * password, server, port, security code, recipient lists, subject, body and attachment paths.
 * SendEmail builds a MimeMessage, connects with the SecureSocketOptions picked by the security
 * code, logs in, sends and disconnects, then reports YesRet or NoRet and leaves error text in
 * MessageBox. OuvreSessionSmtp runs the same connect and login steps but returns the open client
 * instead of sending. Both methods may overwrite Authentification and Security with each other's
 * value, and that change stays for later calls.
 */
using System;
using System.Linq;
using MailKit.Net.Smtp;
using MimeKit;

namespace EnvoiMail
{
    public class MailClass
    {

        /// <summary>
        /// Security codes for Authentification. Each maps to the MailKit SecureSocketOptions value
        /// of the same name in the connect switches.
        /// </summary>
        public const int _None = 0;
        public const int _Auto = 1;
        public const int _SslOnConnect = 2;
        public const int _StartTls = 3;
        public const int _StartTlsWhenAvailable = 4;

        /// <summary>
        /// -1 means not set. The connect code then copies Security into it, and Security takes this
        /// value if Security is the unset one. Only Authentification picks the connection option.
        /// </summary>
        public int Authentification = -1;
        public string YesRet = "1", NoRet = "0", User = "", Mail = "", Pswrd = "", Smtp = "";
        public int Port = 465;
        public int Security = -1;
        /// <summary>
        /// Starts as the success text. SendEmail replaces it with the exception text on failure and
        /// never resets it, so after one failure it keeps the old error.
        /// </summary>
        public string MessageBox = "Mail envoyé avec succès!";
        public string MailDest = "", MailccDest = "", MailcciDest = "", Sujet = "", Message = "", PiecesJointes = "";
        private const int MessageBrut = 0, MessageHtml = 1, MessageRtf = 2;
        public bool useSsl = false;
        public int MessageFormat = MessageBrut;

        /// <summary>
        /// Returns a client that is connected and logged in. The caller owns it and must send,
        /// disconnect and dispose it.
        /// </summary>
        public SmtpClient OuvreSessionSmtp()
        {
            SmtpClient client = new SmtpClient();
            // Same fallback as in SendEmail. Here a value left at -1 falls through to the default
            // case and is refused, as is any unknown code.
            if (Authentification == -1) Authentification = Security;
            if (Security == -1) Security = Authentification;
            switch (Authentification)
            {
                case _None:
                    client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.None);
                    break;
                case _Auto:
                    client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.Auto);
                    break;
                case _SslOnConnect:
                    client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.SslOnConnect);
                    break;
                case _StartTls:
                    client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.StartTls);
                    break;
                case _StartTlsWhenAvailable:
                    client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable);
                    break;
                // Any code outside 0..4 is refused before connecting, so the password never goes
                // out in clear text unless None was chosen.
                default:
                    throw new InvalidOperationException("Option d'Authentification inconnue : " + Authentification);
            }
            // Logs in with the sender address as user name, not with User, which is only the
            // display name. On failure the connected client is released before the exception goes on.
            try
            {
                client.Authenticate(Mail, Pswrd);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return client;
        }
        char[] delimiterChars = { ',', ';', '\t' };
        /// <summary>
        /// Splits an address or attachment list on delimiterChars, trims each entry and skips the
        /// empty ones.
        /// </summary>
        private string[] Entrees(string liste)
        {
            return liste.Split(delimiterChars).Select(s => s.Trim()).Where(s => s != "").ToArray();
        }
        public string SendEmail()
        {
            string ret = "";
            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress(User, Mail));

                if (MailDest != "")
                {
                    string[] ds = Entrees(MailDest);
                    foreach (var s in ds)
                    {
                        message.To.Add(new MailboxAddress("", s));
                    }
                }

                if (MailccDest != "")
                {
                    string[] ds = Entrees(MailccDest);
                    foreach (var s in ds)
                    {
                        message.Cc.Add(new MailboxAddress("", s));
                    }
                }

                if (MailcciDest != "")
                {
                    string[] ds = Entrees(MailcciDest);
                    foreach (var s in ds)
                    {
                        message.Bcc.Add(new MailboxAddress("", s));
                    }
                }

                message.Subject = Sujet;
                var builder = new BodyBuilder();
                builder.TextBody = Message;
                if (PiecesJointes != "")
                {
                    string[] ds = Entrees(PiecesJointes);
                    foreach (var s in ds)
                    {
                        // Each entry is a file path, and the file is read here. A missing or
                        // unreadable file throws, and SendEmail then returns NoRet.
                        builder.Attachments.Add(s);
                    }
                }
                switch (MessageFormat)
                {
                    case MessageHtml:
                        // The same text becomes both the plain part and the HTML part of the body.
                        builder.HtmlBody = Message;
                        break;
                    case MessageRtf:
                        break;
                }
                message.Body = builder.ToMessageBody();

                using (SmtpClient client = new SmtpClient())
                {
                    // Example: Authentification -1 with Security 2 gives Authentification 2, which
                    // connects with SslOnConnect. If both are -1, both stay -1 and the next check
                    // returns.
                    if (Authentification == -1) Authentification = Security;
                    if (Security == -1) Security = Authentification;
                    // This text is returned in place of YesRet or NoRet, and MessageBox keeps its
                    // old value. The using block still disposes the client.
                    if (Authentification == -1) return ("Option d'Authentification non specifiée !");
                    switch (Authentification)
                    {
                        case _None:
                            client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.None);
                            break;
                        case _Auto:
                            client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.Auto);
                            break;
                        case _SslOnConnect:
                            client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.SslOnConnect);
                            break;
                        case _StartTls:
                            client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.StartTls);
                            break;
                        case _StartTlsWhenAvailable:
                            client.Connect(Smtp, Port, MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable);
                            break;
                        default:
                            throw new InvalidOperationException("Option d'Authentification inconnue : " + Authentification);
                    }
                    // A login failure here is caught below, and the using block releases the
                    // client.
                    client.Authenticate(Mail, Pswrd);

                    client.Send(message);
                    // Passing true sends QUIT to the server before the connection closes.
                    client.Disconnect(true);
                }
                ret = YesRet;
            }
            catch (Exception e)
            {
                ret = NoRet;
                // The full exception text, stack trace included, is stored for the caller to show.
                MessageBox = e.ToString();
            }
            return ret;
        }
    }
}
