/*
 * Shows product information built on load from this assembly's version, CompanyKey and
 * OSLib.LicType. CompanyKey and OSLib must therefore be set before the dialog is shown, since an
 * unset OSLib fails on load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using evbeTia.Properties;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// The plug-in's name and version, the registered company key and the licence type. "Freischalten"
    /// ends it with DialogResult.Yes, for the caller to register.
    /// </summary>
    public class FormProduktInfo : Form
    {
        readonly Label lblInfo = new Label { Name = "lblInfo", Location = new Point(60, 14), Size = new Size(370, 90) };

        public string CompanyKey { get; set; }

        public OptiServerLib OSLib { get; set; }

        public FormProduktInfo()
        {
            DialogParts.Frame(this, "OptiServer - Firmendaten für cobra - Produktinfo", 440, 150);
            Controls.Add(new PictureBox { Image = Resources.info32, Location = new Point(14, 14), Size = new Size(32, 32) });
            Controls.Add(lblInfo);
            DialogParts.Add(this, "Freischalten", DialogResult.Yes, 134, 114);
            CancelButton = DialogParts.Add(this, "Schließen", DialogResult.Cancel, 232, 114);
            DialogParts.Help(this, this, 330, 114, () => HelpConstants.Produktinfo);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A null or empty company key or licence type is shown as placeholder text instead.
            // The version is that of the assembly holding this form.
            lblInfo.Text = "OptiServer - Firmendaten für cobra\nVersion " + GetType().Assembly.GetName().Version
                + "\n\nFirmenschlüssel: " + (String.IsNullOrEmpty(CompanyKey) ? "kein Firmenschlüssel registriert" : CompanyKey)
                + "\nLizenz: " + (String.IsNullOrEmpty(OSLib.LicType) ? "-" : OSLib.LicType);
        }
    }
}
