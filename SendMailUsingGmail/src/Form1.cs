/*
 * Sends alert e-mails over SMTP, using server, account, password and recipient settings loaded
 * from an XML file into static fields. The constructor loads those settings and then configures
 * log4net. SendMail builds a message from the stored settings and starts an asynchronous send.
 * client_SendCompleted reports the outcome through a dialog, a timed popup or the log. The
 * isNotifi flag is set by SendMail and read later by the callback to choose how the outcome is
 * reported.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Data;
using System.Threading;
using System.Net.NetworkInformation;
using log4net;


namespace SendMailUsingGmail
{
    public class Form1
    {
        /// <summary>
        /// Comma-separated recipient list, read from the Receipient column and split in SendMail.
        /// </summary>
        static String Receipient_Add = "";
        private static string smtpServer = "";
        private static string UserName="";
        /// <summary>
        /// Holds the password after it has been passed through the Decrypt helper.
        /// </summary>
        private static string PassWr="";
        /// <summary>
        /// Set on each SendMail call and read in the completion callback, so overlapping sends
        /// share the latest value.
        /// </summary>
        private static bool isNotifi = false;
        private static DataSet ds;
        private static DataTable dt;
        /// <summary>
        /// First row of the credentials table; stays null if reading the XML failed.
        /// </summary>
        private static DataRow dr;
        private static ILog log = LogManager.GetLogger(typeof(Form1));
        /// <summary>
        /// Set to true when a send completes, whether it succeeded, failed or was cancelled.
        /// </summary>
        private static bool mailSent = false;

        public static bool mailSent1 = false;


       

        public Form1()
        {
     
            // Runs on every construction and reloads all static settings.
            declareStruct();
            // Logging is configured only after declareStruct has run, from proxy.exe.config in the
            // current working directory.
            System.IO.FileInfo fi = new System.IO.FileInfo(System.IO.Directory.GetCurrentDirectory() + "\\proxy.exe.config");
            log4net.Config.DOMConfigurator.Configure(fi);
        }
        public void SendMail(string _Subject, string _Message, bool isNotify)   
        {
            string[] timestamps = System.DateTime.Now.GetDateTimeFormats();
            lock (new object()) {

                isNotifi = isNotify;
            
            try
            {
                // An empty recipient string still yields one empty entry, which
                // MailAddressCollection.Add rejects with an ArgumentException that the outer catch
                // reports.
                string[] receipient_addr = Receipient_Add.Split(',');

                #region Send the email using Native SMTP API

                // build the mail message
                MailMessage message = new MailMessage();
                foreach (string s in receipient_addr)
                {
                    message.To.Add(s);
                }

                UserName = (dr["UserName"] as string) + "@" + smtpServer.Split('.')[1] + "." + smtpServer.Split('.')[2];
                message.From = new MailAddress(UserName, "ITA Monitor", System.Text.Encoding.UTF8);

                message.Subject = _Subject;
                message.SubjectEncoding = System.Text.Encoding.UTF8;
                // Appends the current short time and one of the formatted forms of the current
                // date and time.
                message.Body = _Message + "\r\nDate/Time      " + System.DateTime.Now.ToShortTimeString() + " " + timestamps[7];
                message.BodyEncoding = System.Text.Encoding.UTF8;
                message.IsBodyHtml = false;
                message.Priority = MailPriority.High;
                SmtpClient client = new SmtpClient();

                client.Credentials = new NetworkCredential(UserName, PassWr);
                client.Port = 25;
                client.Host = smtpServer;
                client.EnableSsl = true;

                // wire up the event for when the Async send is completed
                client.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);

                // send the email, Async, the message itself is passed as the UserState
                object userState = message;
                try
                {
                    // SendAsync returns at once. Failures during delivery arrive in
                    // client_SendCompleted through e.Error instead of this catch.
                    client.SendAsync(message, userState);
                }
                catch (SmtpException ex)
                {
                    log.Error("[Line # 91 SystemTray Mail Form] " + ex.Message + "\r\n");

                }

                #endregion

            }

            catch (Exception ex)
            {
                // Any setup failure, such as a bad address or missing settings, shows this dialog
                // regardless of isNotify.
                MessageBox.Show("Failed to send E-mail successfully, please verify the account and server information and try again", "Connection Fails", MessageBoxButtons.OK, MessageBoxIcon.Error);
                log.Error("[Line # 97 SystemTray Mail Form] Connection Fails" + ex.Message + "\r\n");
                }
            }
        }
        ///<summary>
        ///define the callback for when the Async send is completed
        ///this is so we can notify the user that the email was either sent or it failed, but asynchronous
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void client_SendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            lock (new object())
            {
                //get the original subject and cast the e.UserState to a string
                //just like we pass the user state in above, we can access it here
                var message = (MailMessage)e.UserState;
                //now we can just concatenate the message subject
                string subject = message.Subject;
                //check if the async send was canceled
                if (e.Cancelled)
                {
                    string cancelMessage = string.Format("[{0}] Send canceled.", subject);
                    log.Info("[Line # 114 SystemTray Mail Form] " + cancelMessage + "\r\n");

                }
                if (e.Error != null)
                {
                    string errorMessage = string.Format("[{0}] {1}", subject, e.Error.ToString());
                    log.Error(errorMessage + "\r\n");
                    // Errors are always logged, but a dialog appears only when the caller asked
                    // for notification.
                    if (isNotifi)
                    {
                        MessageBox.Show("Failed to send E-mail successfully, please verify the account and server information and try again.", "Connection Fails", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        log.Error("[Line # 123 SystemTray Mail Form]  Connection Fails " + errorMessage + "\r\n");
                    }
                }
                else
                {
                    if (!isNotifi)
                    {
                        

                        // In silent mode, success is shown as a small popup window. The Sleep
                        // blocks the callback thread for three seconds before the window is
                        // closed.
                        SystemTrayExample.MessageBox NotifyUser = new SystemTrayExample.MessageBox();
                        NotifyUser.Show();
                        Thread.Sleep(3000);
                        NotifyUser.Close();
                        log.Info("[Line # 138 SystemTray Mail Form] Message Sent : [Sender Name] : " + UserName + " [Receipient Addresses] : " + Receipient_Add + " [Subject] : " + subject + "\r\n");

                    }
                    else
                    {
                        MessageBox.Show("    E-mail sent successfully", "Connection Successful");
                        log.Info("[Line # 123 SystemTray Mail Form] E-mail sent successfully, Connection Successful\r\n");

                    }
                    
                }
                mailSent = true;
                // The message and client are disposed here, after the send has finished, because
                // disposing them in SendMail would cut off the pending send.
                message.Dispose();
                ((SmtpClient)sender).Dispose();
            }
        }
        
       
        
        /// <summary>
        /// Defines the expected columns and then fills the static settings from UserCred.xml in the
        /// configuration directory.
        /// </summary>
        private  static void declareStruct()
        {
         //DataSet declaration
         ds = new DataSet("UserCredentials");
        
         //Definition of the table to read
         dt = new DataTable("UserCredential");
         dt.Columns.Add("Smtpserver");
         dt.Columns.Add("UserName");
         dt.Columns.Add("Password");
         dt.Columns.Add("Receipient");
             
         //Adding the table to the dataset
         ds.Tables.Add(dt);
            try
            {
                //Reading the XML User credential
                ds.ReadXml(WSControllerForm.configDir + "//UserCred.xml");
                
                // Only the first row is used. A missing file or an empty table throws here, and
                // the catch leaves the previous static values unchanged.
                dr = ds.Tables[0].Rows[0];
                smtpServer = dr["Smtpserver"] as string;
                UserName = dr["UserName"] as string;
                PassWr = MD5_Cryptography.cryptography.Decrypt(dr["Password"] as string);
                Receipient_Add = dr["Receipient"] as string;

            }
            catch (Exception ex)
            {
                log.Error("[Line # 174 SystemTray Mail Form] " + ex.Message + "\r\n");
            }
        }


     
    }
}
