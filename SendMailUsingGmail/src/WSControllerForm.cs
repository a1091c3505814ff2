using System.IO;

namespace SendMailUsingGmail
{
    class WSControllerForm
    {
        // The tray program runs from ROOT\Service Notifier; its settings are in ROOT\Config.
        public static string configDir = Directory.GetParent(Directory.GetCurrentDirectory()).FullName + @"\Config";
    }
}
