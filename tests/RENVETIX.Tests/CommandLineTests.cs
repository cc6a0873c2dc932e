/*
 * Checks the command line end to end. Each test hands arguments to Run and asserts on the text it
 * returns, and sometimes on the files under Dir.
 */
using System.IO;
using Xunit;

namespace RENVETIX.Tests
{
    public class CommandLineTests : Fixture
    {
        [Fact]
        public void ShowVersionPrintsTheLibraryAndBothEngineVersions()
        {
            var output = Run("-showversion");
            Assert.Contains("RENVETIX.ElsaTia.AsposeExtensions, Version=", output);
            Assert.Matches(@"aspose words version: \d+\.\d+", output);
            Assert.Matches(@"aspose imaging version: \d+\.\d+", output);
        }

        [Fact]
        public void AMissingSourceIsReportedAndNothingRuns()
        {
            var output = Run(PathOf("missing.docx"), Dir);
            Assert.Contains("File does not exist: '" + PathOf("missing.docx") + "'", output);
            Assert.DoesNotContain("aspose words version", output);
            // Successful runs put their output in a GUID-named subfolder (see DocumentTests). An
            // empty Dir shows that the missing source stopped the run before any such folder was
            // made.
            Assert.Empty(Directory.GetDirectories(Dir));
        }

        [Fact]
        public void BuildFontCacheLaysOutWithoutAnError()
        {
            // An empty string means the run printed nothing, not even a warning.
            Assert.Equal(string.Empty, Run("-buildfontcache"));
        }

        [Fact]
        public void UnknownKeysAreSkippedAndALaterDelimiterWins()
        {
            var csv = Write("codes.csv", "Alpha|first\n");
            // importcodebook=; comes before delimiter=|. The row only splits into the name Alpha
            // and the comment first if the later '|' is the delimiter in force.
            var output = Run(csv, Dir, "colour=red", "importcodebook=;", "delimiter=|");
            Assert.Contains("Ignoring unknown parameter 'colour'", output);
            Assert.Contains("<name>Alpha</name><comment>first</comment>", File.ReadAllText(Printed(output, "url")[0]));
        }
    }
}
