/*
 * Collects a list name and a list type, which the caller reads from ListName and ListType once the
 * dialog ends with OK. OSLib must be set before the form loads. On load, the form counts the
 * current query's addresses through the host's query controller. When OSLib reports host version
 * 19 or higher, it also counts the blacklist entries. It uses the two counts to label, enable,
 * show and preselect the two choices. OnOK keeps the dialog open until a non-blank name is typed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Database.Interfaces.Data;
using OSUtilityLibraries;
using static evbeTia.FormOSDataImport;

namespace evbeTia
{
    /// <summary>
    /// Names the list to compare on the service and chooses its type: "Eigen", the addresses of the
    /// current query, or, from version 19 and when the blacklist has entries, "Sperr", the blacklist.
    /// OK ends it only with a name.
    /// </summary>
    public class FormOSDataExport : Form
    {
        readonly TextBox tbName = new TextBox { Name = "tbName", Location = new Point(130, 14), Width = 290 };
        /// <summary>
        /// Both radio buttons sit directly on the form, so checking one clears the other, and OnOK
        /// only needs to read rbSperr.
        /// </summary>
        readonly RadioButton rbEigen = new RadioButton { Name = "rbEigen", Location = new Point(14, 48), AutoSize = true };
        readonly RadioButton rbSperr = new RadioButton { Name = "rbSperr", Location = new Point(14, 74), AutoSize = true };

        public OptiServerLib OSLib { get; set; }

        /// <summary>
        /// Both properties keep their defaults, "" and "Eigen", unless OnOK gets past its name
        /// check, for example after Cancel.
        /// </summary>
        public string ListName { get; private set; } = "";

        public string ListType { get; private set; } = "Eigen";

        /// <summary>The saved import settings, which say where the service's fields are kept.</summary>
        public OSSettings GetOSSettings
        {
            // Each read loads the file again and returns a new object, so changes made to one
            // result stay unsaved until Save is called on it.
            get { return OSSettings.Load(); }
        }

        public FormOSDataExport()
        {
            DialogParts.Frame(this, "OptiServer - Firmendaten für cobra - Eigenliste/Sperrliste abgleichen", 440, 140);
            Controls.Add(new Label { Text = "Name der Liste:", Location = new Point(12, 17), AutoSize = true });
            Controls.AddRange(new Control[] { tbName, rbEigen, rbSperr });
            // OK is added with DialogResult.None, so only OnOK, hooked below, ends the dialog, and
            // only after the name check.
            AcceptButton = DialogParts.Add(this, "OK", DialogResult.None, 134, 106);
            CancelButton = DialogParts.Add(this, "Abbrechen", DialogResult.Cancel, 232, 106);
            ((Button)AcceptButton).Click += OnOK;
            DialogParts.Help(this, this, 330, 106, () => HelpConstants.Export);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            int addresses = CobraMain.Container.ResolveType<IQueryController>().GetQueryAddressCount();
            // Hosts below version 19 are not asked for the blacklist, and the count stays 0, which
            // hides rbSperr.
            int blocked = OSLib.CobraVersion >= 19 ? OSLib.GetAnzBlacklist() : 0;
            rbEigen.Text = "Eigenliste: die " + addresses + " Adressen der aktuellen Recherche";
            // With 0 addresses and 5 blocked entries, rbEigen is disabled and rbSperr is checked.
            // With 0 and 0, both stay unchecked and rbSperr is hidden, so OnOK still yields
            // "Eigen".
            rbEigen.Enabled = rbEigen.Checked = addresses > 0;
            rbSperr.Text = "Sperrliste: die " + blocked + " Einträge der Sperrliste des CRM";
            rbSperr.Visible = blocked > 0;
            rbSperr.Checked = addresses == 0 && blocked > 0;
        }

        void OnOK(object sender, EventArgs e)
        {
            // A name of only spaces counts as empty, and the early return leaves DialogResult
            // unset, so the dialog stays open.
            if (tbName.Text.Trim() == "")
            {
                MessageBox.Show(this, "Bitte geben Sie einen Namen für die Liste ein!", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The name is stored trimmed, so "  Kunden " becomes "Kunden".
            ListName = tbName.Text.Trim();
            ListType = rbSperr.Checked ? "Sperr" : "Eigen";
            DialogResult = DialogResult.OK;
        }
    }
}
