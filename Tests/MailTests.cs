/*
 * Tests the mail path of the two assemblies behind the extern aliases service and tray: the
 * password encryption round trip, delivery of an alert to the mail store, a refused password, and
 * the tray's notify box and popup. Each test builds its subject from a new Guid, so
 * Env.WaitForMail and Env.LogSince pick out that test's own mail and log lines among those of
 * earlier runs.
 */
extern alias service;
extern alias tray;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using cryptography = service::MD5_Cryptography.cryptography;

public class MailTests
{
    [Fact]
    public void StoredPasswordDecryptsToTheText()
    {
        // A non-ASCII text checks that characters outside ASCII survive Encrypt and Decrypt.
        string stored = cryptography.Encrypt("Pässword 7");
        Assert.NotEqual("Pässword 7", stored);
        Assert.Equal("Pässword 7", cryptography.Decrypt(stored));
        // This assertion needs Encrypt to be deterministic: the same text must give the same
        // stored form each call, or the shipped UserCred.xml could never match.
        Assert.Contains("<Password>" + cryptography.Encrypt("Mon1tor-Pass") + "</Password>", File.ReadAllText(Path.Combine(Env.Root, "Config", "UserCred.xml")));
    }

    [Fact]
    public void AlertMailArrivesOverStartTlsAtBothAddresses()
    {
        string subject = "Alert " + Guid.NewGuid();
        long mark = Env.LogMark();
        new service::SendMailUsingGmail.Form1().SendMail(subject, "Service Status:     DOWN");
        string mail = Env.WaitForMail(subject);
        Assert.Contains("X-RcptTo: admin1@example.com, admin2@example.com", mail);
        Assert.Contains("Service Status:     DOWN\r\nDate/Time     :", mail);
        Assert.Contains("Message Sent : [Sender Name] : monitor@0.0", Env.LogSince(mark, subject));
    }

    [Fact]
    public void RefusedPasswordIsLoggedAndDoesNotThrow()
    {
        // The shipped file is kept in memory and written back in finally, so later tests still log
        // in with the right password even if an assertion fails.
        string file = Path.Combine(Env.Root, "Config", "UserCred.xml"), shipped = File.ReadAllText(file);
        try
        {
            File.WriteAllText(file, shipped.Replace(cryptography.Encrypt("Mon1tor-Pass"), cryptography.Encrypt("wrong")));
            string subject = "Refused " + Guid.NewGuid();
            long mark = Env.LogMark();
            new service::SendMailUsingGmail.Form1().SendMail(subject, "body");
            Assert.Contains("ERROR SendMailUsingGmail.Form1 - [Line # 130 Service Mail Form] [" + subject + "] System.Net.Mail.SmtpException", Env.LogSince(mark, subject));
            // One second is enough here, since LogSince has already seen the error line for this
            // subject.
            Assert.Null(Env.WaitForMail(subject, 1));
        }
        finally { File.WriteAllText(file, shipped); }
    }

    /// <summary>
    /// Polls Application.OpenForms every 250 ms, 60 times (about 15 s), and gives null if no form
    /// matches.
    /// </summary>
    static Form WaitForForm(Func<Form, bool> which)
    {
        for (int i = 0; i < 60; i++, Thread.Sleep(250))
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(which);
            if (form != null) return form;
        }
        return null;
    }

    [Fact] // twice through one Form1, on a thread of its own as a failure box is modal
    public void TrayMailWithNotifyTellsSuccessInABoxEachTime()
    {
        var form1 = new tray::SendMailUsingGmail.Form1();
        for (int i = 0; i < 2; i++)
        {
            string subject = "Tray notify " + Guid.NewGuid();
            new Thread(() => form1.SendMail(subject, "body", true)).Start();
            // Matching only the prefix finds the box whatever its outcome, so the Equal below
            // reports a failure box by its title instead of timing out.
            Form box = WaitForForm(f => f.Text.StartsWith("Connection"));
            Assert.NotNull(box);
            // The box belongs to the sending thread, so it is closed through Invoke on that
            // thread.
            box.Invoke(new MethodInvoker(box.Close));
            Assert.Equal("Connection Successful", box.Text);
            Assert.NotNull(Env.WaitForMail(subject));
        }
    }

    [Fact]
    public void TrayMailWithoutNotifyShowsPopupAndLogsSent()
    {
        string subject = "Tray popup " + Guid.NewGuid();
        long mark = Env.LogMark();
        new tray::SendMailUsingGmail.Form1().SendMail(subject, "body", false);
        Assert.NotNull(WaitForForm(f => f is tray::SystemTrayExample.MessageBox));
        Assert.NotNull(Env.WaitForMail(subject));
        Assert.Contains("[Line # 138 SystemTray Mail Form] Message Sent", Env.LogSince(mark, subject));
        // Nothing here closes the popup, so by the time the mail and log line have arrived it must
        // have closed on its own.
        Assert.Empty(Application.OpenForms.Cast<Form>().OfType<tray::SystemTrayExample.MessageBox>());
    }
}
