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
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new PortalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json")).Start(port);
            Portal = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("OPTISERVER_HOST", Portal);
            // The help viewer the plug-in starts only notes what it was asked to show.
            File.WriteAllText(HelpLog + ".sh", "#!/bin/sh\necho \"$@\" >> '" + HelpLog + "'\n");
            Process.Start("chmod", "+x '" + HelpLog + ".sh'").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", HelpLog + ".sh");
        }

        public readonly string Data;
        public readonly HostWindow Window;
        public readonly OSRibbonExtension Plugin;
        public readonly List<string> Messages = new List<string>();

        public Desk(int version = 19, string data = null)
        {
            Data = data ?? Path.Combine(Path.GetTempPath(), "evbeTia-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOST_VERSION", version.ToString());
            Window = HostProgram.Start(Data);
            Plugin = (OSRibbonExtension)HostProgram.LoadModules(new AssemblyCatalog(typeof(OSRibbonExtension).Assembly)).Single();
            Window.AddRibbon(new[] { Plugin });
            Window.Show();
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
                        if (queue.Count > 0)
                            queue.Dequeue()(f);
                        else
                            f.Close();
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

        public void Dispose()
        {
            Plugin.cOSDataImport?.Close();
            Window.Close();
        }
    }
}
