/*
 * Drives the WindowsService's protected host methods through reflection, as the service host
 * would, and checks the log and the alert mails they lead to. Tests that start the service rewrite
 * Win32_Service.xml through Env.Services, then change service states and read the mail subjects
 * that Alert builds. Every test that calls OnStart ends with OnStop in finally, so a watcher left
 * running cannot send mail into a later test.
 */
extern alias service;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;
using WindowsService = service::WindowsService.WindowsService;

public class ServiceTests
{
    /// <summary>
    /// xUnit makes a new ServiceTests instance for each test, so each test gets its own
    /// WindowsService.
    /// </summary>
    readonly WindowsService svc = new WindowsService();

    const string Spooler = "Print Spooler", Dhcp = "DHCP Client", Unlisted = "Windows Time";

    /// <summary>
    /// For example, Alert("DOWN", "Print Spooler") gives "Service DOWN -SRV1  Print Spooler  DOWN,
    /// -ITA Monitor. ", with two spaces around the name.
    /// </summary>
    static string Alert(string state, string name) => "Service " + state + " -SRV1  " + name + "  " + state + ", -ITA Monitor. ";

    // As the service host calls it.
    object Host(string method, params object[] args) =>
        typeof(WindowsService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(svc, args);

    void Start(params string[] services)
    {
        // The service list is written and old mail cleared before OnStart, so the first states
        // read are the starting ones. The one-second sleep gives the started service time before
        // the test changes anything.
        Env.Services(services);
        Env.ClearMail();
        Host("OnStart", new object[] { new string[0] });
        Thread.Sleep(1000);
    }

    // Changes the stand-in's file and waits past its poll interval (3 s).
    static void Change(params string[] services)
    {
        Env.Services(services);
        // 4.5 s is longer than the 3 s poll, so each change is seen before the next one replaces
        // it.
        Thread.Sleep(4500);
    }

    [Fact]
    public void StartFindsInstallFolderAndLogsIt()
    {
        long mark = Env.LogMark();
        // InstallPath is blanked so OnStart has to find it again. The "ITA Monitor" entry that
        // Env.Services writes has PathName ROOT\Service Notifier\WindowsService.exe, and the test
        // expects ROOT back.
        WindowsService.InstallPath = "";
        try
        {
            Start(Spooler, "Running");
            Assert.Equal(Env.Root, WindowsService.InstallPath);
            Assert.Contains("ITA Monitor Starts......", Env.LogSince(mark, "Starts"));
        }
        finally { Host("OnStop"); }
    }

    [Fact]
    public void SelectedServiceGoingStoppedSendsDownAlert()
    {
        Start(Spooler, "Running");
        try
        {
            // No Change sleep is needed here, because WaitForMail itself waits up to 15 s.
            Env.Services(Spooler, "Stopped");
            Assert.Contains("Service Status:     DOWN\r\nServer Name   :     SRV1\r\nService Name  :     Print Spooler", Env.WaitForMail(Alert("DOWN", Spooler)));
        }
        finally { Host("OnStop"); }
    }

    [Fact]
    public void PauseStopsAlertsContinueBringsThemBackStopEndsThem()
    {
        long mark = Env.LogMark();
        Start(Spooler, "Running");
        Host("OnPause");
        // The service goes Stopped and back to Running while paused, so after OnContinue the only
        // alert expected is the one caused by the Stopped state written below.
        Change(Spooler, "Stopped");
        Change(Spooler, "Running");
        Host("OnContinue");
        Thread.Sleep(1000);
        Env.Services(Spooler, "Stopped");
        Assert.NotNull(Env.WaitForMail(Alert("DOWN", Spooler)));
        Host("OnStop");
        Change(Spooler, "Running");
        // Start cleared the mail, so exactly one mail shows that the change made after OnStop sent
        // nothing.
        Assert.Single(Env.Mails());
        Assert.Contains("ITA Monitor Stops......", Env.LogSince(mark, "Stops"));
    }

    [Fact]
    public void HostEventsAreLogged()
    {
        long mark = Env.LogMark();
        // These host events are logged without OnStart first.
        Host("OnShutdown");
        Host("OnCustomCommand", 200);
        Assert.True((bool)Host("OnPowerEvent", PowerBroadcastStatus.Suspend));
        // A default SessionChangeDescription has reason 0 and session ID 0, hence "......0
        // Session ID : 0". The log is read until "Session ID" appears, the text of the last of the
        // four events.
        Host("OnSessionChange", default(SessionChangeDescription));
        string log = Env.LogSince(mark, "Session ID");
        Assert.Contains("ITA Monitor Stops (ShutDown)......", log);
        Assert.Contains("ITA Monitor Custom Cammand.......200", log);
        Assert.Contains("ITA Monitor Stops (Power Off)......Suspend", log);
        Assert.Contains("ITA Monitor ......0  Session ID : 0", log);
    }

    [Fact]
    public void InstallerInstallsAutomaticLocalSystemService()
    {
        Installer installer = new service::WindowsService.WindowsServiceInstaller();
        var process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
        var service = installer.Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(ServiceAccount.LocalSystem, process.Account);
        Assert.Equal("ITA Monitor", service.ServiceName);
        Assert.Equal("ITA Monitor", service.DisplayName);
        Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        Assert.StartsWith("ITA Monitor allows real time monitoring", service.Description);
    }

    [Fact]
    public void WatchRules()
    {
        Start(Spooler, "Running", Dhcp, "Running", Unlisted, "Running");
        try
        {
            Change(Spooler, "Stop Pending", Dhcp, "Running", Unlisted, "Stopped"); // pending state, unlisted service: nothing
            Change(Spooler, "Stopped", Dhcp, "Running", Unlisted, "Stopped");      // sends
            // Start Pending comes between the two Stopped states, so Spooler never shows Running
            // again, and the second Stopped counts as the repeat noted below.
            Change(Spooler, "Start Pending", Dhcp, "Running", Unlisted, "Stopped");
            Env.Services(Spooler, "Stopped", Dhcp, "Stopped", Unlisted, "Stopped"); // a repeat: nothing; another listed service: sends
            Assert.NotNull(Env.WaitForMail(Alert("DOWN", Dhcp)));
            // The extra second lets any wrong third mail arrive before the count.
            Thread.Sleep(1000);
            // Subjects are sorted, so the DHCP Client alert comes before the Print Spooler alert
            // whatever order the files were stored in.
            Assert.Equal(new[] { Alert("DOWN", Dhcp), Alert("DOWN", Spooler) },
                Env.Mails().Select(m => m.Split('\n').First(l => l.StartsWith("Subject: ")).Substring(9)).OrderBy(s => s));
        }
        finally { Host("OnStop"); }
    }
}
