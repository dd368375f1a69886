// Stand-in for the CRM host program, which cannot be had here. It does the host's part and no more:
// creates its database from host.sql, starts the SQL Server stand-in on it, registers its services,
// loads every IExternalModule from Module/Extension/AddIns through MEF and shows each command as a
// button of a plain ribbon.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.Duplicates.Interfaces;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.PersonalData.Interfaces;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.UserManagement;
using Mono.Data.Sqlite;

namespace Host
{
    public static class HostProgram
    {
        [STAThread]
        public static void Main()
        {
            // What a plug-in's window throws is shown, as the host shows it, instead of ending the host.
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "Host", MessageBoxButtons.OK, MessageBoxIcon.Error);
            string data = Environment.GetEnvironmentVariable("HOST_DATA");
            HostWindow window = Start(String.IsNullOrEmpty(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".host-standin") : data);
            window.AddRibbon(LoadModules(new DirectoryCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module", "Extension", "AddIns"))));
            Application.Run(window);
        }

        /// <summary>
        /// Opens the database in dataDir (made from host.sql the first time) and a SQL Server stand-in
        /// on it, registers the services and makes the main window. HOST_VERSION sets the major
        /// version (19 when unset).
        /// </summary>
        public static HostWindow Start(string dataDir)
        {
            string user = Path.Combine(dataDir, "Users", "ADMIN");
            Directory.CreateDirectory(user);
            Directory.CreateDirectory(Path.Combine(dataDir, "System"));
            string db = Path.Combine(dataDir, "host.db");
            string connection = "Data Source=" + db;
            if (!File.Exists(db))
                using (SqliteConnection c = new SqliteConnection(connection))
                {
                    c.Open();
                    new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.sql")), c).ExecuteNonQuery();
                }
            string version = Environment.GetEnvironmentVariable("HOST_VERSION");
            HostSettings settings = new HostSettings
            {
                SystemDirectory = Path.Combine(dataDir, "System"),
                UserDirctory = Path.Combine(dataDir, "Users") + Path.DirectorySeparatorChar,
                CurrentUser = new User { Shortname = "ADMIN" },
                VersionMajor = String.IsNullOrEmpty(version) ? 19 : int.Parse(version)
            };
            HostDatabase database = new HostDatabase(connection);
            CobraMain.Container.Register<ISettings>(settings);
            CobraMain.Container.Register<IUserManagement>(settings);
            CobraMain.Container.Register<ICobraSystemInfo>(settings);
            CobraMain.Container.Register<IDatabaseSchema>(database);
            CobraMain.Container.Register<IQueryController>(database);
            CobraMain.Container.Register<IQueryInfo>(database);
            CobraMain.Container.Register<IKeywordManager>(database);
            CobraMain.Container.Register<IDuplicatesController>(database);
            CobraMain.Container.Register<IPersonalDataController>(database);
            CobraMain.UnitOfWorkProvider.DefaultUnitOfWork = new CobraUnitOfWork(connection) { SQLConnectionString = new SqlServer(connection).ConnectionString };
            CobraMain.CobraStatusInfo.DatabaseOpen = CobraMain.CobraStatusInfo.PbdActive = CobraMain.CobraStatusInfo.PbdBlacklistActive = true;
            HostWindow window = new HostWindow(database);
            CobraMain.MainForm = window;
            return window;
        }

        public static List<IExternalModule> LoadModules(ComposablePartCatalog catalog)
        {
            return new CompositionContainer(catalog).GetExportedValues<IExternalModule>().ToList();
        }
    }

    /// <summary>The main window: a ribbon of the plug-ins' commands above the addresses, or the query's.</summary>
    public class HostWindow : Form
    {
        readonly HostDatabase database;
        readonly TabControl ribbon = new TabControl { Dock = DockStyle.Top, Height = 150 };
        readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        readonly ToolTip tips = new ToolTip();

        public HostWindow(HostDatabase database)
        {
            this.database = database;
            Text = "Host - Adressen";
            Size = new Size(1100, 700);
            Controls.Add(grid);
            Controls.Add(ribbon);
            database.QueryTurnedOn += ShowAddresses;
            Load += (s, e) => ShowAddresses();
            Activated += (s, e) => ShowAddresses();
        }

        /// <summary>The buttons of the commands, by command name.</summary>
        public Dictionary<string, Button> Buttons { get; } = new Dictionary<string, Button>();

        void ShowAddresses()
        {
            grid.DataSource = database.Query("SELECT ID, MAINID, COMPANY1, SALUTATION, FIRSTNAME0, LASTNAME0, POSITION, STREET, ZIP, CITY, SOURCE, OSID FROM ADDRESSES"
                + (database.QueryOn ? " WHERE ID IN (SELECT ID FROM QUERYADDRESSES)" : ""));
        }

        public void AddRibbon(IEnumerable<IExternalModule> modules)
        {
            List<IExternalCommand> commands = new List<IExternalCommand>();
            foreach (RibbonTab tab in modules.SelectMany(m => m.Tabs))
            {
                TabPage page = new TabPage(tab.Caption);
                FlowLayoutPanel groups = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (RibbonGroup group in tab.Groups)
                {
                    GroupBox box = new GroupBox { Text = group.Caption, AutoSize = true };
                    FlowLayoutPanel row = new FlowLayoutPanel { Location = new Point(4, 18), AutoSize = true };
                    foreach (IExternalCommand command in group.Commands)
                    {
                        Button button = new Button { Image = command.LargeIcon, TextImageRelation = TextImageRelation.ImageAboveText, Size = new Size(130, 90) };
                        button.Click += (s, e) => Run(command);
                        command.PropertyChanged += (s, e) => Follow(command, button);
                        Follow(command, button);
                        Buttons[command.CommandName] = button;
                        commands.Add(command);
                        row.Controls.Add(button);
                    }
                    box.Controls.Add(row);
                    groups.Controls.Add(box);
                }
                page.Controls.Add(groups);
                ribbon.TabPages.Add(page);
            }
            foreach (IExternalCommand command in commands)
                command.StateChanged(CommandStates.SolutionOpen, TaskScheduler.Default);
        }

        void Follow(IExternalCommand command, Button button)
        {
            button.Text = command.Caption;
            button.Enabled = command.Enabled;
            button.Visible = command.Visible;
            tips.SetToolTip(button, command.Tooltip);
        }

        void Run(IExternalCommand command)
        {
            try
            {
                command.Execute();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, command.Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            ShowAddresses();
        }
    }
}
