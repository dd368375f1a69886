/*
 * Runs an import in three steps. On load, the form restores the saved OSSettings, fills the
 * mapping grid with the host's ADDRESSES fields and lists the exports that OSLib returns. "Firmen
 * laden" fetches the chosen export's companies and flattens each one into an OSCompSimpleData row.
 * "Prüfen" and "Importieren" hand the current settings to every row, first for the duplicate and
 * blacklist checks and then for creating records. The settings object is shared state:
 * CurrentSettings writes the controls back into it, and it is saved on import and again when the
 * window closes. OSLib, and optionally ExportID, must be set before the form loads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.UserManagement;
using evbeTia.Properties;
using Newtonsoft.Json;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// The import window: one of the company's exports is loaded from the service, its companies are
    /// checked for duplicates and the blacklist, and imported as host addresses through the mapping of
    /// the service's fields onto the host's address fields.
    /// </summary>
    public class FormOSDataImport : Form
    {
        /// <summary>One field of the service (F_OS its label, F_OSLog its property) and the host field it goes to.</summary>
        public class OSImpMappingData
        {
            public string F_OS { get; set; }
            public string F_OSLog { get; set; }
            /// <summary>
            /// Empty or null means the service field is not imported. F_cobraLogLen is written by
            /// CurrentSettings from the length of the chosen host field.
            /// </summary>
            public string F_cobraLog { get; set; }
            public int F_cobraLogLen { get; set; }
            public bool F_cobraDub { get; set; }
        }

        /// <summary>The user's import settings, kept beside the licence file.</summary>
        public class OSSettings
        {
            /// <summary>
            /// The file holds only the mapped rows, because CurrentSettings filters them; Load adds
            /// the other rows back.
            /// </summary>
            public List<OSImpMappingData> Mapping { get; set; } = new List<OSImpMappingData>();
            /// <summary>The host field that receives Source.</summary>
            public string SourceLogical { get; set; }
            public bool withPersons { get; set; }
            public string Source { get; set; }
            public string Keyword { get; set; }
            /// <summary>0 DUPIDENT, 2 the host's duplicates plug-in, 3 the fields flagged F_cobraDub, 1 none.</summary>
            public int DubCheck { get; set; }

            static string FileName()
            {
                ISettings s = CobraMain.Container.ResolveType<ISettings>();
                IUserManagement u = CobraMain.Container.ResolveType<IUserManagement>();
                // UserDirctory is joined without adding a separator, so each host user gets a
                // settings file in a folder named after their short name.
                return s.UserDirctory + u.CurrentUser.Shortname + "\\" + "OptiServer.set";
            }

            /// <summary>The saved settings, with a mapping row for each field of the service in its order.</summary>
            public static OSSettings Load()
            {
                // A missing file gives fresh defaults: an empty mapping and DubCheck 0.
                OSSettings settings = File.Exists(FileName()) ? JsonConvert.DeserializeObject<OSSettings>(File.ReadAllText(FileName())) : new OSSettings();
                // Rebuilds the mapping in the order of Fields, one row per service field. A saved
                // row is found by F_OSLog and kept with its host field and flag. A field with no
                // saved row gets an empty row, and saved rows for names not in Fields are dropped.
                // For example, a file holding only a "City" row gives 33 rows, and only the one at
                // index 7 is mapped.
                settings.Mapping = Fields.Select(f => settings.Mapping.FirstOrDefault(m => m.F_OSLog == f[0]) ?? new OSImpMappingData { F_OSLog = f[0] }).ToList();
                for (int i = 0; i < Fields.Length; i++)
                    settings.Mapping[i].F_OS = Fields[i][1];
                return settings;
            }

            public void Save()
            {
                // Overwrites the whole file with indented JSON of every property, Mapping
                // included.
                File.WriteAllText(FileName(), JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>The service's fields that OSCompSimpleData.GetFieldByName knows, with their labels.</summary>
        static readonly string[][] Fields =
        {
            new[] { "ID", "OptiServer-ID" }, new[] { "CompanyNameFull", "Firmenname" },
            new[] { "CompanyName1", "Firmenname 1" }, new[] { "CompanyName2", "Firmenname 2" },
            new[] { "CompanyName3", "Firmenname 3" }, new[] { "CompanyName4", "Firmenname 4" },
            new[] { "ZipCode", "PLZ" }, new[] { "City", "Ort" }, new[] { "Street", "Straße" }, new[] { "HouseNo", "Haus-Nr." },
            new[] { "Latitude", "Breitengrad" }, new[] { "Longitude", "Längengrad" },
            new[] { "MunicipalityKey", "Gemeindeschlüssel" }, new[] { "FederalStateName", "Bundesland" },
            new[] { "DistrictName", "Landkreis" }, new[] { "MunicipalityName", "Gemeinde" },
            new[] { "LandlineNo", "Telefon" }, new[] { "MobilePhoneNo", "Mobiltelefon" }, new[] { "FaxNo", "Fax" },
            new[] { "Email", "E-Mail" }, new[] { "Url", "Internet" },
            new[] { "BrancheCode", "Branchencode" }, new[] { "BrancheText", "Branche" },
            new[] { "FoundationDate", "Gründungsdatum" }, new[] { "LegalForm", "Rechtsform" }, new[] { "SalesTaxID", "USt-IdNr." },
            new[] { "EmployeesClass", "Mitarbeiterklasse" }, new[] { "SalesClass", "Umsatzklasse" },
            new[] { "PersGender", "Anrede" }, new[] { "PersTitle", "Titel" }, new[] { "PersFirstname", "Vorname" },
            new[] { "PersLastname", "Nachname" }, new[] { "PersPositions", "Position" }
        };

        /// <summary>
        /// Maps a cbDubCheck position to the stored DubCheck code. The items are listed in the
        /// order 0, 2, 3, 1, so index 1 ("Dublettenprüfung des CRM") stores 2, and a stored 1 shows
        /// index 3 ("keine").
        /// </summary>
        static readonly int[] DubModes = { 0, 2, 3, 1 };

        readonly ComboBox cbExport = new ComboBox { Name = "cbExport", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(60, 8), Width = 620 };
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Column 0 is the status image added in the constructor. The other columns are generated
        /// from OSCompSimpleData's properties when oscomp is bound.
        /// </summary>
        readonly DataGridView gridData = new DataGridView { Name = "gridData", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        /// <summary>
        /// With AutoGenerateColumns off, only the three columns added below appear, bound to
        /// OSImpMappingData by DataPropertyName.
        /// </summary>
        readonly DataGridView gridMap = new DataGridView { Name = "gridMap", Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false };
        readonly ComboBox cbSourceField = new ComboBox { Name = "cbSourceField", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 8), Width = 160 };
        readonly TextBox tbSource = new TextBox { Name = "tbSource", Location = new Point(360, 8), Width = 160 };
        readonly TextBox tbKeyword = new TextBox { Name = "tbKeyword", Location = new Point(620, 8), Width = 160 };
        readonly CheckBox chkPersons = new CheckBox { Name = "chkPersons", Text = "mit Personen", Location = new Point(10, 40), AutoSize = true };
        readonly ComboBox cbDubCheck = new ComboBox { Name = "cbDubCheck", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(260, 40), Width = 260 };
        List<OSExports> exports = new List<OSExports>();
        /// <summary>
        /// This is the very list bound to gridData, so CellFormatting can index it by grid row.
        /// </summary>
        List<OSCompSimpleData> oscomp = new List<OSCompSimpleData>();
        OSSettings settings;
        /// <summary>
        /// Holds the full mapping, one row per service field, bound to gridMap. settings.Mapping is
        /// later replaced by a filtered list of the same row objects, while rows stays complete.
        /// </summary>
        List<OSImpMappingData> rows;
        List<DatabaseField> cobraFields;

        public OptiServerLib OSLib { get; set; }

        public string ExportID { get; set; }

        public FormOSDataImport()
        {
            Text = "OptiServer - Firmendaten für cobra - Firmendaten importieren";
            Panel top = new Panel { Dock = DockStyle.Top, Height = 38 };
            top.Controls.Add(new Label { Text = "Export:", Location = new Point(8, 11), AutoSize = true });
            top.Controls.Add(cbExport);
            Button load = DialogParts.Add(top, "Firmen laden", DialogResult.None, 690, 7);
            load.Name = "btnLoad";
            // Loading replaces oscomp, which drops any earlier check results.
            load.Click += (s, e) => LoadCompanies();

            gridData.Columns.Add(new DataGridViewImageColumn { Name = "Status", HeaderText = "", Width = 24 });
            gridData.CellFormatting += (s, e) =>
            {
                // The icon is picked at display time. Any non-zero AdrID shows the duplicate
                // image, whether it is positive (which Import counts as a duplicate) or negative
                // (counted as blocked). Zero shows a blank 1×1 bitmap.
                if (e.ColumnIndex == 0 && e.RowIndex >= 0)
                    e.Value = oscomp[e.RowIndex].AdrID != 0 ? Resources.dub_check : new Bitmap(1, 1);
            };
            TabPage data = new TabPage("Firmen");
            data.Controls.Add(gridData);

            gridMap.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "F_OS", HeaderText = "OptiServer-Feld", ReadOnly = true, Width = 180 });
            // Its choices are set in OnLoad once the host's fields are read. A cell value outside
            // that list would raise the grid's DataError, which is why OnLoad clears unknown saved
            // names.
            gridMap.Columns.Add(new DataGridViewComboBoxColumn { Name = "F_cobraLog", DataPropertyName = "F_cobraLog", HeaderText = "CRM-Feld", Width = 200 });
            gridMap.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "F_cobraDub", HeaderText = "Dublettenprüfung", Width = 110 });
            Panel options = new Panel { Dock = DockStyle.Bottom, Height = 70 };
            options.Controls.Add(new Label { Text = "Quellfeld:", Location = new Point(10, 11), AutoSize = true });
            options.Controls.Add(new Label { Text = "Quelle:", Location = new Point(300, 11), AutoSize = true });
            options.Controls.Add(new Label { Text = "Stichwort:", Location = new Point(550, 11), AutoSize = true });
            options.Controls.Add(new Label { Text = "Dublettenprüfung:", Location = new Point(140, 43), AutoSize = true });
            // The order of these items must match DubModes.
            cbDubCheck.Items.AddRange(new object[] { "DUPIDENT", "Dublettenprüfung des CRM", "markierte Felder", "keine" });
            options.Controls.AddRange(new Control[] { cbSourceField, tbSource, tbKeyword, chkPersons, cbDubCheck });
            TabPage map = new TabPage("Zuordnung");
            map.Controls.Add(gridMap);
            map.Controls.Add(options);
            tabs.TabPages.Add(data);
            tabs.TabPages.Add(map);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 38 };
            Button check = DialogParts.Add(bottom, "Prüfen", DialogResult.None, 8, 7);
            check.Name = "btnCheck";
            // Checks against the settings as shown, without saving them.
            check.Click += (s, e) => Check(CurrentSettings());
            Button import = DialogParts.Add(bottom, "Importieren", DialogResult.None, 106, 7);
            import.Name = "btnImport";
            import.Click += (s, e) => Import();
            // The help topic depends on the tab open when help is asked; the mapping tab gets its
            // own topic.
            DialogParts.Help(this, bottom, 204, 7, () => tabs.SelectedIndex == 1 ? HelpConstants.CobraFeld : HelpConstants.Import);
            // Tabs are added before the panels because WinForms docks the last-added controls
            // first. Top and bottom thus take their edges, and the Fill tab control gets the rest.
            // gridMap and options on the mapping tab rely on the same order.
            Controls.Add(tabs);
            Controls.Add(top);
            Controls.Add(bottom);
            // Any way of closing the window saves the mapping and options as shown, even without
            // an import.
            FormClosing += (s, e) => CurrentSettings().Save();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            settings = OSSettings.Load();
            cobraFields = CobraMain.Container.ResolveType<IDatabaseSchema>().GetFields("ADDRESSES").ToList();
            // The leading empty entry lets a row, or the source field, map to nothing.
            List<string> names = new[] { "" }.Concat(cobraFields.Select(f => f.LogicalName)).ToList();
            ((DataGridViewComboBoxColumn)gridMap.Columns["F_cobraLog"]).DataSource = names;
            rows = settings.Mapping;
            // Saved host field names that ADDRESSES no longer has are reset to "". A null name is
            // left as it is, since it matches the empty entry.
            foreach (OSImpMappingData m in rows.Where(m => !names.Contains(m.F_cobraLog ?? "")))
                m.F_cobraLog = "";
            gridMap.DataSource = rows;
            cbSourceField.Items.AddRange(names.ToArray());
            // An unknown or missing saved source field selects the empty entry.
            cbSourceField.SelectedItem = names.Contains(settings.SourceLogical ?? "") ? settings.SourceLogical ?? "" : "";
            tbSource.Text = settings.Source;
            tbKeyword.Text = settings.Keyword;
            chkPersons.Checked = settings.withPersons;
            // An unknown saved code gives IndexOf -1, which is clamped to 0, the DUPIDENT entry.
            cbDubCheck.SelectedIndex = Math.Max(0, Array.IndexOf(DubModes, settings.DubCheck));

            exports = OSLib.GetExports();
            foreach (OSExports x in exports)
                cbExport.Items.Add(x.Name + " - " + x.Status + ", " + x.Exported + " Firmen, " + x.user?.Name + ", "
                    + (x.price?.NettoPrice ?? 0).ToString("0.00") + " EUR netto, " + x.CreateDate);
            if (exports.Count > 0)
                cbExport.SelectedIndex = Math.Max(0, exports.FindIndex(x => x.ID == ExportID));
        }

        /// <summary>
        /// The settings as the window shows them: the rows that have a host field, with its length.
        /// </summary>
        OSSettings CurrentSettings()
        {
            // Commits the cell being edited, so a value just chosen in gridMap reaches rows before
            // it is read.
            gridMap.EndEdit();
            // The kept rows are the same objects as in rows, so later edits in the grid change
            // settings.Mapping too.
            settings.Mapping = rows.Where(m => !String.IsNullOrEmpty(m.F_cobraLog)).ToList();
            foreach (OSImpMappingData m in settings.Mapping)
                m.F_cobraLogLen = cobraFields.Where(f => f.LogicalName == m.F_cobraLog).Select(f => f.Length).FirstOrDefault();
            // SelectedItem is null when nothing is chosen. An unselected cbDubCheck (index -1)
            // falls back to index 0, which stores 0.
            settings.SourceLogical = (string)cbSourceField.SelectedItem;
            settings.Source = tbSource.Text;
            settings.Keyword = tbKeyword.Text;
            settings.withPersons = chkPersons.Checked;
            settings.DubCheck = DubModes[Math.Max(0, cbDubCheck.SelectedIndex)];
            return settings;
        }

        void LoadCompanies()
        {
            // Does nothing while no export is selected, for example when the service listed none.
            if (cbExport.SelectedIndex < 0)
                return;
            Cursor.Current = Cursors.WaitCursor;
            // The export is picked by combo index, which matches exports because the items were
            // added in that order.
            oscomp = OSLib.GetCompData(exports[cbExport.SelectedIndex].ID).Select(ToSimple).ToList();
            gridData.DataSource = oscomp;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Flattens one company. A missing nested part gives null fields, not an exception. The
        /// name lines fill CompanyName1 to 4 by position, so two lines leave 3 and 4 null. Only the
        /// first operation mode gives the Branche fields, and only the first person fills the Pers
        /// fields, while Person keeps all persons and PersCount their number.
        /// </summary>
        static OSCompSimpleData ToSimple(OSCompData c)
        {
            List<string> name = c.CompanyNameFormat ?? new List<string>();
            List<OSPersData> persons = c.Person ?? new List<OSPersData>();
            // Empty objects are used when no person or mode exists, so the fields below take those
            // objects' default values.
            OSPersData first = persons.FirstOrDefault() ?? new OSPersData();
            OSCompOperationMode branche = c.OperationMode?.FirstOrDefault() ?? new OSCompOperationMode();
            return new OSCompSimpleData
            {
                ID = c.ID,
                CompanyNameFull = c.CompanyNameFull,
                CompanyName1 = name.ElementAtOrDefault(0),
                CompanyName2 = name.ElementAtOrDefault(1),
                CompanyName3 = name.ElementAtOrDefault(2),
                CompanyName4 = name.ElementAtOrDefault(3),
                ZipCode = c.Address?.ZipCode,
                City = c.Address?.City,
                Street = c.Address?.Street,
                HouseNo = c.Address?.HouseNo,
                Latitude = c.Coordinate?.Latitude,
                Longitude = c.Coordinate?.Longitude,
                MunicipalityKey = c.Admin?.MunicipalityKey,
                FederalStateName = c.Admin?.FederalStateName,
                DistrictName = c.Admin?.DistrictName,
                MunicipalityName = c.Admin?.MunicipalityName,
                LandlineNo = c.Communication?.LandlineNo,
                MobilePhoneNo = c.Communication?.MobilePhoneNo,
                FaxNo = c.Communication?.FaxNo,
                Email = c.Communication?.Email,
                Url = c.Communication?.Url,
                BrancheCode = branche.Code,
                BrancheText = branche.Text,
                FoundationDate = c.KeyFigures?.FoundingDate,
                LegalForm = c.KeyFigures?.LegalForm,
                SalesTaxID = c.KeyFigures?.SalesTaxID,
                EmployeesClass = c.KeyFigures?.EmployeesClass,
                SalesClass = c.KeyFigures?.SalesClass,
                Person = persons,
                PersCount = persons.Count,
                PersGender = first.Gender,
                PersTitle = first.Title,
                PersFirstname = first.Firstname,
                PersLastname = first.Lastname,
                PersPositions = first.Position
            };
        }

        /// <summary>Each record's duplicate status, then whether the blacklist blocks it.</summary>
        void Check(OSSettings osSettings)
        {
            Cursor.Current = Cursors.WaitCursor;
            foreach (OSCompSimpleData c in oscomp)
            {
                // Every row is checked again with the given mode, so results from an earlier mode
                // are replaced.
                c.FillDubCount(osSettings, osSettings.DubCheck);
                // A blacklist hit overwrites the duplicate result in DubCount, so the grid shows
                // the block rather than the duplicate.
                if (c.IsAddressBlackListed(osSettings))
                    c.DubCount = "Sperrliste";
            }
            // The repaint runs CellFormatting again, so the icons follow the new AdrID values.
            gridData.Refresh();
            Cursor.Current = Cursors.Default;
        }

        void Import()
        {
            OSSettings osSettings = CurrentSettings();
            // Saving comes first, so the settings are kept even if the check or import then fails.
            osSettings.Save();
            // Checking again with these settings makes AdrID match the current mapping and mode,
            // not those of the last "Prüfen".
            Check(osSettings);
            Cursor.Current = Cursors.WaitCursor;
            int companies = 0, persons = 0;
            // Only rows with AdrID 0 are imported; positive (duplicate) and negative (blocked)
            // rows are skipped.
            foreach (OSCompSimpleData c in oscomp.Where(c => c.AdrID == 0))
            {
                c.Import(osSettings, osSettings.Source, osSettings.Keyword);
                // A row with any CobraID counts as one company, and each further ID as a person.
                // Three IDs give 1 company and 2 persons, and none give nothing.
                companies += c.CobraID.Count > 0 ? 1 : 0;
                persons += Math.Max(0, c.CobraID.Count - 1);
            }
            gridData.Refresh();
            Cursor.Current = Cursors.Default;
            // Duplicates and blocked addresses are counted over all loaded rows. Because a help
            // file and topic are passed, the message box has a Help button that opens the
            // after-import topic.
            MessageBox.Show(this, "Der Import ist abgeschlossen.\n\nAngelegte Firmen: " + companies + "\nAngelegte Personen: " + persons
                + "\nDubletten: " + oscomp.Count(c => c.AdrID > 0) + "\nGesperrte Adressen: " + oscomp.Count(c => c.AdrID < 0),
                "OptiServer - Firmendaten für cobra - Import", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, 0, DialogParts.HelpFile, HelpConstants.AfterImport);
        }
    }
}
