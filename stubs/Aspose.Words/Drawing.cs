// Stand-in for Aspose.Words (see Document.cs): images in the document, and the font folders.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Aspose.Words.Drawing
{
    /// <summary>A frame of the document; it has an image when an embedded picture is in it.</summary>
    public class Shape : Node
    {
        private readonly XElement frame;
        internal Shape(XElement frame) { this.frame = frame; }

        private XElement Data => frame.Element(Odf.Draw + "image")?.Element(Odf.Office + "binary-data");
        /// <summary>
        /// In this stub only an embedded picture counts, unlike Aspose.Words, where HasImage is
        /// also true for a shape that links its image.
        /// </summary>
        public bool HasImage => Data != null;
        public ImageData ImageData => new ImageData(Data);
    }

    public class ImageData
    {
        private readonly XElement data;
        internal ImageData(XElement data) { this.data = data; }

        public Image ToImage() => Image.FromStream(new MemoryStream(Convert.FromBase64String(data.Value)));

        public ImageSize ImageSize
        {
            get
            {
                using (var image = ToImage())
                    return new ImageSize(image.HorizontalResolution, image.VerticalResolution);
            }
        }

        /// <summary>The image, as PNG, takes the place of the one there.</summary>
        public void SetImage(Image image)
        {
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                data.Value = Convert.ToBase64String(png.ToArray());
            }
        }
    }

    public class ImageSize
    {
        internal ImageSize(double horizontalResolution, double verticalResolution)
        {
            HorizontalResolution = horizontalResolution;
            VerticalResolution = verticalResolution;
        }

        public double HorizontalResolution { get; }
        public double VerticalResolution { get; }
    }
}

namespace Aspose.Words.Fonts
{
    public enum FontSourceType { FontsFolder }

    public abstract class FontSourceBase
    {
        public abstract FontSourceType Type { get; }
    }

    public class FolderFontSource : FontSourceBase
    {
        public FolderFontSource(string folderPath, bool scanSubfolders)
        {
            FolderPath = folderPath;
            ScanSubfolders = scanSubfolders;
        }

        public override FontSourceType Type => FontSourceType.FontsFolder;
        public string FolderPath { get; }
        public bool ScanSubfolders { get; }
    }

    public class FontSettings
    {
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// By default this stub lists a FolderFontSource for each of these folders that exists,
        /// unlike Aspose.Words, whose default is a single source for the system fonts.
        /// </summary>
        private List<FontSourceBase> sources = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Home, ".fonts"), Path.Combine(Home, ".local/share/fonts"), "/Library/Fonts", "/System/Library/Fonts" }
            .Where(Directory.Exists).Select(f => (FontSourceBase)new FolderFontSource(f, true)).ToList();

        public string DefaultFontName { get; set; } = "Liberation Serif";

        /// <summary>The machine's font folders, unless SetFontsFolder chose one.</summary>
        public FontSourceBase[] GetFontsSources() => sources.ToArray();

        public void SetFontsFolder(string fontFolder, bool recursive)
        {
            sources = new List<FontSourceBase> { new FolderFontSource(fontFolder, recursive) };
        }
    }
}
