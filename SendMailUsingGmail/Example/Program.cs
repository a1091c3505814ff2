using System;

namespace SendMailUsingGmail
{
    // Example for the tray mailer: SendMailExample.exe SUBJECT BODY [notify], run from ROOT\Service Notifier.
    class Program
    {
        static void Main(string[] args)
        {
            new Form1().SendMail(args[0], args[1], args.Length > 2 && args[2] == "notify");
            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
        }
    }
}
