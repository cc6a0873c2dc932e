// Stand-in for Aspose.Words, written for this project from the way its code calls the library; it
// is not the vendor's library. A document is held as flat ODT (one .fodt XML file); LibreOffice
// Writer, run headless, makes it on load and converts it on save (FlatOdt.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;
using SaveOptions = Aspose.Words.Saving.SaveOptions;
using Aspose.Words.Settings;

namespace Aspose.Words
{
    /// <summary>The stand-in has no licensing: it reads no licence file and accepts none.</summary>
    public class License
    {
        public void SetLicense(string licenseName) { }
    }

    public static class BuildVersionInfo
    {
        /// <summary>The stand-in's own assembly version.</summary>
        public static string Version => typeof(BuildVersionInfo).Assembly.GetName().Version.ToString();
    }

    public class IncorrectPasswordException : Exception
    {
        public IncorrectPasswordException(string message) : base(message) { }
    }

    public class UnsupportedFileFormatException : Exception
    {
        public UnsupportedFileFormatException(string message) : base(message) { }
    }

    public class FileCorruptedException : Exception
    {
        public FileCorruptedException(string message) : base(message) { }
    }

    public enum SaveFormat { Doc, Docx, Odt, Pdf, Html }
    public enum LoadFormat { Auto, Html }
    public enum NodeType { Shape }
    public enum ImportFormatMode { KeepSourceFormatting }
    public enum PaperSize { A3, A4, A5, B4, B5, Executive, Legal, Letter, Custom }

    public interface IWarningCallback
    {
        void Warning(WarningInfo info);
    }

    public class WarningInfo
    {
        internal WarningInfo(string description) { Description = description; }
        public string Description { get; }
    }

    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; }
        public string Password { get; set; }
        public IWarningCallback WarningCallback { get; set; }
        /// <summary>What relative links resolve against; by default the loaded file's folder.</summary>
        public string BaseUri { get; set; }
    }

    public class Document
    {
        internal XDocument Xml;

        /// <summary>A blank document: one empty paragraph on an A4 page.</summary>
        public Document()
        {
            Xml = XDocument.Parse(FlatOdt.Blank);
        }

        public Document(string fileName, LoadOptions loadOptions)
        {
            FlatOdt.Load(this, fileName, loadOptions ?? new LoadOptions(), null);
        }

        /// <summary>The stream is read to its end; a file stream's folder is the default base.</summary>
        public Document(Stream stream, LoadOptions loadOptions)
        {
            loadOptions = loadOptions ?? new LoadOptions();
            var folder = FlatOdt.WorkFolder(null);
            try
            {
                var file = Path.Combine(folder, "source" + (loadOptions.LoadFormat == LoadFormat.Html || loadOptions is Loading.HtmlLoadOptions ? ".html" : ".bin"));
                using (var copy = File.Create(file))
                    stream.CopyTo(copy);
                var baseFolder = !string.IsNullOrEmpty(loadOptions.BaseUri) ? loadOptions.BaseUri : stream is FileStream fileStream ? Path.GetDirectoryName(Path.GetFullPath(fileStream.Name)) : Directory.GetCurrentDirectory();
                FlatOdt.Load(this, file, loadOptions, baseFolder);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        public IWarningCallback WarningCallback { get; set; }
        public ViewOptions ViewOptions => new ViewOptions(this);
        public Section FirstSection => new Section(this);

        /// <summary>Every image frame in the text, for NodeType.Shape.</summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            var body = Xml.Root.Element(Odf.Office + "body");
            var frames = isDeep ? body.Descendants(Odf.Draw + "frame") : body.Elements(Odf.Draw + "frame");
            return new NodeCollection(frames.Select(f => (Node)new Shape(f)).ToList());
        }

        public void Save(string fileName, SaveFormat saveFormat) => Save(fileName, SaveOptions.CreateSaveOptions(saveFormat));

        public void Save(string fileName, SaveOptions saveOptions) => FlatOdt.Save(this, fileName, saveOptions);

        /// <summary>Lays the pages out by rendering them; LibreOffice finds the fonts as it does.</summary>
        public void UpdatePageLayout()
        {
            var folder = FlatOdt.WorkFolder(null);
            try
            {
                FlatOdt.Save(this, Path.Combine(folder, "layout.pdf"), new PdfSaveOptions());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        internal void Warn(string description) => WarningCallback?.Warning(new WarningInfo(description));
    }

    public abstract class Node { }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> nodes;
        internal NodeCollection(List<Node> nodes) { this.nodes = nodes; }
        public IEnumerator<Node> GetEnumerator() => nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section
    {
        internal Section(Document document) { PageSetup = new PageSetup(document); }
        public PageSetup PageSetup { get; }
    }

    /// <summary>The page layout of the document's first master page; every length in points.</summary>
    public class PageSetup
    {
        private static readonly (PaperSize size, double width, double height)[] Sizes =
        {
            (PaperSize.A3, Millimetres(297), Millimetres(420)), (PaperSize.A4, Millimetres(210), Millimetres(297)),
            (PaperSize.A5, Millimetres(148), Millimetres(210)), (PaperSize.B4, Millimetres(250), Millimetres(353)),
            (PaperSize.B5, Millimetres(176), Millimetres(250)), (PaperSize.Executive, 522, 756),
            (PaperSize.Legal, 612, 1008), (PaperSize.Letter, 612, 792),
        };

        private readonly XElement properties;

        internal PageSetup(Document document) { properties = Odf.PageLayoutProperties(document.Xml); }

        private static double Millimetres(double mm) => mm * 72 / 25.4;

        public double TopMargin { get => Get("margin-top"); set => Set("margin-top", value); }
        public double BottomMargin { get => Get("margin-bottom"); set => Set("margin-bottom", value); }
        public double LeftMargin { get => Get("margin-left"); set => Set("margin-left", value); }
        public double RightMargin { get => Get("margin-right"); set => Set("margin-right", value); }
        public double PageWidth { get => Get("page-width"); set => Set("page-width", value); }
        public double PageHeight { get => Get("page-height"); set => Set("page-height", value); }

        /// <summary>Custom when the page matches none of the sizes; setting Custom keeps the page as it is.</summary>
        public PaperSize PaperSize
        {
            get
            {
                foreach (var known in Sizes)
                    if (Math.Abs(known.width - PageWidth) < 1 && Math.Abs(known.height - PageHeight) < 1)
                        return known.size;
                return PaperSize.Custom;
            }
            set
            {
                foreach (var known in Sizes.Where(s => s.size == value))
                {
                    PageWidth = known.width;
                    PageHeight = known.height;
                }
            }
        }

        private double Get(string name) => Odf.Points((string)properties.Attribute(Odf.Fo + name));
        private void Set(string name, double points) => properties.SetAttributeValue(Odf.Fo + name, Odf.Length(points));
    }
}

namespace Aspose.Words.Settings
{
    public enum ViewType { PageLayout, WebLayout }

    /// <summary>How the saved document opens: print layout, or the web layout (browse mode).</summary>
    public class ViewOptions
    {
        private readonly Document document;
        internal ViewOptions(Document document) { this.document = document; }

        public ViewType ViewType
        {
            get { return (string)Odf.BrowseMode(document.Xml) == "true" ? ViewType.WebLayout : ViewType.PageLayout; }
            set { Odf.BrowseMode(document.Xml).Value = value == ViewType.WebLayout ? "true" : "false"; }
        }
    }
}
