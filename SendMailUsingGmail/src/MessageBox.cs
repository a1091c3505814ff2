using System.Drawing;
using System.Windows.Forms;

namespace SystemTrayExample
{
    // The popup that tells the tray user that the e-mail was sent.
    public class MessageBox : Form
    {
        public MessageBox()
        {
            Text = "ITA Monitor";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(260, 60);
            Controls.Add(new Label { Text = "E-mail sent successfully", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        // Shown from the mail thread, which runs no message loop: paint now, before the caller sleeps.
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            Refresh();
            Application.DoEvents();
        }
    }
}
