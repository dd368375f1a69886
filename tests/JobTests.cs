/*
 * Drives the plug-in's ribbon jobs end to end. Each test opens a Desk, signs in or registers, and
 * clicks ribbon buttons while callbacks answer the dialogs that open. It then checks button states
 * and texts, the messages the host showed, the licence file, the plug-in's state and rows of the
 * SQLite database. A test that needs a restart keeps the desk's Data folder and opens a new Desk
 * on it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static evbeTia.Tests.Desk;

namespace evbeTia.Tests
{
    /// <summary>One test a job of the ribbon, clicked as a user would.</summary>
    public class JobTests
    {
        /// <summary>
        /// Three starts on one data folder. The first leaves a licence only in the system folder.
        /// The second must load it and show a personalised, fully enabled ribbon with a standard
        /// licence. The third runs against another portal, which refuses the stored token. There
        /// the ribbon falls back to non-personalised, the import job is hidden, the licence keeps
        /// one line and the update check reports a newer version.
        /// </summary>
        [Fact]
        public void LoadFollowsTheLicenceFileAndDropsARefusedToken()
        {
            string data;
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                // The folder path is read before disposal so that the later Desk instances start
                // on the same data.
                data = desk.Data;
                // Without a licence of the user's own, the one in the system folder counts.
                File.Move(desk.Licence, Path.Combine(data, "System", "OptiServer.lic"));
            }
            using (Desk desk = new Desk(data: data))
            {
                Assert.Equal("Zugang aktiviert (Anna Berger)", desk.Button("ActCommand").Text);
                Assert.True(desk.Button("OSImport").Enabled && desk.Button("OSExport").Enabled && desk.Button("OSBlacklist").Enabled);
                Assert.False(desk.Button("RegCommand").Visible);
                Assert.Equal("Standard", desk.Plugin.OSLib.LicType);
            }
            using (OtherPortal())
            using (Desk desk = new Desk(data: data))
            {
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", desk.Button("ActCommand").Text);
                Assert.False(desk.Button("OSImport").Visible);
                Assert.Single(File.ReadAllLines(desk.Licence));
                Assert.Contains(desk.Messages, m => m.Contains("neue Version 9.0.0.0"));
            }
        }

        /// <summary>
        /// Before registration only the register button shows and the company job is hidden;
        /// registering swaps them. The last check makes sure the company key is not written into
        /// the licence file as plain text.
        /// </summary>
        [Fact]
        public void RegisterSwitchesTheRibbonToTheCompanyKey()
        {
            using (Desk desk = new Desk())
            {
                Assert.True(desk.Button("RegCommand").Visible);
                Assert.False(desk.Button("OSCommand").Visible);
                // The portal offers this very version, so the update check says nothing.
                Assert.Empty(desk.Messages);
                desk.Register();
                Assert.False(desk.Button("RegCommand").Visible);
                Assert.True(desk.Button("OSCommand").Enabled);
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", desk.Button("ActCommand").Text);
                Assert.DoesNotContain(CompanyKey, File.ReadAllText(desk.Licence));
            }
        }

        /// <summary>
        /// The licence moves to the system folder, so the plug-in still has one, and a directory
        /// takes its place at the user path, which cannot be written as a file. Once the directory
        /// is gone, the same key personalises the access and the licence grows to two lines.
        /// Answering Yes on the access button undoes this and leaves one line.
        /// </summary>
        [Fact]
        public void PersonaliseStoresTheConnectorKeyAndRemovesItOnRequest()
        {
            using (Desk desk = new Desk())
            {
                desk.Register();
                // A licence file that cannot be written: only that is said.
                File.Move(desk.Licence, Path.Combine(desk.Data, "System", "OptiServer.lic"));
                Directory.CreateDirectory(desk.Licence);
                desk.Personalise(ConnectorKey("u-101"), Press("OK"));
                Assert.Contains("kann nicht geschrieben werden", desk.Messages.Last());
                Directory.Delete(desk.Licence);
                desk.Personalise(ConnectorKey("u-101"), Press("OK"));
                Assert.Contains("jetzt auf 'Anna Berger' personalisiert", desk.Messages.Last());
                Assert.Equal("Zugang aktiviert (Anna Berger)", desk.Button("ActCommand").Text);
                Assert.Equal(2, File.ReadAllLines(desk.Licence).Length);
                desk.Click("ActCommand", Press("Yes"));
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", desk.Button("ActCommand").Text);
                Assert.Single(File.ReadAllLines(desk.Licence));
            }
        }

        /// <summary>
        /// Each click on the company job asks for a new connector token, so the second must differ
        /// from the first. The portal's login page, fetched with the latest token, must name the
        /// company, which shows the portal knows that token.
        /// </summary>
        [Fact]
        public void SelectCompaniesOpensTheLoginPageWithAFreshConnector()
        {
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                desk.Click("OSCommand");
                string first = desk.Plugin.OSLib.AppToken;
                // Mono cannot open a URL through Process.Start here; the host shows why.
                Assert.Single(desk.Messages.Skip(1));
                desk.Click("OSCommand");
                Assert.NotEqual(first, desk.Plugin.OSLib.AppToken);
                string page = new WebClient().DownloadString(Desk.Portal + "/login?connector=" + desk.Plugin.OSLib.AppToken);
                Assert.Contains("Firma: Beispiel Handel GmbH", page);
            }
        }

        /// <summary>
        /// The filter a.ID &gt; 3 leaves out the first three IDs, so only the imported addresses
        /// are checked. Grouping by address ends each row with its keyword count, one per address.
        /// </summary>
        [Fact]
        public void ImportCreatesTheNewCompaniesWithTheirPersons()
        {
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                Map(true, 0);
                FormOSDataImport form = desk.OpenImport();
                desk.Answering(() => Find<Button>(form, "btnImport").PerformClick());
                Assert.Contains("Angelegte Firmen: 1\nAngelegte Personen: 2\nDubletten: 1\nGesperrte Adressen: 1", desk.Messages.Last());
                DataTable rows = desk.Query("SELECT a.COMPANY1, a.STREET, a.SOURCE, a.FIRSTNAME0, a.POSITION, COUNT(k.KEYWORD) FROM ADDRESSES a "
                    + "LEFT JOIN KEYWORDS k ON k.ADDRESSID = a.ID WHERE a.ID > 3 GROUP BY a.ID ORDER BY a.ID");
                Assert.Equal(new object[] { "Havelland Anlagenbau", "Breite Str 7", "OptiServer", DBNull.Value, DBNull.Value, 1L }, rows.Rows[0].ItemArray);
                Assert.Equal(new object[] { "Havelland Anlagenbau", "Breite Str 7", "OptiServer", "Jan", "Geschäftsführer", 1L }, rows.Rows[1].ItemArray);
                // A person without a position gets none, not the one before.
                Assert.Equal(new object[] { "Havelland Anlagenbau", "Breite Str 7", "OptiServer", "Eva", DBNull.Value, 1L }, rows.Rows[2].ItemArray);
            }
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                Map(false, 0);
                // A company the database refuses ends the import with its error, not with a summary.
                desk.Query("CREATE TRIGGER refuse BEFORE INSERT ON ADDRESSES BEGIN SELECT RAISE(ABORT, 'abgelehnt'); END");
                FormOSDataImport form = desk.OpenImport();
                // The trigger's RAISE text must reach the test in the exception from the import
                // click, and no completion message may follow.
                Assert.Contains("abgelehnt", Assert.ThrowsAny<Exception>(() => desk.Answering(() => Find<Button>(form, "btnImport").PerformClick())).Message);
                Assert.DoesNotContain(desk.Messages, m => m.Contains("abgeschlossen"));
                // Once the database takes it, the next import stores the company once.
                desk.Query("DROP TRIGGER refuse");
                // The same form is clicked again. A count of one shows that the refused attempt
                // left no row behind.
                desk.Answering(() => Find<Button>(form, "btnImport").PerformClick());
                Assert.Equal(1L, desk.Query("SELECT COUNT(*) FROM ADDRESSES WHERE COMPANY1 = 'Havelland Anlagenbau'").Rows[0][0]);
            }
        }

        /// <summary>
        /// The GUID makes the name new to the portal on every run, so the first upload can succeed
        /// and the second, under the same name, must be refused as taken.
        /// </summary>
        [Fact]
        public void CompareUploadsTheQueryUnderANewNameOnly()
        {
            string name = "Messe " + Guid.NewGuid().ToString("N");
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                Map(false, 0);
                desk.Click("OSExport", Type("tbName", name, "OK"));
                Assert.Contains("Eigenliste wurde erfolgreich", desk.Messages.Last());
                desk.Click("OSExport", Type("tbName", name, "OK"));
                Assert.Contains("bereits vergeben", desk.Messages.Last());
                // Checking rbSperr before typing uploads a blocking list, here under a name not
                // used yet.
                desk.Click("OSExport", f => { Find<RadioButton>(f, "rbSperr").Checked = true; Type("tbName", name + " Sperr", "OK")(f); });
                Assert.Contains("Sperrliste wurde erfolgreich", desk.Messages.Last());
            }
        }

        [Fact]
        public void AdvertisingRefusersFillTheQueryWithAllOrOnlyNewOnes()
        {
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                // Without the service's ID mapped the merge fails, and that is said, not that there are none.
                desk.Click("OSBlacklist");
                Assert.DoesNotContain(desk.Messages, m => m.Contains("keinen Werbeverweigerer"));
                Map(false, 0);
                string info = null;
                // Records the dialog's lblInfo text before pressing the given button, so info
                // holds the text of the latest dialog.
                Action<Form> answer(string button) => f => { info = Find<Label>(f, "lblInfo").Text; Press(button)(f); };
                // The seed address with OSID 4711 is one of the portal's two blocks.
                desk.Click("OSBlacklist", answer("Alle"));
                // With "Alle" the one matching address, ID 1, fills QUERYADDRESSES, the service's
                // ID field becomes OSID and the query is switched on; the resolved service is cast
                // to read QueryOn.
                Assert.Equal("OSID", desk.Plugin.OSLib.CobraOSID);
                Assert.Contains("im Bestand: 1\ndavon neu seit der letzten Recherche: 1", info);
                Assert.Equal(new[] { "1" }, desk.Query("SELECT ID FROM QUERYADDRESSES").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
                Assert.True(((Cobra.Common.HostDatabase)Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.ParkedQueries.Interfaces.IQueryInfo>()).QueryOn);
                // On a second search the address found before no longer counts as new, so the
                // query table is left empty.
                desk.Click("OSBlacklist", answer("Nur neue"));
                Assert.Contains("im Bestand: 1\ndavon neu seit der letzten Recherche: 0", info);
                Assert.Empty(desk.Query("SELECT ID FROM QUERYADDRESSES").Rows);
            }
        }

        /// <summary>
        /// The first answer reads the company key from the product info dialog and presses the
        /// unlock button; the second types K-2002 in the dialog that follows, and the plug-in must
        /// then hold that key.
        /// </summary>
        [Fact]
        public void ProductInfoShowsTheKeyAndRegistersAnother()
        {
            using (Desk desk = new Desk())
            {
                desk.Register();
                string info = null;
                desk.Click("OSProdInfo", f => { info = Find<Label>(f, "lblInfo").Text; Press("Freischalten")(f); }, Type("tbKey", "K-2002", "OK"));
                Assert.Contains("Firmenschlüssel: " + CompanyKey, info);
                Assert.Equal("K-2002", desk.Plugin.OSLib.CompanyKey);
            }
        }

        /// <summary>
        /// The help file must be shipped in the add-in folder. Opening it is seen only through the
        /// help log, which is polled for up to five seconds (50 × 100 ms) because it may appear
        /// after the click returns.
        /// </summary>
        [Fact]
        public void HelpOpensTheHelpFile()
        {
            using (Desk desk = new Desk())
            {
                desk.Click("OSProdHelp");
                string chm = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module", "Extension", "AddIns", "OptiServer - Firmendaten für cobra.chm");
                Assert.True(File.Exists(chm));
                for (int i = 0; i < 50 && !File.Exists(HelpLog); i++)
                    Thread.Sleep(100);
                // The base directory ends in a separator and is joined with forward slashes, so
                // the log must hold the path in exactly that form.
                Assert.Contains((AppDomain.CurrentDomain.BaseDirectory + "Module/Extension/AddIns/OptiServer - Firmendaten für cobra.chm"), File.ReadAllText(HelpLog));
            }
        }
    }
}
