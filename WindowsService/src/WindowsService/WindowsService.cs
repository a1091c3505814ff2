/*
 * Hosts the service process: Main hands an instance to the service control manager, and OnStart
 * finds the install folders through WMI, configures log4net, builds a watcher for Win32_Service
 * changes and runs its blocking loop on a separate thread. Stop and pause abort that thread;
 * continue starts a new thread on the same watcher object, so its remembered last state carries
 * over. The other callbacks only log.
 */
using System;
using System.Management;
using System.IO;

using System.ServiceProcess;
using System.Configuration.Install;
using log4net;
using System.Threading;
using SendMailUsingGmail;


namespace WindowsService
{
    internal class WindowsService : ServiceBase
    {
        private static ILog log = LogManager.GetLogger(typeof(WindowsService));

        public static string InstallPath = "";
        public static string ProgramPath = "";

        #region Monitor

        static WqlEventQuery query;
        static ManagementEventWatcher watcher;
        static ManagementBaseObject e;

        private static EventWatcher1.EventWatch WatchEvent;
        private static Thread th;

        #endregion

        /// <summary>
        /// ServiceName must match the installer's; the Can flags make the control manager deliver
        /// pause, continue, shutdown, power and session events to the overrides below.
        /// </summary>
        public WindowsService()
        {
            
            ServiceName = "ITA Monitor";
            EventLog.Log = "Application";

            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;

        }

        private static void Main()
        {

           
            // Run blocks, dispatching control requests, until the service ends.
            Run(new WindowsService());

        }

        private void FindInstallPath()
        {
            ManagementObjectSearcher searcher;
            ManagementObjectCollection services = null;

            ManagementScope scope = new ManagementScope();
            // The lookup is by display name, so it must match the installer's DisplayName.
            ObjectQuery serviceQuery = new ObjectQuery("select *  from Win32_Service Where DisplayName='ITA Monitor'");

            searcher = new ManagementObjectSearcher(scope, serviceQuery);

            services = searcher.Get();

            try
            {
                foreach (ManagementObject service in services)
                {
                    String path = service["PathName"] as string;
                    // PathName holds the quoted executable path, so the text inside the first
                    // quotes is taken: "C:\A\B\svc.exe" gives ProgramPath C:\A\B and InstallPath
                    // C:\A. An unquoted path has no element at index 1; the empty catch swallows
                    // that and both paths stay empty. With several matches the last one wins.
                    DirectoryInfo exe = new DirectoryInfo(path.Split('"')[1]);
                    
                    // Actual Path Where Product is Installed.
                    InstallPath = exe.Parent.Parent.FullName;

                    // Path to read (extract) xml file (webserver) from Service form.
                    ProgramPath = exe.Parent.FullName;
                    
                }
            }
            catch (Exception)
            {
            }
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Service Event Control

        protected override void OnStart(string[] args)
        {
            try
            {
                // Must run first: the log config path, EventWatch's constructor and the mail
                // class's configDir are all built from these paths.
                FindInstallPath();

                FileInfo fileInfo = new FileInfo(ProgramPath + "\\" + "proxy.exe.config");
                log4net.Config.DOMConfigurator.Configure(fileInfo);
                
                base.OnStart(args);
                // Reset so a watcher started after an earlier stop does not leave its loop after
                // its first event.
                EventWatcher1.EventWatch.StopWatcher = false;
                WatchEvent = new EventWatcher1.EventWatch("Win32_Service");
                
                // Start blocks waiting for events, so it runs on its own thread and OnStart can
                // return.
                th = new Thread(Starting);//Thread Class Define a thread, while Start method run the defined thread
                th.Start();

                log.Info("ITA Monitor Starts......\r\n");
                
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor Problem in starts......" + e.Message + "\r\n");
            }
        }

        protected override void OnStop()
        {
            try
            {
                base.OnStop();
                // The watcher loop reads StopWatcher only after handling an event.
                th.Abort();
                EventWatcher1.EventWatch.StopWatcher = true;
                
                log.Info("ITA Monitor Stops......\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor Problem in stops......" + e.Message + "\r\n");
            }
            
        }

        private static void Starting()
        {
            WatchEvent.Start();
        }

        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                th.Abort();
                log.Info("ITA Monitor Stops......\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor problem in Pause (Stop)......" + e.Message + "\r\n");
            }
        }

        protected override void OnContinue()
        {
            try
            {
                base.OnContinue();
                // An aborted thread cannot be restarted, so a new one is made; it reuses
                // WatchEvent, whose fields still hold the state seen before the pause.
                th = new Thread(Starting);
                th.Start();

                log.Info("ITA Monitor Starts......\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor problem in Continue (Starting)......" + e.Message + "\r\n");
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                base.OnShutdown();


                log.Info("ITA Monitor Stops (ShutDown)......\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor Problem in Stops (ShutDown)......" + e.Message + "\r\n");
            }
        }

        protected override void OnCustomCommand(int command)
        {
            try
            {
                base.OnCustomCommand(command);


                log.Info("ITA Monitor Custom Cammand......." + command.ToString() + "\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor problem in Custom Cammand......" + command.ToString() + "   :   "  + e.Message + "\r\n");
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                log.Info("ITA Monitor Stops (Power Off)......" + powerStatus.ToString() + "\r\n");
                // Returns the base result, or false if logging or the base call throws.
                return base.OnPowerEvent(powerStatus);
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor Stops Problem in (Power off)......" + e.Message + "\r\n");
                return false;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                base.OnSessionChange(changeDescription);

                log.Info("ITA Monitor ......" + changeDescription.Reason + "  Session ID : " + changeDescription.SessionId + "\r\n");
            }
            catch (Exception e)
            {
                log.Info("ITA Monitor ......Problem : " + changeDescription.Reason + "  Session ID : " + changeDescription.SessionId + "  : " + e.Message + "\r\n");
            }
        }

        #endregion
    }
}
