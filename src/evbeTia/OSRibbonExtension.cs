/*
 * Adds a ribbon tab to the host application and exports it through MEF as an IExternalModule. Its
 * commands register a company key, personalise access with an API token, open the web portal, run
 * import and list-compare dialogs, and load addresses the service reports as blocked into the
 * current query. A license file holds the encrypted company key on its first line and, optionally,
 * an encrypted API token on its second. GetOSActivation reads that file, resets the shared OSLib
 * keys and OptiUserInfo, and sets the visibility and enabled state of the six access-related
 * commands from the number of lines it found. Handlers that change access first call
 * SetOSActivation to write the file and then GetOSActivation to rebuild state from it, so the
 * ribbon always reflects what was persisted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows.Forms;
using Cobra.Common.Commands.Extern.Interfaces;
using Cobra.Common.Commands.Extern.Classes;
using Cobra.Common.Commands.Interfaces;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.GridControls.Interfaces;
using Cobra.Common.UserManagement;
using OSUtilityLibraries;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Cobra.Common;
using Cobra.Common.Commands.Classes;
using System.Reflection;
using System.Windows.Forms.VisualStyles;
using System.Timers;
using evbeTia.Properties;
using Encrypt = Cobra.Common.UserManagement.Encrypt;


namespace evbeTia
{
    /// <summary>
    /// MEF creates this class through its parameterless constructor, so reading the license file,
    /// the optional development-host prompt and the update check all happen while the module loads.
    /// </summary>
    [Export(typeof(IExternalModule))]
    public class OSRibbonExtension : IExternalModule
    {
        public FormOSDataImport   cOSDataImport;
        public FormOSDataExport   cExp;
        public OptiServerLib      OSLib;
        public string             sOSerror;
        public string             sOSopen;
        public string             sOSclose;
        public  IList<OSCompSimpleData> oscomp;
        /// <summary>
        /// A one-shot 20-second timer whose Elapsed handler re-reads the activation state;
        /// AutoReset is false, so each Start yields exactly one refresh.
        /// </summary>
        public System.Timers.Timer              ExportTimer;
        /// <summary>
        /// A one-second repeating timer that polls until an address database is ready, then
        /// resolves the ID column mapping once and stops itself.
        /// </summary>
        public System.Timers.Timer              BlockTimer;
        /// <summary>
        /// Null means no personalised user. GetOSActivation sets it, and so does ExecOptiUser,
        /// whose branch depends on whether it is null.
        /// </summary>
        UserInfo OptiUserInfo;
        public RibbonTab tab;
        public RibbonGroup OSGroup1;
        public RibbonGroup OSGroup2;
        private ExternalCommand RegCommand;
        private ExternalCommand ActCommand;
        private ExternalCommand OSCommand;
        private ExternalCommand OSImport;
        private ExternalCommand OSExport;
        private ExternalCommand OSBlacklist;
        private readonly ExternalCommand OSProdInfo;
        private readonly ExternalCommand OSProdHelp;
        private System.IO.StreamWriter sw_log;

        public string Name
        {
            get { return "Exten1"; }
        }

        /// <summary>
        /// Holds only the single tab built in the constructor.
        /// </summary>
        public List<RibbonTab> Tabs { get; private set; }

        /// <summary>
        /// Handed to a newly created import form and then cleared, so any value reaches at most one
        /// form instance.
        /// </summary>
        public string sExportID = "";

        public OSRibbonExtension()
        {
           ExportTimer = new System.Timers.Timer(20000);
            ExportTimer.Elapsed  += OnTimedEvent;
            ExportTimer.AutoReset = false;
            ExportTimer.Enabled   = false;
           // LicDat and LogDat are bare file names; they are joined later to the user or system
           // directory.
           OSLib = new OptiServerLib
            {
                  HttpHost  = "https://portal.example"
                , ApiHost   = "https://portal.example"
                , LicDat    = "OptiServer.lic"
                , LogDat    = "OptiServer.log"
            };
            // OPTISERVER_HOST points the plug-in at another service, such as one on this machine.
            string host = Environment.GetEnvironmentVariable("OPTISERVER_HOST");
            // An empty or missing variable keeps the defaults. A set value replaces both hosts,
            // but the development prompt further down can still overwrite them.
            if (!String.IsNullOrEmpty(host))
                OSLib.HttpHost = OSLib.ApiHost = host;
            // The major version decides the caption and tooltip of the export command and whether
            // ExecDataCompare also counts the block list.
            ICobraSystemInfo sys = CobraMain.Container.ResolveType<ICobraSystemInfo>();
            OSLib.CobraVersion = sys.VersionMajor;
            this.tab = new RibbonTab("OptiServer");
            this.OSGroup1 = new RibbonGroup("OptiServer - Firmendaten für cobra");
            this.OSGroup2 = new RibbonGroup("Informationen");
            // Each command takes an id, caption, tooltip, a null argument, a 32-pixel icon and the
            // handler run on click.
            this.RegCommand = new ExternalCommand(
                "RegCommand",
                "OptiServer freischalten",
                null,
                null,
                Properties.Resources.os_unregister32,
                this.ExecOptiReg);
            this.ActCommand = new ExternalCommand(
                "ActCommand",
                "OptiServer ist aktiviert",
                null,
                null,
                Properties.Resources.os_register32,
                this.ExecOptiUser);
            this.OSCommand = new ExternalCommand(
                "OSCommand",
                "Firmendaten selektieren",
                "Startet den OptiServer - Firmendaten für cobra",
                null,
                Properties.Resources.os_select32,
                this.ExecOptiFind);
            this.OSImport = new ExternalCommand(
                "OSImport",
                "Firmendaten importieren",
                "Startet den Import-Assistenten",
                null,
                Properties.Resources.os_download32,
                this.ExecDataImport);
            // For example, version 18 gives the caption "Eigenliste abgleichen" and version 19
            // gives "Eigenliste/Sperrliste abgleichen".
            this.OSExport = new ExternalCommand(
                "OSExport",
                OSLib.CobraVersion >= 19 ? "Eigenliste/Sperrliste abgleichen" : "Eigenliste abgleichen",
                OSLib.CobraVersion >= 19 ? "Startet den Eigenlisten/Sperrlisten-Abgleich" : "Startet den Eigenlisten-Abgleich",
                null,
                Properties.Resources.os_upload32,
                this.ExecDataCompare);
            this.OSBlacklist = new ExternalCommand(
                "OSBlacklist",
                "OptiServer Werbeverweigerer",
                "OptiServer-Werbeverweigerer in cobra recherchieren",
                null,
                Properties.Resources.stornieren32,
                this.ExecBlacklist);
            this.OSProdInfo = new ExternalCommand(
                "OSProdInfo",
                "Produktinfo",
                "Produktinformation zum OptiServer - Firmendaten für cobra",
                null,
                Properties.Resources.info32,
                this.ExecProduktInfo);
            this.OSProdHelp = new ExternalCommand(
                "OSProdHelp",
                "Hilfe",
                "Hilfe OptiServer - Firmendaten für cobra",
                null,
                Properties.Resources.help32,
                this.ExecProduktHelp);
            // All six access commands are added regardless of state; GetOSActivation only toggles
            // their visibility and enabled flags afterwards.
            this.OSGroup1.Commands.Add(this.RegCommand);
            this.OSGroup1.Commands.Add(this.ActCommand);
            this.OSGroup1.Commands.Add(this.OSCommand);
            this.OSGroup1.Commands.Add(this.OSImport);
            this.OSGroup1.Commands.Add(this.OSExport);
            this.OSGroup1.Commands.Add(this.OSBlacklist);
            this.OSGroup2.Commands.Add(this.OSProdInfo);
            this.OSGroup2.Commands.Add(this.OSProdHelp);
            this.tab.Groups.Add(this.OSGroup1);
            this.tab.Groups.Add(this.OSGroup2);
            this.Tabs = new List<RibbonTab>() { this.tab };
            ISettings s = CobraMain.Container.ResolveType<ISettings>();
            IUserManagement u = CobraMain.Container.ResolveType<IUserManagement>();
            sw_log = new System.IO.StreamWriter(s.UserDirctory+u.CurrentUser.Shortname+"\\"+OSLib.LogDat, true);
            // This must run after the commands are constructed, because GetOSActivation writes to
            // their properties. More than one line means a token was stored, and CheckUserInfo
            // then verifies it with the service; if no user comes back, it drops the token and
            // rewrites the file.
            if (GetOSActivation().Count > 1)
            {
                CheckUserInfo();
            }

            // CompanyKey was loaded by the GetOSActivation call just above. A match with this
            // fixed key offers to switch the HTTP, API and WebSocket hosts to development hosts.
            if (OSLib.CompanyKey == "<DEV_COMPANY_KEY>")
            {
                DialogResult opt = MessageBox.Show("Soll die Dev-Umgebung gestartet werden?", "Auswahl OptiServer", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (opt == DialogResult.Yes)
                {
                    OSLib.HttpHost = "https://dev.portal.example";
                    OSLib.ApiHost = "https://dev.ws.portal.example";
                    OSLib.WSHost = "wss://dev.ws.portal.example";
                }
            }
            OSLib.ClientKey = "";
            // Created disabled. Once enabled, it keeps firing each second until OnBlockTimedEvent
            // turns it off.
            BlockTimer = new System.Timers.Timer(1000);
            BlockTimer.Elapsed  += OnBlockTimedEvent;
            BlockTimer.AutoReset = true;
            BlockTimer.Enabled   = false;
           // Runs last, so any host chosen above is already in place.
           OSLib.OptiUpdateCheck(); // erst im Konstruktor .....
        }

        /// <summary>
        /// Returns the ExternalID read from a JWT payload. It returns "-1" for empty input and "-2"
        /// when the token does not have exactly three dot-separated parts or its middle part is not
        /// valid base64.
        /// </summary>
        string GetJWTUser(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                string[] parts = token.Split('.');
                if (parts.Length == 3)
                {
                    var payload = parts[1];
                    string payloadJson;
                    try
                    {
                        // Converts base64url to base64 and pads to a multiple of four. A
                        // 10-character payload gets (4 - 2) % 4 = 2 '=' signs and a 12-character
                        // one gets none; a length with remainder 1 cannot decode, so it throws and
                        // yields "-2".
                        payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace("_", "/").Replace("-", "+") + new string('=', (4 - payload.Length % 4) % 4)));
                    }
                    catch (FormatException)
                    {
                        return "-2";
                    }
                    return OSLib.GetJWTInfo(payloadJson).ExternalID;
                }
                else
                {
                    return "-2";
                }
            }
            else
            {
                return "-1";
            }
        }

        /// <summary>
        /// Senders that are not CobraCommand are ignored. A command is enabled exactly when its new
        /// state lacks the Hidden flag; other flags have no effect.
        /// </summary>
        private void StateChangedHandler(object sender, CobraCommand.CobraChangedEvent e)
        {
            var cmd = sender as CobraCommand;
            if (cmd == null)
                return;

            cmd.Enabled = !e.NewState.HasFlag(CommandStates.Hidden);
        }

        /// <summary>
        /// Opens the portal login page through the shell with the app token as connector. A
        /// one-time password is appended only when an API token is held, that is, when access is
        /// personalised.
        /// </summary>
        public void ExecOptiFind()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            OSLib.GenerateToken();
            string sFind;
            if (OSLib.ApiToken == "")
                sFind = OSLib.HttpHost + "/login?connector=" + OSLib.AppToken;
            else
                sFind = OSLib.HttpHost + "/login?connector=" + OSLib.AppToken + "&otp=" + OSLib.GetOTP();
            Process.Start(sFind);
        }

        /// <summary>
        /// Overwrites the license file in the current user's directory, never the system directory,
        /// so after the first write the user copy takes precedence on later reads.
        /// </summary>
        void SetOSActivation(int type) // 0.. edit, 1.. delete
        {
            ISettings s = CobraMain.Container.ResolveType<ISettings>();
            IUserManagement u = CobraMain.Container.ResolveType<IUserManagement>();
            string userroot = s.UserDirctory +  u.CurrentUser.Shortname;
            try
            {
                StreamWriter sw = new StreamWriter(userroot + "\\" + OSLib.LicDat);
                sw.WriteLine(Encrypt.EncryptString(OSLib.CompanyKey, "<LICENSE_FILE_KEY>"));
                // A second line is written only for type 0 with a non-empty token. Any other call
                // leaves a one-line file, which GetOSActivation treats as registered but not
                // personalised.
                if (type == 0 && !String.IsNullOrEmpty(OSLib.ApiToken))
                    sw.WriteLine(Encrypt.EncryptString(OSLib.ApiToken, "<LICENSE_FILE_KEY>"));
                sw.Close();
            }
            catch (Exception ex) { MessageBox.Show("Firmendaten-Zugang-Lizenzdsatei kann nicht geschrieben werden! (" + ex.Message + ")"); return; }
        }

        /// <summary>
        /// Returns the decrypted lines of the license file and applies them to OSLib, OptiUserInfo
        /// and the ribbon commands.
        /// </summary>
        public List<string> GetOSActivation()
        {
            ISettings s = CobraMain.Container.ResolveType<ISettings>();
            IUserManagement u = CobraMain.Container.ResolveType<IUserManagement>();
            string cobraroot = s.SystemDirectory;
            StreamReader srInfo;
             string sInfo;
            string userroot = s.UserDirctory+u.CurrentUser.Shortname;
            List<string> value = new List<string>();
            try
            {
                // The user directory is preferred; the system directory is the fallback. If both
                // are missing, the exception is swallowed and the list stays empty. A decryption
                // error ends reading but keeps the lines decrypted before it.
                if (File.Exists(userroot + "\\" + OSLib.LicDat))
                    srInfo = new StreamReader(userroot + "\\" + OSLib.LicDat);
                else
                    srInfo = new StreamReader(cobraroot + "\\" + OSLib.LicDat);
                while ((sInfo = srInfo.ReadLine()) != null)
                {
                    value.Add(Encrypt.DecryptString(sInfo, "<LICENSE_FILE_KEY>"));
                }
                srInfo.Close();
            }
            catch (Exception) { }

            // Keys and user are reset before deciding, so nothing from an earlier call survives a
            // shorter file.
            OSLib.CompanyKey = "";
            OSLib.ApiToken = "";
            OptiUserInfo = null;

            // No lines means not registered: only the registration command is visible.
            if (value.Count == 0)
            {
                RegCommand.OptiReg = RegCommand.Active = true;
                RegCommand.Visible =   true;

                ActCommand.OptiReg = ActCommand.Active = false;
                ActCommand.Visible =  false;

                OSCommand.OptiReg = OSCommand.Enabled = OSCommand.Active = false;
                OSCommand.Visible =    false;

                OSImport.OptiReg = OSImport.Active = false;
                OSImport.Visible =      false;

                OSExport.OptiReg = OSExport.Active = false; 
                OSExport.Visible =      false;

                OSBlacklist.OptiReg = OSBlacklist.Active = false; 
                OSBlacklist.Visible = false;
            }
            else
            {
                // At least one line means registered. The portal command is shown, and the data
                // commands stay hidden unless a token line follows.
                RegCommand.OptiReg = RegCommand.Active = false;
                RegCommand.Visible = false;

                ActCommand.OptiReg = ActCommand.Active = false;
                ActCommand.Visible = false;

               OSCommand.OptiReg = OSCommand.Enabled = OSCommand.Active = true;
                OSCommand.Visible = true;

                OSImport.OptiReg = OSImport.Active = false;
                OSImport.Visible = false;

                OSExport.OptiReg = OSExport.Active = false;
                OSExport.Visible = false;

                OSBlacklist.OptiReg = OSBlacklist.Active = false;
                OSBlacklist.Visible = false;

                OSLib.CompanyKey = value[0];
                // With a token, the data commands become visible but remain disabled until the
                // service returns user info for that token. For example, if it returns a user, the
                // license type becomes "Standard", all three are enabled and the caption names
                // that user.
                if (value.Count > 1)
                {
                    OSImport.OptiReg = OSImport.Visible = true;
                    OSImport.Active = OSImport.Enabled = false;

                    OSExport.OptiReg = OSExport.Visible = true;
                    OSExport.Active = OSExport.Enabled = false;

                    OSBlacklist.OptiReg = OSBlacklist.Visible = true;
                    OSBlacklist.Active = OSBlacklist.Enabled = false;

                    OSLib.ApiToken = value[1];
                    OptiUserInfo = OSLib.GetUserInfo();
                    OSLib.LicType = "Test";
                    if (OptiUserInfo != null)
                    {
                        OSLib.LicType = "Standard";
                        OSBlacklist.Active = OSBlacklist.Enabled = true;
                        OSExport.Active = OSExport.Enabled = true;
                        OSImport.Active = OSImport.Enabled = true;
                        ActCommand.Caption = "Zugang aktiviert" + " (" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + ")";
                    }
                    else
                    {
                        // The token is cleared only in memory here; the file keeps its second line
                        // until SetOSActivation rewrites it.
                        ActCommand.Caption = "Zugang aktiviert" + " (nicht personalisiert)";
                        OSLib.ApiToken = "";
                    }
                }
                else
                {
                    ActCommand.Caption = "Zugang aktiviert" + " (nicht personalisiert)";
                }

                // The activation command shows whenever a key exists; clicking it runs
                // ExecOptiUser to personalise access or disconnect it.
                ActCommand.OptiReg = ActCommand.Enabled = ActCommand.Active = true;
                ActCommand.Visible = true ;
            }
            return value;
        }

        public void ExecBlacklist()
        {
            // CheckUserInfo downgrades access and returns false when the service no longer knows
            // the user, so nothing below runs without a valid token.
            if (!CheckUserInfo()) return;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // The mapping of the address column that holds service IDs is resolved lazily;
            // InsertOptiBlocks quotes it into its joins.
            if (String.IsNullOrEmpty(OSLib.CobraOSID))
                OSLib.SetCobraOSIDMapping();

            DataTable dtALL = new DataTable();
            DataTable dtNEW = new DataTable();
            int Count_ALL = 0;
            int Count_NEW = 0;

            // Fills two tables of address IDs and two counts. Any database error here reaches the
            // caller unhandled.
            InsertOptiBlocks(OSLib.GetBlock(),  ref dtALL, ref dtNEW, ref Count_ALL, ref Count_NEW);

            if (Count_ALL > 0)
            {
                DialogResult rdres; 
                FormOSBlock dlg = new FormOSBlock
                {
                    Header    = "Sie haben Werbeverweigerer in ihrem Bestand!",
                    CountAll  = Count_ALL,
                    CountNew  = Count_NEW
                };

                // Cancel leaves the query untouched. Yes loads every matched address, and any
                // other result loads only those whose service entries are not yet checked.
                rdres =  dlg.ShowDialog();
                if (rdres != DialogResult.Cancel)
                {
                    IQueryInfo cInfo = CobraMain.Container.ResolveType<IQueryInfo>();
                    using (SqlConnection destinationConnection = new SqlConnection(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString))
                    {
                        destinationConnection.Open();
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(destinationConnection))
                        {
                            // Truncating first makes the loaded IDs replace the current query
                            // contents rather than add to them.
                            SqlCommand command = new SqlCommand("truncate table dbo." + QuoteIdentifier(cInfo.QueryTableName), destinationConnection);
                            command.ExecuteNonQuery();
                            bulkCopy.DestinationTableName = "dbo."+ cInfo.QueryTableName;
                            try
                            {
                                if (rdres == DialogResult.Yes)
                                    bulkCopy.WriteToServer(dtALL);
                                else
                                    bulkCopy.WriteToServer(dtNEW);
                                // Runs only after a successful bulk write. It marks every stored
                                // entry as checked, so the next run counts none of them as new.
                                command.CommandText = "update dbo.OptiServerChange set osc_check = 1";
                                command.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Fehler bei der Recherche der Werbeverweigerer!", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        destinationConnection.Close();
                    }
                    try
                    {
                        // Resetting the count and switching the address query on makes the newly
                        // loaded IDs visible in the host.
                        cInfo.QueryManager.ResetCount();
                        cInfo.QueryManager.TurnQueryOn(QueryViewFlags.Addresses);
                    }
                    catch (Exception aex)
                    {
                        Cursor.Current = System.Windows.Forms.Cursors.Default;
                        MessageBox.Show("Fehler beim Einschalten der Recherche\n" + aex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            else
                MessageBox.Show("Sie haben aktuell keinen Werbeverweigerer in ihrem Bestand!", "OptiServer - Recherche Werbeverweigerer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        public void ExecProduktInfo()
        {
            FormProduktInfo ppi = new FormProduktInfo();
            ppi.CompanyKey = OSLib.CompanyKey;
            ppi.OSLib = OSLib;
            // A Yes result from the product dialog leads straight into registration.
            if (ppi.ShowDialog() == DialogResult.Yes)
                ExecOptiReg();
        }

        public void ExecProduktHelp()
        {
            // The help file is looked up under a fixed subfolder of the application's base
            // directory.
            Help.ShowHelp(CobraMain.MainForm, AppDomain.CurrentDomain.BaseDirectory + "Module\\Extension\\AddIns\\" + "OptiServer - Firmendaten für cobra.chm");
        }
        public void ExecOptiUser()                                                   
        {
            if (OptiUserInfo == null)
            {
                // The clipboard is expected to hold a JWT whose ExternalID equals the registered
                // company key; only then is it adopted as the API token.
                if (Clipboard.GetText() != "")
                {
                    string cjwtid = GetJWTUser(Clipboard.GetText());
                    if (cjwtid == OSLib.CompanyKey)
                    {
                        OSLib.ApiToken = Clipboard.GetText();
                        OptiUserInfo = OSLib.GetUserInfo();
                    }
                    else
                    {
                        // A well-formed token for another company is rejected outright. Malformed
                        // text ("-2") falls through to the generic message below; for example,
                        // "abc" has one part, so that message is shown.
                        if (cjwtid != "-2")
                        {
                            MessageBox.Show("Der OptiServer-Zugang gehört nicht zu dem in cobra registriertem Unternehmen!\n\nBitte wenden sie sich an den cobra-Support!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                }

                if (OptiUserInfo == null || Clipboard.GetText() == "")
                {
                    MessageBox.Show("Der OptiServer - Zugang ist noch nicht personalisiert!\n\nBitte kopieren Sie den im OptiServer DataCenter generierten Konnektor-Schlüssel in die Zwischenablage und versuchen sie es erneut!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                // Persist first, then re-read, so the ribbon state and captions come from the file
                // just written. A file that could not be written, or a user the service no longer
                // names, leaves the access not personalised, and no success is reported.
                SetOSActivation(0);
                GetOSActivation();
                if (OptiUserInfo != null)
                    MessageBox.Show("Der OptiServer-Zugang ist jetzt auf '" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + "' personalisiert!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                // Personalised branch: confirming clears the token, rewrites a one-line file and
                // rebuilds the ribbon, which hides the data commands again.
                if (MessageBox.Show("Der OptiServer-Zugang ist aktuell auf '" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + "' personalisiert!\n\nWollen Sie die Verbindung zum OptiServer aufheben?", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    OSLib.ApiToken = "";
                    SetOSActivation(0);
                    GetOSActivation();
                }
            }
        }

        public void ExecOptiReg()
        {
            FormOSRegister dlg = new FormOSRegister();
            dlg.ShowDialog();
            // An empty ReturnUserID means no registration took place, and nothing changes.
            if (dlg.ReturnUserID != "")
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                OSLib.CompanyKey = dlg.ReturnUserID;
                OSLib.ClientKey = "";
                // Writes the new key, together with any token currently held, and then rebuilds
                // the ribbon from the file.
                SetOSActivation(0);
                GetOSActivation();
                Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        public void ExecDataCompare()
        {
            if (!CheckUserInfo()) return;

            // The number of addresses in the current query decides, together with the block-list
            // count (asked for only on version 19 or later), whether there is anything to upload.
            int AnzAdrRec = CobraMain.Container.ResolveType<IQueryController>().GetQueryAddressCount();
            int AnzBlackL = 0;
            if (OSLib.CobraVersion >= 19)
                AnzBlackL = OSLib.GetAnzBlacklist();
            if (AnzAdrRec > 0 || AnzBlackL > 0)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                cExp = new FormOSDataExport();
                cExp.OSLib = OSLib;
                DialogResult rdres = cExp.ShowDialog();
                // Only OK or Yes uploads. A result of 1 means the list name is already taken;
                // every other result is reported as success, worded by ListType, where "Eigen"
                // means the own list and anything else the block list.
                if (rdres == DialogResult.OK || rdres == DialogResult.Yes)
                {
                    Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    int upres = OSLib.SetUpload(cExp.ListName, cExp.GetOSSettings, cExp.ListType);
                    Cursor.Current = System.Windows.Forms.Cursors.Default;
                    if (upres == 1)
                        MessageBox.Show("Der Name der Eigenliste ist im OptiServer bereits vergeben!\nBitte führen sie den Abgleich mit einem anderen Namen erneut durch!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        if (cExp.ListType == "Eigen")
                        MessageBox.Show("Die cobra-Eigenliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show("Die cobra-Sperrliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Sperrliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                if (OSLib.CobraVersion >= 19)
                    System.Windows.Forms.MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche bzw. in der cobra-Sperrliste!", "OptiServer - Firmendaten für cobra - Eigenliste/Sperrliste abgleichen");
                else
                    System.Windows.Forms.MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen");
            }
        }

        public void ExecDataImport()
        {
            if (!CheckUserInfo()) return;

            Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // Keeps a single modeless import window. It is reused while its handle exists, and
            // recreated once the form has been closed and its handle destroyed.
            if (cOSDataImport == null || cOSDataImport.IsHandleCreated == false)
            {
                // The window matches the main form's width and left edge and sits 154 pixels below
                // its top, with 180 pixels less height.
                cOSDataImport = new FormOSDataImport
                {
                    OSLib        = OSLib,
                    ExportID     = sExportID,
                    WindowState  = System.Windows.Forms.FormWindowState.Normal,
                    Width        = CobraMain.MainForm .Width,
                    Height       = CobraMain.MainForm .Height - 180,
                    Top          = CobraMain.MainForm.Top +154,
                    Left         = CobraMain.MainForm .Left
                };
                cOSDataImport.Show();
                sExportID = "";
            }
            else
                cOSDataImport.BringToFront();
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any ']' inside it, so "a]b" becomes "[a]]b]" and
        /// null becomes "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Merges the service's block list into a persistent table and reports matching addresses.
        /// Callers pass fresh tables, because Fill appends rows.
        /// </summary>
        private void InsertOptiBlocks(DataTable dtOSB, ref DataTable dtALL, ref DataTable dtNEW, ref int CountALL, ref int CountNEW)
        {
            using (SqlConnection destinationConnection = new SqlConnection(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString))
            {
                destinationConnection.Open();
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(destinationConnection))
                {
                    string sqlText =
                               @"if not exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChange' AND TABLE_SCHEMA = 'dbo') 
                           CREATE TABLE[dbo].[OptiServerChange] ( 
                           [osc_osid][int] NOT NULL PRIMARY KEY, 
                           [osc_change][nvarchar](255) NOT NULL,
                           [osc_check][int] NOT NULL,
                           [osc_create_date][date] NOT NULL
                           ) ON[PRIMARY]";
                    SqlCommand oSB = new SqlCommand(sqlText, destinationConnection);
                    oSB.ExecuteNonQuery();
                    // The staging table is dropped and recreated on every call and left in place
                    // afterwards; the next call drops it first.
                    oSB.CommandText = "if exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChangeTemp' AND TABLE_SCHEMA = 'dbo') drop table dbo.OptiServerChangeTemp";
                    oSB.ExecuteNonQuery();
                    oSB.CommandText = @"CREATE TABLE[dbo].[OptiServerChangeTemp] ( 
                                        [osc_osid][int] NULL, 
                                        [osc_change][nvarchar](255) NULL,
                                        [osc_check][int] NULL,
                                        [osc_create_date][date] NULL) ON[PRIMARY]";
                    oSB.ExecuteNonQuery();
                    bulkCopy.DestinationTableName = "dbo.OptiServerChangeTemp";
                    // No column mappings are set, so SqlBulkCopy maps by ordinal. dtOSB must
                    // therefore supply ID, change text, check flag and date in that order.
                    bulkCopy.WriteToServer(dtOSB);
                    // Only IDs not yet present are inserted. Existing rows keep their
                    // osc_check, which is what separates "new" from "already seen". A
                    // duplicate ID within one server list would hit the primary key; such an
                    // error goes on to the caller instead of leaving the counts at zero.
                    oSB.CommandText = @"INSERT INTO [dbo].[OptiServerChange]
                                            SELECT a.* from [dbo].[OptiServerChangeTemp] a
                                            LEFT OUTER JOIN [dbo].[OptiServerChange] b on a.osc_osid = b.osc_osid
                                            where b.osc_osid is null";
                    oSB.ExecuteNonQuery();
                    // Counts are of distinct service IDs, while the ID tables below list every
                    // matching address row. For example, one service ID shared by two addresses
                    // gives CountALL 1 but two rows in dtALL.
                    oSB.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + @") x";
                    CountALL = (Int32)oSB.ExecuteScalar();
                    oSB.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + @" where a.osc_check = 0) x";
                    // New means osc_check is still 0, which includes rows inserted just now and
                    // older rows never confirmed by ExecBlacklist.
                    CountNEW = (Int32)oSB.ExecuteScalar();
                    oSB.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + @" where a.osc_check = 0";
                    new SqlDataAdapter(oSB).Fill(dtNEW);
                    oSB.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID);
                    new SqlDataAdapter(oSB).Fill(dtALL);
                }
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Raised on a thread-pool thread, since no SynchronizingObject is set.
            GetOSActivation();
        }

        /// <summary>
        /// Used as a guard by the data commands. When the service returns no user, it drops the
        /// token, rewrites the file as one line and rebuilds the ribbon. GetOSActivation then finds
        /// one line, so it does not ask the service again.
        /// </summary>
        bool CheckUserInfo()
        {
            if (OSLib.GetUserInfo() == null)
            {
                OSLib.ApiToken = "";
                SetOSActivation(0);
                GetOSActivation();
                return false;
            }
            return true;
        }

        private void OnBlockTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Each tick checks three conditions: an open database, a current ribbon context and an
            // ADDRESSES data source. Only when all hold does the timer stop and the mapping get
            // set.
            if (CobraMain.CobraStatusInfo.DatabaseOpen && CobraMain.Container.ResolveType<IRibbonContextController>().Current != null && CobraMain.Container.ResolveType<IGridController>().GetDefaultDataSourceInfo("ADDRESSES") != null)
            {
                BlockTimer.Enabled = false;
                if (String.IsNullOrEmpty(OSLib.CobraOSID))
                    OSLib.SetCobraOSIDMapping();
            }
        }

        /// <summary>
        /// Shows a modal prompt with a text box prefilled from value. The box's text is written
        /// back to value whatever button closes the dialog; Enter and Esc act as OK and Cancel.
        /// </summary>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;

            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor |= AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new System.Drawing.Size(396, 107);
            form.Controls.AddRange(new System.Windows.Forms.Control[] { label, textBox, buttonOk, buttonCancel });
            // The client width is the larger of 300 and the auto-sized label's right edge plus 10;
            // a label ending at 409 gives 419.
            form.ClientSize = new System.Drawing.Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();
            value = textBox.Text;
            return dialogResult;
        }
    }
}
