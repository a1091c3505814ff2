/*
 * Sends alert email for the service watcher. Each new Form1 reloads the SMTP host, account name,
 * decrypted password and a comma-separated recipient list from UserCred.xml into static fields,
 * which SendMail then reads. The result is logged when the asynchronous send completes. configDir
 * is computed once, when the type is first used, from WindowsService.InstallPath, so the install
 * path must be found before this class is touched; the event watcher also reads configDir.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Mail;
using log4net;

namespace SendMailUsingGmail
{
    public class Form1
    {
        private static ILog log = LogManager.GetLogger(typeof(Form1));

        private static bool check = false;
        
        /// <summary>
        /// If InstallPath is still empty when the type initializes, this stays just "\Config" for
        /// the life of the process.
        /// </summary>
        public static string configDir = WindowsService.WindowsService.InstallPath + @"\Config";
        
        private static string Receipient_Add = "";
        private static string smtpServer = "";
        private static string UserName = "";
        private static string PassWr = "";
        private static bool mailSent = false;

        private static DataSet ds;
        private static DataTable dt;
        private static DataRow dr;

        public Form1()
        {
            FileInfo fileInfo = new FileInfo(WindowsService.WindowsService.InstallPath + "\\Service Notifier\\" + "proxy.exe.config");
            log4net.Config.DOMConfigurator.Configure(fileInfo);

            declareStruct();
        }

        /// <summary>
        /// SendMail procecdure is used send email. It uses the stored Username and Password and sends the email.
        /// </summary>
        /// <param name="_Subject">Subject of the email.</param>
        /// <param name="_Message"> Message body of the email.</param>
        public void SendMail(string _Subject, string _Message)
        {
            // Lists the current time in every standard pattern of the current culture; element 7
            // goes into the body, so which pattern appears depends on that culture's list.
            string[] timestamps = DateTime.Now.GetDateTimeFormats();

            try
            {

                // Each comma-separated entry becomes one recipient; an empty entry, as from a
                // trailing comma, makes To.Add throw, the outer catch logs it and nothing is sent.
                string[] To = Receipient_Add.Split(',');

                /* Since "To" property of MailMessage class is read only property, so I used for loop to increment value repeatevely.
                 */

                MailMessage mail = new MailMessage();
                foreach (string add in To)
                    mail.To.Add(add);

                UserName = (dr["UserName"] as string) + "@" + smtpServer.Split('.')[1] + "." + smtpServer.Split('.')[2];
                mail.From = new System.Net.Mail.MailAddress(UserName, "ITA Monitor", System.Text.Encoding.UTF8);

                mail.Subject = _Subject;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;
                mail.Body = _Message + "\r\nDate/Time     :     " + DateTime.Now.ToShortTimeString() + " " + timestamps[7] ;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.IsBodyHtml = false;
                mail.Priority = MailPriority.High;

                SmtpClient client = new SmtpClient();

                client.Credentials = new System.Net.NetworkCredential(UserName, PassWr);
                client.Port = 25;
                client.Host = smtpServer;
                client.EnableSsl = true;

                client.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);


                // The message rides along as user state so the completion handler can read its
                // subject and dispose it.
                object userState = mail;

                try
                {
                    // SendAsync returns before delivery; only errors raised while starting are
                    // caught here, and delivery failures reach client_SendCompleted as e.Error.
                    client.SendAsync(mail, userState);
                }
                catch (System.Net.Mail.SmtpException ex)
                {
                    log.Error("[Line # 108 Service Mail Form] " + ex.Message + "\r\n");
                }
            }
            catch (Exception exp)
            {
                log.Error("[Line # 112 Service Mail Form] " + exp.Message + "\r\n");
            }
        }

        /// <summary>
        /// This function is basically use to check whether the email was sent or not and log that info into file.
        /// </summary>
        /// <param name="sender"></param> 
        /// <param name="e"></param> 
        
        private void client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            MailMessage mail = (MailMessage)e.UserState;
            String subject = mail.Subject;
            String msg;

            if (e.Cancelled)
            {
                msg = string.Format("[{0}] Send canceled.", subject);
                log.Warn("[Line # 125 Service Mail Form] " + msg + "\r\n");
            }

            if (e.Error != null)
            {
                msg = string.Format("[{0}] {1}", subject, e.Error.ToString());
                log.Error("[Line # 130 Service Mail Form] " + msg + "\r\n");
            }
            else
            {
                log.Info("[Line # 135 Service Mail Form] " + "Message Sent : [Sender Name] : " + 
                          UserName + " [Receipient Addresses] : " + Receipient_Add + " [Subject] : " + subject + "\r\n");
            }

            mailSent = true;
            mail.Dispose();
            ((SmtpClient)sender).Dispose();
        }

        /// <summary>
        /// This function is used by SendMail funtion. Its basically to initlize the variable which contain credentilas such as, Username, Password etc.
        /// </summary>
        private static void declareStruct()
        {
            // Columns are defined before ReadXml, so the XML must use these element names, and
            // only the first row is read. If the file is missing or empty the error is logged and
            // the static fields keep their earlier values.
            ds = new DataSet("UserCredentials");
            dt = new DataTable("UserCredential");
            dt.Columns.Add("Smtpserver");
            dt.Columns.Add("UserName");
            dt.Columns.Add("Password");
            dt.Columns.Add("Receipient");

            ds.Tables.Add(dt);

            try
            {

                ds.ReadXml(configDir + @"\" + "UserCred.xml");
                dr = ds.Tables[0].Rows[0];

                smtpServer = dr["Smtpserver"] as string;
                UserName = dr["UserName"] as string;
                PassWr = MD5_Cryptography.cryptography.Decrypt(dr["Password"] as string);
                Receipient_Add = dr["Receipient"] as string;
            }
            catch (Exception e)
            {
                log.Error("[Line # 162 Service Mail Form] " + e.Message + "\r\n");
            }
        }

    }
}
