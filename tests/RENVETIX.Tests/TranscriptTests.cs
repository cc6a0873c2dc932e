/*
 * Checks the adocf4 conversion, which turns time-stamped transcripts in plain text or docx into
 * HTML and an XML index of time codes. The theory runs the whole conversion and reads the paths
 * printed to its output, while the fact calls SSDF4Converter.ConvertWin directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RENVETIX.ElsaTia.AsposeExtensions;
using Xunit;

namespace RENVETIX.Tests
{
    /// <summary>adocf4: transcripts with time stamps → HTML and an XML index of time codes.</summary>
    public class TranscriptTests : Fixture
    {
        /// <summary>
        /// Uses CRLF line ends so that text positions count two characters per break: the second
        /// stamp sits after "Hello there\r\nSecond line ", which is 11 + 2 + 12 = 25 characters.
        /// </summary>
        private const string F4Text = "#00:00:01-2# Hello there\r\nSecond line #00:00:05-1# more text\r\n";

        /// <summary>
        /// The docx case expects no time-zero code, unlike the text cases.
        /// </summary>
        [Theory]
        [InlineData("txt", F4Text, "<timeCode time='0' textposition='0'/><timeCode time='1200' textposition='0'/><timeCode time='5100' textposition='25'/>")]
        [InlineData("txt", "[00:00:01] Hello there\n[00:00:05] more\n", "<timeCode time='0' textposition='0'/><timeCode time='1000' textposition='0'/><timeCode time='5000' textposition='13'/>")]
        [InlineData("docx", "<html><body><p>#00:00:01-2# Hello there<img src=\"pic.png\"></p><p>Second #00:00:05-1# more</p></body></html>", "<timeCode time='1200' textposition='0'/><timeCode time='5100' textposition='20'/>")]
        public void ATranscriptGivesHtmlAndTimeCodes(string format, string content, string timeCodes)
        {
            Picture("pic.png");
            // Docx sources come from HTML written first and converted by the office helper.
            var source = format == "txt" ? Write("talk.txt", content) : Office(Write("talk.html", content), "docx", "HTML (StarWriter)");
            var output = Run(source, Dir, "adocf4");

            var xml = Printed(output, "url").Single();
            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            // The XML must sit in a directory whose name has the same 36-character uppercase
            // hex-and-dash form as its own file name.
            Assert.Matches(@"[/\\][0-9A-F-]{36}[/\\][0-9A-F-]{36}\.xml$", xml);
            Assert.Contains(timeCodes, File.ReadAllText(xml));
            var html = File.ReadAllText(Path.ChangeExtension(xml, ".html"));
            Assert.Contains("Hello there", html);
            // No time stamp of either syntax may survive into the HTML.
            Assert.DoesNotMatch(@"#00:|\[00:", html);
            // A picture in the transcript is found beside the HTML and named by its MD5.
            Assert.Equal(Printed(output, "image").Select(image => "<img src=\"" + Path.GetFileName(image)), Regex.Matches(html, "<img src=\"[^\"]*").Cast<Match>().Select(m => m.Value));
        }

        [Fact]
        public void ConvertWinReturnsThePositions()
        {
            var source = Office(Write("talk.html", "<html><body><p>#00:00:01-2# Hello there</p><p>Second #00:00:05-1# more</p></body></html>"), "docx", "HTML (StarWriter)");
            var positions = new SSDF4Converter().ConvertWin(source, PathOf("talk-out.html"));
            // Each tuple pairs a time with the text position of its stamp.
            Assert.Equal(new[] { Tuple.Create(1200, 0), Tuple.Create(5100, 20) }, positions);
            Assert.Contains("Second", File.ReadAllText(PathOf("talk-out.html")));
        }
    }
}
