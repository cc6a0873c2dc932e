// Stand-in for Aspose.Words (see Document.cs): loads a file into flat ODT and saves flat ODT as
// another format, both through LibreOffice Writer; reads and changes the flat ODT's XML.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aspose.Words.Loading;
using Aspose.Words.Saving;
using SaveOptions = Aspose.Words.Saving.SaveOptions;
using NPOI.POIFS.Crypt;
using NPOI.POIFS.FileSystem;

namespace Aspose.Words
{
    internal static class Odf
    {
        public static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        public static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        public static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        public static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        public static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        public static readonly XNamespace Config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";
        public static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

        /// <summary>The page layout properties of the master page that the text starts with.</summary>
        public static XElement PageLayoutProperties(XDocument xml)
        {
            var first = xml.Root.Element(Office + "body").Element(Office + "text").Elements().FirstOrDefault(e => e.Attributes().Any(a => a.Name.LocalName == "style-name"));
            var styleName = (string)first?.Attributes().First(a => a.Name.LocalName == "style-name");
            var masterName = (string)xml.Root.Descendants(Style + "style").FirstOrDefault(s => (string)s.Attribute(Style + "name") == styleName)?.Attribute(Style + "master-page-name");
            var masters = xml.Root.Element(Office + "master-styles").Elements(Style + "master-page");
            var master = masters.FirstOrDefault(m => (string)m.Attribute(Style + "name") == masterName) ?? masters.First();
            var name = (string)master.Attribute(Style + "page-layout-name");
            var layout = xml.Root.Descendants(Style + "page-layout").First(l => (string)l.Attribute(Style + "name") == name);
            var properties = layout.Element(Style + "page-layout-properties");
            if (properties == null)
                layout.AddFirst(properties = new XElement(Style + "page-layout-properties"));
            return properties;
        }

        /// <summary>The InBrowseMode view setting, made when the document has none.</summary>
        public static XElement BrowseMode(XDocument xml)
        {
            var settings = xml.Root.Element(Office + "settings");
            if (settings == null)
                xml.Root.AddFirst(settings = new XElement(Office + "settings"));
            var view = settings.Elements(Config + "config-item-set").FirstOrDefault(s => (string)s.Attribute(Config + "name") == "ooo:view-settings");
            if (view == null)
                settings.Add(view = new XElement(Config + "config-item-set", new XAttribute(Config + "name", "ooo:view-settings")));
            var item = view.Elements(Config + "config-item").FirstOrDefault(i => (string)i.Attribute(Config + "name") == "InBrowseMode");
            if (item == null)
                view.AddFirst(item = new XElement(Config + "config-item", new XAttribute(Config + "name", "InBrowseMode"), new XAttribute(Config + "type", "boolean"), "false"));
            return item;
        }

        public static double Points(string length)
        {
            var match = Regex.Match(length ?? string.Empty, @"^\s*(-?[0-9.]+)\s*([a-z]*)");
            if (!match.Success)
                return 0;
            var value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (match.Groups[2].Value)
            {
                case "cm": return value * 72 / 2.54;
                case "mm": return value * 72 / 25.4;
                case "in": return value * 72;
                case "pc": return value * 12;
                default: return value;
            }
        }

        public static string Length(double points) => (points * 2.54 / 72).ToString("0.####", CultureInfo.InvariantCulture) + "cm";
    }

    internal static class FlatOdt
    {
        public const string Blank = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
            + "<office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\""
            + " xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\""
            + " office:version=\"1.3\" office:mimetype=\"application/vnd.oasis.opendocument.text\">"
            + "<office:font-face-decls/><office:styles/><office:automatic-styles><style:page-layout style:name=\"pm1\">"
            + "<style:page-layout-properties fo:page-width=\"21cm\" fo:page-height=\"29.7cm\" fo:margin-top=\"2cm\" fo:margin-bottom=\"2cm\" fo:margin-left=\"2cm\" fo:margin-right=\"2cm\"/>"
            + "</style:page-layout></office:automatic-styles><office:master-styles><style:master-page style:name=\"Standard\" style:page-layout-name=\"pm1\"/></office:master-styles>"
            + "<office:body><office:text><text:p/></office:text></office:body></office:document>";

        public static string WorkFolder(string parent) =>
            Directory.CreateDirectory(Path.Combine(string.IsNullOrEmpty(parent) ? Path.GetTempPath() : parent, "renvetix-" + Guid.NewGuid())).FullName;

        /// <summary>baseFolder: what relative links of an HTML file resolve against; null is the file's own folder.</summary>
        public static void Load(Document document, string file, LoadOptions options, string baseFolder)
        {
            var warn = new Action<string>(text => options.WarningCallback?.Warning(new WarningInfo(text)));
            var folder = WorkFolder(null);
            try
            {
                var source = file;
                // HTML is recognised only by the load format, the options' type or the file's
                // extension; Aspose.Words with LoadFormat.Auto also recognises HTML from the
                // file's content.
                bool html = options.LoadFormat == LoadFormat.Html || options is HtmlLoadOptions || Regex.IsMatch(file, @"\.x?html?$", RegexOptions.IgnoreCase);
                if (html)
                    source = LinkResources(file, baseFolder ?? options.BaseUri ?? Path.GetDirectoryName(Path.GetFullPath(file)), options as HtmlLoadOptions, folder, warn);
                else
                    source = Decrypt(file, options.Password, folder);
                var fodt = Aspose.LibreOffice.Convert(source, "fodt", folder, html ? "HTML (StarWriter)" : null);
                if (fodt == null)
                    throw new FileCorruptedException("The document could not be read: " + file);
                document.Xml = XDocument.Load(fodt);
                EmbedImages(document.Xml, folder, warn);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A file is taken when it is text (no NUL byte in its start) or a zip or OLE package. An
        /// encrypted package is opened with the password (NPOI decrypts it) into folder.
        /// </summary>
        private static string Decrypt(string file, string password, string folder)
        {
            var start = new byte[4096];
            int read;
            using (var stream = File.OpenRead(file))
                read = stream.Read(start, 0, start.Length);
            bool zip = read >= 4 && start[0] == 'P' && start[1] == 'K';
            bool ole = read >= 8 && start.Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            if (!zip && !ole && Array.IndexOf(start, (byte)0, 0, read) >= 0)
                throw new UnsupportedFileFormatException("The file is not a document that can be read: " + file);
            if (!ole)
                return file;
            using (var stream = File.OpenRead(file))
            {
                var filesystem = new POIFSFileSystem(stream);
                if (!filesystem.Root.HasEntry("EncryptionInfo"))
                    return file;
                // NPOI finds the builder of agile encryption by name, in an assembly loaded here.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(NPOI.POIFS.Crypt.Agile.AgileDecryptor).TypeHandle);
                var decryptor = Decryptor.GetInstance(new EncryptionInfo(filesystem));
                if (password == null || !decryptor.VerifyPassword(password))
                    throw new IncorrectPasswordException(password == null ? "The document is encrypted and needs a password." : "The password is wrong.");
                var decrypted = Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".docx");
                using (var data = decryptor.GetDataStream(filesystem))
                using (var copy = File.Create(decrypted))
                    data.CopyTo(copy);
                return decrypted;
            }
        }

        /// <summary>
        /// Writes a copy of the HTML into folder whose images point at absolute files: each link is
        /// resolved against baseFolder, offered to the resource callback, and a remote one fetched.
        /// </summary>
        private static string LinkResources(string file, string baseFolder, HtmlLoadOptions options, string folder, Action<string> warn)
        {
            var baseUri = new Uri(Path.GetFullPath(baseFolder).TrimEnd('/') + "/");
            var html = Regex.Replace(File.ReadAllText(file), @"(<img\b[^>]*?\bsrc\s*=\s*)([""'])(.*?)\2", match =>
            {
                var link = WebUtility.HtmlDecode(match.Groups[3].Value);
                if (link.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return match.Value;
                var uri = new Uri(baseUri, link);
                // Only the src of img tags is offered to ResourceLoadingCallback here;
                // Aspose.Words also offers other external resources, such as linked CSS style
                // sheets.
                if (options?.ResourceLoadingCallback?.ResourceLoading(new ResourceLoadingArgs(uri.ToString())) == ResourceLoadingAction.Skip)
                    return match.Groups[1].Value + "\"\"";
                var local = uri.IsFile ? uri.LocalPath : Fetch(uri, options?.WebRequestTimeout ?? 100000, folder);
                if (local == null || !File.Exists(local))
                {
                    warn("The resource could not be loaded: " + uri);
                    return match.Value;
                }
                return match.Groups[1].Value + "\"" + new Uri(local).AbsoluteUri + "\"";
            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var copy = Path.Combine(folder, "source.html");
            File.WriteAllText(copy, html, new UTF8Encoding(true));
            return copy;
        }

        private static string Fetch(Uri uri, int timeout, string folder)
        {
            try
            {
                var request = WebRequest.Create(uri);
                request.Timeout = timeout;
                var local = Path.Combine(folder, Guid.NewGuid() + Path.GetExtension(uri.AbsolutePath));
                using (var response = request.GetResponse())
                using (var body = response.GetResponseStream())
                using (var copy = File.Create(local))
                    body.CopyTo(copy);
                return local;
            }
            catch (Exception e) when (e is WebException || e is NotSupportedException || e is IOException)
            {
                return null;
            }
        }

        /// <summary>Puts every image that the document links into it, as the flat ODT's binary data.</summary>
        private static void EmbedImages(XDocument xml, string folder, Action<string> warn)
        {
            var baseUri = new Uri(folder.TrimEnd('/') + "/");
            foreach (var image in xml.Descendants(Odf.Draw + "image").Where(i => i.Attribute(Odf.XLink + "href") != null).ToList())
            {
                var href = (string)image.Attribute(Odf.XLink + "href");
                var uri = new Uri(baseUri, href);
                if (!uri.IsFile || !File.Exists(uri.LocalPath))
                {
                    warn("The image could not be loaded: " + href);
                    continue;
                }
                image.Attributes().Where(a => a.Name.Namespace == Odf.XLink).Remove();
                image.Add(new XElement(Odf.Office + "binary-data", Convert.ToBase64String(File.ReadAllBytes(uri.LocalPath))));
            }
        }

        private static readonly string[] Filters = { "doc:MS Word 97", "docx:MS Word 2007 XML", "odt:writer8", "pdf:writer_pdf_Export", "html:HTML (StarWriter)" };

        /// <summary>
        /// Converts in a working folder (TempFolder when set) and copies the result to file; for
        /// HTML the images go to ImagesFolder (by default the file's folder), linked relative to it.
        /// </summary>
        public static void Save(Document document, string file, SaveOptions options)
        {
            var target = Path.GetFullPath(file);
            if (!Directory.Exists(Path.GetDirectoryName(target)))
                throw new DirectoryNotFoundException("The folder of " + file + " does not exist.");
            var folder = WorkFolder(options.TempFolder);
            try
            {
                foreach (var image in document.Xml.Descendants(Odf.Draw + "image").Where(i => i.Element(Odf.Office + "binary-data") == null))
                    document.Warn("An image is missing from the saved file: " + (string)image.Attribute(Odf.XLink + "href"));
                var fodt = Path.Combine(folder, Path.GetFileNameWithoutExtension(target) + ".fodt");
                document.Xml.Save(fodt);
                var result = Aspose.LibreOffice.Convert(fodt, Filters[(int)options.SaveFormat], folder, null);
                if (result == null)
                    throw new InvalidOperationException("LibreOffice could not write " + file + ": " + Aspose.LibreOffice.LastErrors);
                if (options is HtmlSaveOptions html)
                    MoveImages(result, fodt, Path.GetDirectoryName(target), html);
                File.Copy(result, target, true);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static readonly Regex InlineTag = new Regex(@"^</?(a|b|i|u|s|em|strong|span|font|sup|sub|strike|code|tt|big|small)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// LibreOffice lays its HTML out in lines: a line break beside a block tag is dropped, one
        /// in text or beside an inline tag was a space. Text in pre stays as it is.
        /// </summary>
        private static string Unwrap(string html)
        {
            var parts = Regex.Split(html, @"(<pre\b.*?</pre>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            for (int i = 0; i < parts.Length; i += 2)
            {
                var part = parts[i];
                parts[i] = Regex.Replace(part, @"(\r?\n[ \t]*)+", match =>
                {
                    int end = match.Index + match.Length;
                    var before = match.Index > 0 && part[match.Index - 1] == '>' ? part.Substring(part.LastIndexOf('<', match.Index - 1)) : null;
                    var after = end < part.Length && part[end] == '<' ? part.Substring(end) : null;
                    bool block = (before != null && !InlineTag.IsMatch(before)) || (after != null && !InlineTag.IsMatch(after));
                    return block || match.Index == 0 || end == part.Length ? string.Empty : " ";
                });
            }
            return FontsAsSpans(string.Concat(parts));
        }

        private static readonly string[] FontSizes = { "8pt", "10pt", "12pt", "14pt", "18pt", "24pt", "36pt" };

        /// <summary>The HTML keeps its formatting in styled spans: each font element becomes one.</summary>
        private static string FontsAsSpans(string html)
        {
            html = Regex.Replace(html, @"<font\b([^>]*)>", match =>
            {
                var styles = Regex.Matches(match.Groups[1].Value, @"(\w+)\s*=\s*""([^""]*)""").Cast<Match>().Select(a =>
                {
                    var value = a.Groups[2].Value;
                    switch (a.Groups[1].Value.ToLowerInvariant())
                    {
                        case "face": return "font-family:" + value;
                        case "color": return "color:" + value;
                        case "size": return int.TryParse(value, out var size) && size >= 1 && size <= 7 ? "font-size:" + FontSizes[size - 1] : null;
                        case "style": return value.Trim().TrimEnd(';');
                        default: return null;
                    }
                }).Where(style => style != null);
                return "<span style=\"" + string.Join("; ", styles) + "\">";
            }, RegexOptions.IgnoreCase);
            return Regex.Replace(html, @"</font\s*>", "</span>", RegexOptions.IgnoreCase);
        }

        /// <summary>The HTML is written without a doctype; its images go where the options say.</summary>
        private static void MoveImages(string result, string fodt, string htmlFolder, HtmlSaveOptions options)
        {
            var imagesFolder = string.IsNullOrEmpty(options.ImagesFolder) ? htmlFolder : Path.GetFullPath(options.ImagesFolder);
            var text = Unwrap(Regex.Replace(File.ReadAllText(result), @"^\s*<!DOCTYPE[^>]*>\s*", string.Empty, RegexOptions.IgnoreCase));
            foreach (var image in Directory.GetFiles(Path.GetDirectoryName(result)).Where(f => f != result && f != fodt))
            {
                var name = Path.GetFileName(image);
                var moved = Path.Combine(imagesFolder, name);
                File.Copy(image, moved, true);
                // The callback is told only after the image has been copied, so it cannot change
                // where the image goes, unlike Aspose.Words, which calls it before writing and
                // lets it set the image's file name or stream.
                options.ImageSavingCallback?.ImageSaving(new ImageSavingArgs(moved));
                var relative = Uri.UnescapeDataString(new Uri(htmlFolder.TrimEnd('/') + "/").MakeRelativeUri(new Uri(moved)).ToString());
                text = text.Replace("\"" + name + "\"", "\"" + relative + "\"");
            }
            File.WriteAllText(result, text);
            // Called once, after the whole HTML is written, unlike Aspose.Words, which calls it
            // before each part is saved and lets it choose that part's file name or stream.
            options.DocumentPartSavingCallback?.DocumentPartSaving(new DocumentPartSavingArgs(result));
        }
    }

    /// <summary>Builds a document; it starts as a blank one.</summary>
    public class DocumentBuilder
    {
        public Document Document { get; } = new Document();

        /// <summary>
        /// Appends the source's text; its fonts and styles come along and replace any of the same
        /// name, so the text keeps the source's formatting.
        /// </summary>
        public void InsertDocument(Document source, ImportFormatMode importFormatMode)
        {
            // importFormatMode is ignored: the source's styles always replace same-named ones in
            // the target, and the text is appended at the end, unlike Aspose.Words, where
            // UseDestinationStyles keeps the target's styles and the text goes in at the builder's
            // cursor.
            var target = Document.Xml.Root;
            foreach (var part in new[] { "font-face-decls", "styles", "automatic-styles", "master-styles" })
            {
                var from = source.Xml.Root.Element(Odf.Office + part);
                var into = target.Element(Odf.Office + part);
                if (from == null || into == null)
                    continue;
                foreach (var element in from.Elements())
                {
                    var key = Key(element);
                    into.Elements().Where(e => Key(e) == key).Remove();
                    into.Add(new XElement(element));
                }
            }
            var text = target.Element(Odf.Office + "body").Element(Odf.Office + "text");
            foreach (var element in source.Xml.Root.Element(Odf.Office + "body").Element(Odf.Office + "text").Elements())
            {
                if (element.Name.Namespace == Odf.Text && element.Name.LocalName.EndsWith("-decls") && text.Element(element.Name) != null)
                    continue;
                text.Add(new XElement(element));
            }
        }

        private static string Key(XElement element) =>
            element.Name + "|" + (string)element.Attribute(Odf.Style + "name") + "|" + (string)element.Attribute(Odf.Style + "family");
    }
}
