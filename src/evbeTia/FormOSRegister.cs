using System.Drawing;
using System.Windows.Forms;
using evbeTia.Properties;

namespace evbeTia
{
    /// <summary>
    /// Asks for the company key. ReturnUserID is the key typed, on OK; "" on Cancel or with an empty
    /// field, which leaves the licence alone.
    /// </summary>
    public class FormOSRegister : Form
    {
        readonly TextBox tbKey = new TextBox { Name = "tbKey", Location = new Point(44, 40), Width = 376 };

        public string ReturnUserID { get; private set; } = "";

        public FormOSRegister()
        {
            DialogParts.Frame(this, "OptiServer - Firmendaten für cobra - Freischaltung", 440, 110);
            Controls.Add(new Label { Text = "Bitte geben Sie den Firmenschlüssel Ihres OptiServer-Zugangs ein:", Location = new Point(12, 14), AutoSize = true });
            Controls.Add(new PictureBox { Image = Resources.login_key, Location = new Point(16, 42), Size = new Size(16, 16) });
            Controls.Add(tbKey);
            AcceptButton = DialogParts.Add(this, "OK", DialogResult.OK, 134, 76);
            CancelButton = DialogParts.Add(this, "Abbrechen", DialogResult.Cancel, 232, 76);
            ((Button)AcceptButton).Click += (s, e) => ReturnUserID = tbKey.Text.Trim();
            DialogParts.Help(this, this, 330, 76, () => HelpConstants.Register);
        }
    }
}
