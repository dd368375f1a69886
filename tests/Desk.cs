using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using evbeTia;
using Host;
using Portal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evbeTia.Tests
{
    /// <summary>
    /// A user's desk: the host stand-in with the plug-in loaded as the host loads it, the portal
    /// stand-in on a free port of this machine, and the dialogs answered as they open.
    /// </summary>
    public sealed class Desk : IDisposable
    {
        public const string CompanyKey = "K-1001";
        public static readonly string Portal;
        public static readonly string HelpLog = Path.Combine(Path.GetTempPath(), "evbeTia-help-" + Guid.NewGuid().ToString("N") + ".log");

        static Desk()
        {
            Portal = Start(new PortalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json")));
            Environment.SetEnvironmentVariable("OPTISERVER_HOST", Portal);
            // The help viewer the plug-in starts only notes what it was asked to show.
            File.WriteAllText(HelpLog + ".sh", "#!/bin/sh\necho \"$@\" >> '" + HelpLog + "'\n");
            Process.Start("chmod", "+x '" + HelpLog + ".sh'").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", HelpLog + ".sh");
        }

        /// <summary>Starts the portal on a free port of this machine; its address.</summary>
        static string Start(PortalServer portal)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            portal.Start(port);
            return "http://127.0.0.1:" + port;
        }

        public readonly string Data;
        public HostWindow Window { get; private set; }
        public OSRibbonExtension Plugin { get; private set; }
        public readonly List<string> Messages = new List<string>();

        /// <summary>Starts the host on the data folder (a new one when null); messages while loading are kept.</summary>
        public Desk(int version = 19, string data = null)
        {
            Data = data ?? Path.Combine(Path.GetTempPath(), "evbeTia-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOST_VERSION", version.ToString());
            Answering(() =>
            {
                Window = HostProgram.Start(Data);
                Plugin = (OSRibbonExtension)HostProgram.LoadModules(new AssemblyCatalog(typeof(OSRibbonExtension).Assembly)).Single();
            });
            Window.AddRibbon(new[] { Plugin });
            Window.Show();
        }

        /// <summary>
        /// Points the plug-in at another portal until disposed: one with another secret, which refuses
        /// the first one's connector keys, and that offers version 9.0.
        /// </summary>
        public static IDisposable OtherPortal()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"))
                .Replace("\"secret\": \"", "\"secret\": \"other-").Replace("\"version\": \"1.0.0.0\"", "\"version\": \"9.0.0.0\""));
            PortalServer other = new PortalServer(file);
            Environment.SetEnvironmentVariable("OPTISERVER_HOST", Start(other));
            return new Restore(() => { other.Stop(); Environment.SetEnvironmentVariable("OPTISERVER_HOST", Portal); });
        }

        sealed class Restore : IDisposable
        {
            readonly Action restore;
            public Restore(Action restore) { this.restore = restore; }
            public void Dispose() { restore(); }
        }

        /// <summary>Rows of the host's database.</summary>
        public System.Data.DataTable Query(string sql)
        {
            return ((Cobra.Common.HostDatabase)Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IDatabaseSchema>()).Query(sql);
        }

        /// <summary>Saves the import settings: the service's fields onto the host's, as the user maps them.</summary>
        public static void Map(bool withPersons, int dubCheck, params string[] flagged)
        {
            Dictionary<string, string> target = new Dictionary<string, string>
            {
                ["ID"] = "OSID", ["CompanyName1"] = "COMPANY1", ["CompanyName2"] = "COMPANY2", ["ZipCode"] = "ZIP", ["City"] = "CITY",
                ["Street"] = "STREET", ["HouseNo"] = "STREET", ["LandlineNo"] = "PHONE", ["Email"] = "EMAIL", ["BrancheText"] = "BRANCH",
                ["FoundationDate"] = "FOUNDED", ["PersGender"] = "SALUTATION", ["PersTitle"] = "TITLE", ["PersFirstname"] = "FIRSTNAME0",
                ["PersLastname"] = "LASTNAME0", ["PersPositions"] = "POSITION"
            };
            FormOSDataImport.OSSettings settings = FormOSDataImport.OSSettings.Load();
            foreach (FormOSDataImport.OSImpMappingData m in settings.Mapping)
            {
                m.F_cobraLog = target.ContainsKey(m.F_OSLog) ? target[m.F_OSLog] : null;
                m.F_cobraDub = flagged.Contains(m.F_OSLog);
            }
            settings.SourceLogical = "SOURCE";
            settings.Source = "OptiServer";
            settings.Keyword = "Messe";
            settings.withPersons = withPersons;
            settings.DubCheck = dubCheck;
            settings.Save();
        }

        /// <summary>Opens the import window and loads the preselected export's companies.</summary>
        public FormOSDataImport OpenImport()
        {
            Click("OSImport");
            FormOSDataImport form = Plugin.cOSDataImport;
            Application.DoEvents();
            Find<Button>(form, "btnLoad").PerformClick();
            return form;
        }

        public string Licence { get { return Path.Combine(Data, "Users", "ADMIN", "OptiServer.lic"); } }

        public Button Button(string command) { return Window.Buttons[command]; }

        /// <summary>
        /// Clicks the command; each modal dialog that opens meanwhile goes to the next answer, or is
        /// closed when none is left, and the text of each message box is kept in Messages.
        /// </summary>
        public void Click(string command, params Action<Form>[] answers)
        {
            Answering(() => Button(command).PerformClick(), answers);
        }

        public void Answering(Action act, params Action<Form>[] answers)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
            HashSet<Form> seen = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && seen.Add(f)).ToList())
                    {
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null)
                            Messages.Add((string)text.GetValue(f));
                        // Answered from the dialog's own loop, so a dialog the answer opens is seen too.
                        Action<Form> answer = queue.Count > 0 ? queue.Dequeue() : (x => x.Close());
                        f.BeginInvoke(new Action(() => answer(f)));
                    }
                };
                timer.Start();
                act();
            }
        }

        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            return All(form).OfType<T>().First(c => c.Name == name);
        }

        public static Action<Form> Press(string text)
        {
            return f => All(f).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        public static Action<Form> Type(string field, string value, string press)
        {
            return f => { Find<TextBox>(f, field).Text = value; Press(press)(f); };
        }

        public void Register(string key = CompanyKey)
        {
            Click("RegCommand", Type("tbKey", key, "OK"));
        }

        /// <summary>Registers the company key and personalises the access to its user.</summary>
        public void SignIn()
        {
            Register();
            Personalise(ConnectorKey("u-101"), Press("OK"));
        }

        /// <summary>The connector key the portal's sign-in page gives the user.</summary>
        public static string ConnectorKey(string user)
        {
            return Regex.Match(new WebClient().DownloadString(Portal + "/signin?user=" + user), "<textarea id=\"connector\"[^>]*>([^<]*)<").Groups[1].Value;
        }

        /// <summary>Personalises from the clipboard holding text, or empty; the answers go to the dialogs.</summary>
        public void Personalise(string text, params Action<Form>[] answers)
        {
            if (text == null)
                Clipboard.Clear();
            else
                Clipboard.SetText(text);
            Click("ActCommand", answers);
        }

        /// <summary>Ends the host: the plug-in's windows, and its log file, which it holds open while it runs.</summary>
        public void Dispose()
        {
            Plugin.cOSDataImport?.Close();
            Window.Close();
            ((StreamWriter)typeof(OSRibbonExtension).GetField("sw_log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin)).Dispose();
        }
    }
}
