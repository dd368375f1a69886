using System;
using System.Drawing;
using System.Windows.Forms;
using evbeTia.Properties;

namespace evbeTia
{
    /// <summary>
    /// Shows how many of the host's addresses the service lists as advertising refusers. Yes takes all
    /// of them into the query, No only the new ones.
    /// </summary>
    public class FormOSBlock : Form
    {
        readonly Label lblInfo = new Label { Name = "lblInfo", Location = new Point(60, 14), Size = new Size(400, 70) };

        public string Header { get; set; }

        public int CountAll { get; set; }

        public int CountNew { get; set; }

        public FormOSBlock()
        {
            DialogParts.Frame(this, "OptiServer - Recherche Werbeverweigerer", 470, 130);
            Controls.Add(new PictureBox { Image = Resources.stornieren32, Location = new Point(14, 14), Size = new Size(32, 32) });
            Controls.Add(lblInfo);
            DialogParts.Add(this, "Alle", DialogResult.Yes, 78, 94);
            DialogParts.Add(this, "Nur neue", DialogResult.No, 174, 94);
            CancelButton = DialogParts.Add(this, "Abbrechen", DialogResult.Cancel, 270, 94);
            DialogParts.Help(this, this, 366, 94, () => HelpConstants.Block);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            lblInfo.Text = Header + "\n\nWerbeverweigerer im Bestand: " + CountAll + "\ndavon neu seit der letzten Recherche: " + CountNew;
        }
    }
}
