/*
 * Exercises MailClass against a real SMTP server started for each test on loopback, then checks
 * what that server stored. Serveur picks a free port and starts the server with itself as message
 * store and a password check. For each message it keeps the authenticated user, the envelope
 * recipients and the parsed MIME message. Each test builds a client through Client, changes a few
 * fields, calls SendEmail or OuvreSessionSmtp, and checks the return value, MessageBox and Recus.
 * Disposing Serveur shuts the server down, so each test holds it in a using declaration.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace EnvoiMail.Tests
{
    /// <summary>
    /// A real SMTP server (SmtpServer package) on a free loopback port, accepting the password
    /// "secret" and keeping each message it is given.
    /// </summary>
    public sealed class Serveur : MessageStore, IDisposable
    {
        /// <summary>
        /// Port the OS chose in the constructor; Client copies it into MailClass.Port.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Filled by SaveAsync with one entry per accepted message, in arrival order; tests read it
        /// after the client call has returned.
        /// </summary>
        public readonly List<(string User, string[] Envelope, MimeMessage Message)> Recus = new();
        private readonly SmtpServer.SmtpServer serveur;

        public Serveur()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped right after
            // so the SMTP server can bind that same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Plain connection with AUTH allowed without TLS, which is why MailClass._None
            // succeeds while the SslOnConnect and StartTls options fail against this server.
            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(b => b.Port(Port).AllowUnsecureAuthentication(true)).Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(this);
            // Any user name passes and only the password decides, so a Pswrd other than "secret"
            // makes the client fail with an AuthenticationException.
            services.Add(new DelegatingUserAuthenticator((user, pswrd) => pswrd == "secret"));
            serveur = new SmtpServer.SmtpServer(options, services);
            serveur.StartAsync(CancellationToken.None);
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Recipients come from the SMTP envelope as user@host, so Bcc addresses show up here
            // even though the message has no Bcc header.
            Recus.Add((context.Authentication.User, transaction.To.Select(m => m.User + "@" + m.Host).ToArray(),
                MimeMessage.Load(new MemoryStream(buffer.ToArray()))));
            return Task.FromResult(SmtpResponse.Ok);
        }

        public void Dispose() => serveur.Shutdown();
    }

    public class MailClassTests
    {
        /// <summary>
        /// Baseline client that works against Serveur: no TLS, password "secret", one recipient and
        /// a plain body; each test overrides only what it checks.
        /// </summary>
        private static MailClass Client(Serveur s) => new MailClass
        {
            Smtp = "localhost", Port = s.Port, Security = MailClass._None, User = "Jean",
            Mail = "jean@example.org", Pswrd = "secret", MailDest = "a@example.org", Sujet = "Objet", Message = "Bonjour"
        };

        [Fact]
        public void SendEmail_envoie_le_mail_complet()
        {
            using var s = new Serveur();
            string fichier = Path.Combine(Path.GetTempPath(), "piece-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(fichier, "contenu");
            var m = Client(s);
            // Mixes ';' and ',' separators with trailing separators and spaces; the assertions
            // show that empty entries are dropped.
            m.MailDest = "a@example.org; b@example.org;";
            m.MailccDest = "c@example.org, e@example.org";
            m.MailcciDest = "d@example.org; ";
            m.Message = "<b>Bonjour</b>";
            m.MessageFormat = 1;
            // A path followed by " ; " checks that the attachment list is trimmed and its blank
            // entries skipped as well.
            m.PiecesJointes = fichier + " ; ";

            Assert.Equal("1", m.SendEmail());
            File.Delete(fichier);
            var (user, envelope, message) = Assert.Single(s.Recus);
            // The login name is Mail, while User only becomes the From display name.
            Assert.Equal("jean@example.org", user);
            // Envelope order is To, then Cc, then Bcc.
            Assert.Equal(new[] { "a@example.org", "b@example.org", "c@example.org", "e@example.org", "d@example.org" }, envelope);
            var from = Assert.IsType<MailboxAddress>(Assert.Single(message.From));
            Assert.Equal(("Jean", "jean@example.org"), (from.Name, from.Address));
            Assert.Equal("a@example.org, b@example.org", message.To.ToString());
            Assert.Equal("c@example.org, e@example.org", message.Cc.ToString());
            Assert.False(message.Headers.Contains(HeaderId.Bcc));
            Assert.Equal("Objet", message.Subject);
            // Format 1 gives multipart/mixed: first a multipart/alternative carrying the same text
            // as text/plain and text/html, then the attachment.
            var mixed = Assert.IsType<Multipart>(message.Body);
            Assert.Equal("multipart/mixed", mixed.ContentType.MimeType);
            var alternative = Assert.IsType<MultipartAlternative>(mixed[0]);
            Assert.Equal(new[] { "text/plain", "text/html" }, alternative.Select(p => p.ContentType.MimeType));
            Assert.All(alternative.Cast<TextPart>(), p => Assert.Equal("<b>Bonjour</b>", p.Text.TrimEnd()));
            Assert.Equal(2, mixed.Count);
            var piece = Assert.IsAssignableFrom<MimePart>(mixed[1]);
            Assert.True(piece.IsAttachment);
            Assert.Equal(Path.GetFileName(fichier), piece.FileName);
        }

        [Fact]
        public void OuvreSessionSmtp_rend_un_client_connecte_et_authentifie()
        {
            using var s = new Serveur();
            using var c = Client(s).OuvreSessionSmtp();
            Assert.True(c.IsConnected);
            Assert.True(c.IsAuthenticated);
            c.Send(new MimeMessage(new[] { new MailboxAddress("", "jean@example.org") },
                new[] { new MailboxAddress("", "a@example.org") }, "Session", new TextPart("plain") { Text = "x" }));
            c.Disconnect(true);
            Assert.Equal("Session", Assert.Single(s.Recus).Message.Subject);
            var m = Client(s);
            m.Security = -1;
            // With Security -1 no session is opened, and an exception is thrown instead of a
            // status string being returned.
            Assert.Throws<InvalidOperationException>(() => m.OuvreSessionSmtp());
        }

        // raison: a part of MessageBox after "0", or the untouched MessageBox after the French text.
        [Theory]
        [InlineData(MailClass._None, "1", "Mail envoyé avec succès!")]
        [InlineData(MailClass._Auto, "1", "Mail envoyé avec succès!")]
        [InlineData(MailClass._StartTlsWhenAvailable, "1", "Mail envoyé avec succès!")]
        [InlineData(7, "0", "Option d'Authentification inconnue : 7")]
        [InlineData(MailClass._SslOnConnect, "0", "SslHandshakeException")]
        [InlineData(MailClass._StartTls, "0", "STARTTLS")]
        [InlineData(-1, "Option d'Authentification non specifiée !", "Mail envoyé avec succès!")]
        public void SendEmail_suit_l_option_de_securite(int security, string reponse, string raison)
        {
            using var s = new Serveur();
            var m = Client(s);
            m.Security = security;

            Assert.Equal(reponse, m.SendEmail());
            Assert.Contains(raison, m.MessageBox);
            // Only a "1" response leaves a message on the server; for -1 the response is the
            // French error text and nothing is sent.
            Assert.Equal(reponse == "1" ? 1 : 0, s.Recus.Count);
            // SendEmail copies Security into Authentification and leaves Security unchanged,
            // whatever the outcome.
            Assert.Equal(security, m.Authentification);
            Assert.Equal(security, m.Security);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void SendEmail_brut_et_rtf_envoient_du_texte_seul(int format)
        {
            using var s = new Serveur();
            var m = Client(s);
            // Formats 0 and 2 both give a single text/plain body with the text as given.
            m.MessageFormat = format;

            Assert.Equal("1", m.SendEmail());
            var corps = Assert.IsType<TextPart>(Assert.Single(s.Recus).Message.Body);
            Assert.Equal("text/plain", corps.ContentType.MimeType);
            Assert.Equal("Bonjour", corps.Text.TrimEnd());
        }

        [Theory]
        [InlineData("piece-absente.txt", "secret", "FileNotFoundException")]
        [InlineData("", "faux", "AuthenticationException")]
        public void SendEmail_repond_NoRet_sur_erreur(string pieces, string pswrd, string exception)
        {
            using var s = new Serveur();
            var m = Client(s);
            m.PiecesJointes = pieces;
            m.Pswrd = pswrd;

            Assert.Equal("0", m.SendEmail());
            Assert.Contains(exception, m.MessageBox);
            // On an exception, MessageBox holds the exception text with its stack trace, whose
            // frames start with "   at ".
            Assert.Contains("   at ", m.MessageBox);
            Assert.Empty(s.Recus);
        }
    }
}
