using System.IO;
using Xunit;
using static evbeTia.Tests.Desk;

namespace evbeTia.Tests
{
    public class JobTests
    {
        [Fact]
        public void RegisterSwitchesTheRibbonToTheCompanyKey()
        {
            using (Desk desk = new Desk())
            {
                Assert.True(desk.Button("RegCommand").Visible);
                Assert.False(desk.Button("OSCommand").Visible);
                desk.Register();
                Assert.True(File.Exists(desk.Licence));
                Assert.False(desk.Button("RegCommand").Visible);
                Assert.True(desk.Button("OSCommand").Enabled);
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", desk.Button("ActCommand").Text);
                Assert.DoesNotContain(CompanyKey, File.ReadAllText(desk.Licence));
            }
        }
    }
}
