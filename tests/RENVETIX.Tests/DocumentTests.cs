/*
 * Runs documents of several kinds through the program and checks the HTML it writes. Source builds
 * one test page as HTML, or as docx, odt or rtf made from it, and each test hands a source and Dir
 * to Run. The printed return, url, image and exception values, read with Printed, are compared
 * with the files on disk, whose names are MD5 hashes of their content. Further tests cover picture
 * scaling, plain text, empty files, passwords, damaged and unknown files, and the HtmlConverter
 * normaliser called directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace RENVETIX.Tests
{
    /// <summary>Document → HTML (no action key, epub), with plain text, empty files and passwords.</summary>
    public class DocumentTests : Fixture
    {
        /// <summary>
        /// The page holds a heading, bold text, non-ASCII letters, a table cell and a sized image,
        /// and each of them is looked for again in the converted HTML.
        /// </summary>
        private const string Html = "<html><head><title>T</title></head><body><h1>Heading One</h1><p>Some <b>bold</b> text äöü.</p>"
            + "<table border=\"1\"><tr><td>A1</td><td>B1</td></tr></table><p><img src=\"pic.png\" width=\"40\" height=\"20\"></p></body></html>";

        /// <summary>
        /// The picture is written first so that the relative src="pic.png" in the HTML finds it.
        /// Every format then starts from the same page.
        /// </summary>
        private string Source(string format)
        {
            Picture("pic.png");
            var html = Write("doc.html", Html);
            return format == "html" ? html : Office(html, format, "HTML (StarWriter)");
        }

        /// <summary>
        /// Gives uppercase hex without dashes, the form the expected output names are compared
        /// against.
        /// </summary>
        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty);
        }

        [Theory]
        [InlineData("docx", null)]
        [InlineData("odt", null)]
        [InlineData("rtf", null)]
        [InlineData("html", null)]
        [InlineData("docx", "epub")]
        public void ADocumentBecomesNormalisedHtml(string format, string key)
        {
            var source = Source(format);
            // The Where drops the null key, so only the epub case passes an extra bare argument.
            var output = Run(new[] { source, Dir, "application=App", "applicationversion=9", key }.Where(a => a != null).ToArray());

            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            var url = Printed(output, "url").Single();
            // The url's parent folder must be named by an uppercase GUID in 8-4-4-4-12 form.
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", Path.GetFileName(Path.GetDirectoryName(url)));
            Assert.Equal(Md5(url), Path.GetFileNameWithoutExtension(url));
            var html = File.ReadAllText(url);
            // TrimStart lets a UTF-8 byte-order mark precede the doctype.
            Assert.StartsWith("<!DOCTYPE html>", html.TrimStart('\uFEFF'));
            Assert.Contains("<meta charset=\"utf-8\"/>", html);
            Assert.Contains("<meta name=\"assembly name\" content=\"RENVETIX.ElsaTia.AsposeExtensions\"/>", html);
            Assert.Contains("<meta name=\"document name\" content=\"" + source + "\"/>", html);
            Assert.Contains("<meta name=\"application\" content=\"App\"/><meta name=\"application version\" content=\"9\"/>", html);
            Assert.Matches(@">Heading One<", html);
            // Tags such as <b> survive, each with a numeric id.
            Assert.Matches(@"<b id=""\d+"">bold</b>", html);
            Assert.Contains("A1", html);
            var body = html.Substring(html.IndexOf("<body", StringComparison.Ordinal));
            // The pattern matches any opening tag without an id= attribute. Finding none means
            // every element in the body, the body tag included, carries an id.
            Assert.DoesNotMatch(@"<(?!/)(?![^>]*\bid=)[^>]*>", body);

            var image = Printed(output, "image").Single();
            Assert.Equal(Md5(image), Path.GetFileNameWithoutExtension(image));
            // The HTML refers to the image by its file name alone.
            Assert.Contains("src=\"" + Path.GetFileName(image) + "\"", html);
        }

        [Fact]
        public void APictureNotAt96DpiIsScaledWholeToItsCanvas()
        {
            Picture("pic.png", 72);
            var docx = Office(Write("doc.html", "<html><body><p><img src=\"pic.png\" width=\"40\" height=\"20\"></p></body></html>"), "docx", "HTML (StarWriter)");
            using (var image = new System.Drawing.Bitmap(Printed(Run(docx, Dir), "image").Single()))
            {
                // The expected 30×15 is the img tag's 40×20 times 72/96. For example 40 × 0.75 =
                // 30.
                Assert.Equal(new System.Drawing.Size(30, 15), image.Size);
                // Columns 12 and 17 lie on either side of 15, the middle of 30. A red left and a
                // blue right there show the whole picture was scaled, not cut.
                Assert.True(image.GetPixel(12, 7).R > 200 && image.GetPixel(12, 7).B < 50, "the left of the picture is red");
                Assert.True(image.GetPixel(17, 7).B > 200 && image.GetPixel(17, 7).R < 50, "its right half begins at 15 of 30");
            }
        }

        [Fact]
        public void PlainTextAndAnEmptyFileTakeTheirOwnPaths()
        {
            // The uppercase .TXT extension still takes the plain-text path. Both \r\n and \n end a
            // line.
            var text = Write("notes.TXT", "Line <one> & more\r\n\r\nLine three\n");
            var output = Run(text, Dir);
            var html = File.ReadAllText(Printed(output, "url").Single());
            Assert.Contains("<meta name=\"generator\" content=\"pure text\"/>", html);
            // The blank line becomes a paragraph holding only a br. Ids count up from 1 in
            // document order, and <, > and & are escaped.
            Assert.Contains("<p id=\"1\"><span id=\"2\">Line &lt;one&gt; &amp; more</span></p><p id=\"3\"><br id=\"4\"/></p><p id=\"5\"><span id=\"6\">Line three</span></p>", html);

            var empty = Write("empty.docx", string.Empty);
            output = Run(empty, Dir);
            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            // An empty file still returns 0, giving a body with id 0 and one span holding a single
            // space.
            Assert.Contains("<body style=\"white-space:pre-wrap\" id=\"0\"><p id=\"1\"><span id=\"2\"> </span></p></body>", File.ReadAllText(Printed(output, "url").Single()));
        }

        [Fact]
        public void AProtectedDocumentOpensOnlyWithItsPassword()
        {
            var tight = Protect(Source("docx"), "secret");

            // Each run gets its own output folder so that the failed run's folder can be checked
            // for emptiness.
            Directory.CreateDirectory(PathOf("out1"));
            var output = Run(tight, PathOf("out1"), "password=secret");
            Assert.Contains("Heading One", File.ReadAllText(Printed(output, "url").Single()));

            Directory.CreateDirectory(PathOf("out2"));
            output = Run(tight, PathOf("out2"));
            // Without the password the run prints exception 8, writes no url and leaves no file
            // anywhere under out2.
            Assert.Equal(new[] { "8" }, Printed(output, "exception"));
            Assert.Empty(Printed(output, "url"));
            Assert.Empty(Directory.GetFiles(PathOf("out2"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ABrokenPackageIsReportedAndLogged()
        {
            var whole = File.ReadAllBytes(Source("docx"));
            var broken = PathOf("broken.docx");
            // Keeping only the first half of the bytes damages the package.
            File.WriteAllBytes(broken, whole.Take(whole.Length / 2).ToArray());
            Directory.CreateDirectory(PathOf("logs"));

            var output = Run(broken, Dir, "logpath=" + PathOf("logs"));
            Assert.Equal(new[] { "2" }, Printed(output, "exception"));
            Assert.Empty(Printed(output, "url"));
            // With logpath set, the failure is logged with the source's full path.
            Assert.Contains("Filename: " + broken, File.ReadAllText(PathOf("logs/ElsaTiaRTFConverterException.log")));

            // Without logpath the same exception code is printed.
            output = Run(broken, Dir);
            Assert.Equal(new[] { "2" }, Printed(output, "exception"));
        }

        [Fact]
        public void AFileThatIsNoDocumentIsAnUnknownFormat()
        {
            var binary = PathOf("noise.doc");
            // Seven arbitrary bytes under a .doc name are expected to give exception 1.
            File.WriteAllBytes(binary, new byte[] { 1, 0, 2, 0, 3, 0, 4 });
            Assert.Equal(new[] { "1" }, Printed(Run(binary, Dir), "exception"));
        }

        [Fact]
        public void TheNormaliserKeepsFootersRulesAndTextInPlace()
        {
            // The normaliser is called directly here, without the command line.
            var normaliser = new ElsaTia.AsposeExtensions.HtmlConverter();
            var html = normaliser.ProcessInMemory("<html><head><title>T</title></head><body>"
                + "<table><tbody><tr><td>row</td></tr></tbody><tfoot><tr><td>foot</td></tr></tfoot></table>"
                + "<div><p>one</p><div><hr></div><p>two</p></div>"
                + "<p><span style=\"color:red\">a <span style=\"font-weight:bold\">b</span> c</span> d</p><p><a href=\"\">link</a></p></body></html>", Dir);
            Assert.Contains(">foot<", html);
            Assert.Matches(">one<.*<hr[^>]*>.*>two<", html);
            // Nested spans are flattened. The outer red span closes before the bold one and
            // reopens after it with a new id, and the bold span keeps only its own style.
            Assert.Matches("a </span><span style=\"font-weight:bold\" id=\"\\d+\">b</span><span style=\"color:red\" id=\"\\d+\"> c</span> d", html);
            // A link with an empty href is kept rather than dropped.
            Assert.Contains("<a href=\"\"", html);

            // Only the file's own name is replaced by its MD5, not the same name in a folder.
            Directory.CreateDirectory(PathOf("page"));
            var file = Write("page/page.html", html);
            // The folder is also named page, so a rename that replaced every occurrence of the
            // name would miss this path.
            var renamed = Path.Combine(PathOf("page"), Md5(file) + ".html");
            normaliser.RenameFile(file);
            Assert.True(File.Exists(renamed), "renamed to " + renamed);
        }
    }
}
