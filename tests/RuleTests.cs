/*
 * xUnit tests that drive the licence, personalisation, import, compare and dialog paths through a
 * Desk fixture, each inside a using block so the fixture is disposed when the test ends. Modal
 * dialogs are scripted by passing handlers such as Type, Press or lambdas that act on each form as
 * it opens. Results are read back from recorded messages, files, database queries and control
 * state.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OSUtilityLibraries;
using Xunit;
using static evbeTia.Tests.Desk;

namespace evbeTia.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void RegisterWithCancelOrAnEmptyKeyLeavesTheLicenceAlone()
        {
            using (Desk desk = new Desk())
            {
                // The key is typed but the dialog is cancelled, so nothing may be stored.
                desk.Click("RegCommand", Type("tbKey", CompanyKey, "Abbrechen"));
                // A whitespace-only key is the second refusal; after both, no licence file exists
                // and registering is still offered.
                desk.Register("  ");
                Assert.False(File.Exists(desk.Licence));
                Assert.True(desk.Button("RegCommand").Visible);
            }
        }

        [Fact]
        public void PersonaliseRefusesAnotherCompanysKeyTextAndAnEmptyClipboard()
        {
            using (Desk desk = new Desk())
            {
                desk.Register();
                // A connector key for another user is refused as not belonging to this company.
                desk.Personalise(ConnectorKey("u-201"));
                Assert.Contains("gehört nicht zu dem", desk.Messages.Last());
                // Text that is not a token, and then a null clipboard, both give the
                // not-personalised message.
                desk.Personalise("kein.Token");
                Assert.Contains("noch nicht personalisiert", desk.Messages.Last());
                desk.Personalise(null);
                // Three refusals in total, one for ownership and two for missing personalisation.
                Assert.Equal(3, desk.Messages.Count(m => m.Contains("noch nicht personalisiert") || m.Contains("gehört nicht")));
                // The licence still holds only the single line Register wrote.
                Assert.Single(File.ReadAllLines(desk.Licence));
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", desk.Button("ActCommand").Text);
            }
        }

        /// <summary>
        /// Modes 0, 2 and 3 all run a duplicate check on the same three seeded records and must
        /// classify them identically.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        [InlineData(3)]
        public void EachDuplicateCheckFindsTheStoredCompany(int mode)
        {
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                Map(true, mode, "CompanyName1", "ZipCode");
                FormOSDataImport form = desk.OpenImport();
                Find<Button>(form, "btnCheck").PerformClick();
                OSCompSimpleData[] records = (OSCompSimpleData[])((System.Collections.Generic.List<OSCompSimpleData>)Find<DataGridView>(form, "gridData").DataSource).ToArray();
                Assert.Equal(new[] { "Dublette", "Sperrliste", "keine Dublette" }, records.Select(r => r.DubCount));
                // The AdrID matches each label: 1 for the stored company, -1 for the blocklist
                // entry and 0 for no match.
                Assert.Equal(new[] { 1, -1, 0 }, records.Select(r => r.AdrID));
            }
        }

        [Fact]
        public void ImportWithoutPersonsKeepsTheWindowsSettings()
        {
            using (Desk desk = new Desk())
            {
                desk.SignIn();
                Map(false, 1);
                FormOSDataImport form = desk.OpenImport();
                Find<TextBox>(form, "tbKeyword").Text = "Herbst";
                desk.Answering(() => Find<Button>(form, "btnImport").PerformClick());
                // Without a duplicate check, the stored company is imported again.
                Assert.Contains("Angelegte Firmen: 2\nAngelegte Personen: 0\nDubletten: 0", desk.Messages.Last());
                // The keyword is attached to both created companies, giving a count of 2.
                Assert.Equal(2L, desk.Query("SELECT COUNT(*) FROM KEYWORDS WHERE KEYWORD = 'Herbst'").Rows[0][0]);
                form.Close();
                // Reopening the form shows that the keyword and the persons choice were kept.
                form = desk.OpenImport();
                Assert.Equal("Herbst", Find<TextBox>(form, "tbKeyword").Text);
                Assert.False(Find<CheckBox>(form, "chkPersons").Checked);
            }
        }

        [Fact]
        public void CompareBeforeVersion19OffersOnlyTheQueryAndNeedsAddresses()
        {
            using (Desk desk = new Desk(18))
            {
                desk.SignIn();
                Assert.Equal("Eigenliste abgleichen", desk.Button("OSExport").Text);
                bool sperr = true;
                // The handler records whether the blocklist option is visible, presses OK with no
                // name to raise the name prompt, and then cancels. The trailing Press("OK")
                // answers that prompt.
                desk.Click("OSExport", f => { sperr = Find<RadioButton>(f, "rbSperr").Visible; Press("OK")(f); Press("Abbrechen")(f); }, Press("OK"));
                Assert.False(sperr);
                Assert.Contains("Bitte geben Sie einen Namen", desk.Messages.Last());
                // With no query addresses, the next click stops at the message before any dialog
                // opens.
                desk.Query("DELETE FROM QUERYADDRESSES");
                desk.Click("OSExport");
                Assert.Equal("Es befinden sich aktuell keine Adressen in der Recherche!", desk.Messages.Last());
            }
        }

        [Fact]
        public void BlockDialogAnswersAllOrOnlyTheNewOnes()
        {
            using (Desk desk = new Desk())
            {
                FormOSBlock block = new FormOSBlock { Header = "Sie haben Werbeverweigerer in ihrem Bestand!", CountAll = 3, CountNew = 1 };
                DialogResult result = DialogResult.None;
                string text = null;
                // Pressing "Nur neue" must close the dialog with No, and the label must show both
                // counts.
                desk.Answering(() => result = block.ShowDialog(), f => { text = Find<Label>(f, "lblInfo").Text; Press("Nur neue")(f); });
                Assert.Equal(DialogResult.No, result);
                Assert.Contains("Bestand: 3\ndavon neu seit der letzten Recherche: 1", text);
            }
        }

        [Fact]
        public void ADialogsHelpOpensItsTopic()
        {
            using (Desk desk = new Desk())
            {
                desk.Click("RegCommand", f => { Press("Hilfe")(f); f.Close(); });
                // Help opens asynchronously, so the log is polled up to 50 times at 100 ms, about
                // five seconds, until the topic anchor appears.
                for (int i = 0; i < 50 && !(File.Exists(HelpLog) && File.ReadAllText(HelpLog).Contains("#register")); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains("::/2_RegistrierungdesOptiServerModuls.htm#register", File.ReadAllText(HelpLog));
            }
        }
    }
}
