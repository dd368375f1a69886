using System;
using System.Drawing;
using System.Windows.Forms;

namespace evbeTia
{
    /// <summary>
    /// What the plug-in's dialogs share: the fixed dialog frame, their buttons, and their help, which
    /// opens the help file at the dialog's topic from the help button or F1.
    /// </summary>
    internal static class DialogParts
    {
        public static string HelpFile
        {
            get { return AppDomain.CurrentDomain.BaseDirectory + "Module\\Extension\\AddIns\\" + "OptiServer - Firmendaten für cobra.chm"; }
        }

        public static void Frame(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = form.MaximizeBox = false;
        }

        public static Button Add(Control parent, string text, DialogResult result, int x, int y)
        {
            Button button = new Button { Text = text, DialogResult = result, Location = new Point(x, y), Width = 90 };
            parent.Controls.Add(button);
            return button;
        }

        public static void Help(Form form, Control parent, int x, int y, Func<string> topic)
        {
            form.HelpRequested += (s, e) => { System.Windows.Forms.Help.ShowHelp(form, HelpFile, topic()); e.Handled = true; };
            Add(parent, "Hilfe", DialogResult.None, x, y).Click += (s, e) => System.Windows.Forms.Help.ShowHelp(form, HelpFile, topic());
        }
    }
}
