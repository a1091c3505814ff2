using System;
using System.Management;
using System.Data ;
using log4net;
using System.IO;

namespace EventWatcher1
{
    class EventWatch
    {
        private static ILog log = LogManager.GetLogger(typeof(EventWatch));

        private static WqlEventQuery query;
        private static ManagementEventWatcher watcher;
        private static ManagementBaseObject e;
        private string className;

        private static string stateService = "";
        private static string SvcName = "";
        private static string SysName = "";

        private static DataSet ds1;
        private static DataTable dt1;
        private static DataRow dr1;


        public static bool StopWatcher = false;
        public static bool IsSendMail = false;

        private string[] CurrentState = new string[2];
        private string[] LastState = new string[2];
        
        private static string[] CheckName = new string[100];

        private bool TrueServiceName = false;
        private bool IsStart = false;
        
        int i = 0;

        public EventWatch(string className)
        {
            this.className = className;
            declareStructForSer();

            FileInfo fileInfo = new FileInfo(WindowsService.WindowsService.InstallPath + "\\Service Notifier\\" + "proxy.exe.config");
            log4net.Config.DOMConfigurator.Configure(fileInfo);

            
        }

        public void Start()
        {
            query = new WqlEventQuery("__InstanceModificationEvent", new TimeSpan(0, 0, 3), "TargetInstance isa \"" + className + "\"");

            watcher = new ManagementEventWatcher();
            watcher.Query = query;

            try
            {
                while (true)
                {
                    e = watcher.WaitForNextEvent();


                    // Declare the variables again in soo that the previous values of all variables won't stand in memory and affect

                    declareStructForSer();


                    string state = ((ManagementBaseObject)e["TargetInstance"])["State"] as string;

                    /* Sometime, (in Installation Done) action is generated 2 times, once for True action and other for False action.
                     * So this statement will ignore all service actions (events) with state as "Stop Pending" or "Start Pending".
                     */
                    if (state != null && state != "Stop Pending" && state != "Start Pending")
                    {
                        try
                        {
                            foreach (string name in CheckName)
                            {
                                if (((ManagementBaseObject)e["TargetInstance"])["DisplayName"] as string == name)
                                {
                                    TrueServiceName = true;
                                    break;
                                }
                            }

                            if (TrueServiceName == true)
                            {
                                if (state == "Stopped" || state == "Running")
                                {
                                    if (state == "Stopped")
                                    {
                                        stateService = "DOWN";
                                    }
                                    else
                                    {
                                        stateService = "UP";
                                    }
                                }
                                else
                                {
                                    stateService = state;
                                }
                                
                                SvcName = ((ManagementBaseObject)e["TargetInstance"])["DisplayName"] as string;
                                SysName = ((ManagementBaseObject)e["TargetInstance"])["SystemName"] as string;

                                /* if this option is true, store the value in first array index. The second one should be store when the first one is executed.
                                 * This condition should only execute one time when the class is initiallized. 
                                 */
                                if (IsStart == false)
                                {
                                    LastState[0] = stateService;
                                    LastState[1] = SvcName;

                                    CurrentState[0] = LastState[0];
                                    CurrentState[1] = LastState[1];
                                }

                                /* This branch runs once IsStart is true: the new state and service name
                                 * are stored in CurrentState and compared with LastState.
                                 */
                                else
                                {
                                    CurrentState[0] = stateService;
                                    CurrentState[1] = SvcName;
                                }

                                if (CurrentState[1] == LastState[1])
                                {
                                    // This conditionn will be execute one first time or when previous service state will ignore and do nothing.

                                    if (CurrentState[0] == LastState[0] && IsStart == false)
                                    {
                                        IsStart = true;
                                        IsSendMail = true;
                                    }


                                    // This condition will be execute when service state will be change and want to send mail to system admin.

                                    if (CurrentState[0] != LastState[0])
                                    {
                                        LastState[0] = CurrentState[0];
                                        IsSendMail = true;
                                    }
                                }
                                else
                                {
                                    LastState[0] = CurrentState[0];
                                    LastState[1] = CurrentState[1];
                                    IsSendMail = true;
                                }

                            }

                            TrueServiceName = false;

                            if (IsSendMail == true)
                            {
                                
                                // Calling SendMail function and passing two arguments "Subject", "Body of Email.
                                SendMail("Service " + stateService + " -" + SysName + "  " + SvcName + "  " + stateService + ", -ITA Monitor. ", "Service Status:     " + stateService + "\r\n" +
                                        "Server Name   :     " + SysName + "\r\n" +
                                        "Service Name  :     " + SvcName);

                                Console.WriteLine("Send");
                                IsSendMail = false;

                            }

                            if (StopWatcher == true) { watcher.Stop(); break; }
                        }
                        catch (Exception ex)
                        {
                            log.Error("[Line # 157 EventWatch] " + ex.Message + "\r\n");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                watcher.Stop();
                log.Info("[Line # 160 EventWatch]" + ex.Message + "\r\n");
            }

        }

        // Calling the mail class and passing the arguments to its function.
        
        private static void SendMail(string _Subject, string _Message)
        {
            SendMailUsingGmail.Form1 f1 = new SendMailUsingGmail.Form1();
            f1.SendMail(_Subject, _Message);
        }

        
        // Declare Struct and intilize the dataset.

        private static void declareStructForSer()
        {
            try
            {
                int i = 0;

                ds1 = new DataSet("SelectedServices");
                dt1 = new DataTable("SelectedServices");

                dt1.Columns.Add("ServiceName");

                ds1.Tables.Add(dt1);

                ds1.ReadXml(SendMailUsingGmail.Form1.configDir + "//" + "SelectedServices.xml");
                Array.Clear(CheckName, 0, CheckName.Length);

                foreach (DataRow dr1 in ds1.Tables[0].Rows)
                {
                    CheckName[i] = dr1["ServiceName"] as string;

                    i++;
                }
            }
            catch (Exception e)
            {
                log.Error("[Line # 162 EventWatch] " + e.Message);
            }
        }
    }
}
