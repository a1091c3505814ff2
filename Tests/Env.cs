extern alias service;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests run from ROOT/Service Notifier, with the SMTP stand-in storing mail in ROOT/Maildir.
static class Env
{
    public static readonly string Root = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).FullName;
    public static readonly string WmiDir = Path.Combine(Root, "wmi-test");
    static readonly string LogFile = Path.Combine(Root, "Service Notifier", "ITAMonitor.log");
    static readonly string NewMail = Path.Combine(Root, "Maildir", "new");

    static Env()
    {
        Directory.CreateDirectory(WmiDir);
        Environment.SetEnvironmentVariable("WMI_DIR", WmiDir);
        service::WindowsService.WindowsService.InstallPath = Root;
    }

    public static long LogMark() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

    // What the log gained since the mark, once it holds the text (or after the given seconds).
    public static string LogSince(long mark, string text, int seconds = 10)
    {
        string gained = "";
        for (int i = 0; i < seconds * 4 && !gained.Contains(text); i++, Thread.Sleep(250))
            using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Seek(mark, SeekOrigin.Begin);
                gained = new StreamReader(s).ReadToEnd();
            }
        return gained;
    }

    public static void ClearMail()
    {
        foreach (var f in Directory.GetFiles(NewMail)) File.Delete(f);
    }

    public static string[] Mails() =>
        Directory.GetFiles(NewMail).Select(File.ReadAllText).ToArray();

    // The stored mail with this subject, with its body decoded; null if none came in the given seconds.
    public static string WaitForMail(string subject, int seconds = 15)
    {
        for (int i = 0; i < seconds * 4; i++, Thread.Sleep(250))
        {
            var mail = Mails().FirstOrDefault(m => m.Contains("\nSubject: " + subject));
            if (mail != null)
                return mail + Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n") + 2)));
        }
        return null;
    }

    // The stand-in's Win32_Service.xml: the 'ITA Monitor' entry and the given services (display name, state).
    public static void Services(params string[] nameStatePairs)
    {
        var xml = new StringBuilder("<WMI>");
        Action<string, string, string> add = (name, state, path) => xml.Append("<Win32_Service><Name>" + name + "</Name><DisplayName>" + name +
            "</DisplayName><State>" + state + "</State><SystemName>SRV1</SystemName><PathName>" + path + "</PathName></Win32_Service>");
        add("ITA Monitor", "Running", "\"" + Path.Combine(Root, "Service Notifier", "WindowsService.exe") + "\"");
        for (int i = 0; i < nameStatePairs.Length; i += 2) add(nameStatePairs[i], nameStatePairs[i + 1], "");
        string file = Path.Combine(WmiDir, "Win32_Service.xml");
        File.WriteAllText(file + ".new", xml + "</WMI>");
        if (File.Exists(file)) File.Replace(file + ".new", file, null); else File.Move(file + ".new", file);
    }
}
