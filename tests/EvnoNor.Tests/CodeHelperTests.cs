/*
 * Exercises CodeHelper's helpers. It checks reachability of a URL, a text file round trip, and
 * reading embedded resources by name.
 */
using System.IO;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class CodeHelperTests
    {
        readonly StandIns stand;

        public CodeHelperTests(StandIns stand)
        {
            this.stand = stand;
        }

        [Fact]
        public void ConnectionFilesAndResources()
        {
            CodeHelper helper = stand.NewService().getCodeHelperInstance();
            string error = "";

            Assert.True(helper.IsConnectionAvailable("http://127.0.0.1:18080/ssd_dashboard/config/lista_updater.xml", ref error));
            // A 404 makes the check return false and log the status, not throw.
            Assert.False(helper.IsConnectionAvailable("http://127.0.0.1:18080/ssd_dashboard/none.xml", ref error));
            Assert.Contains("IsConnectionAvailable Exception: NotFound", stand.EventLog());

            string file = Path.Combine(stand.Root, "helper.txt");
            helper.WriteStringToFile(file, "line one\nline two");
            Assert.Equal("line one\nline two", helper.ReadFileToString(file));

            Assert.NotNull(helper.ReadResource("Properties.Resources.resources"));
            // An unknown resource name gives null, not an exception.
            Assert.Null(helper.ReadResource("NoSuchResource.txt"));
        }
    }
}
