// Stand-in for Aspose.Words (see Document.cs): load and save options and their callbacks.
namespace Aspose.Words.Loading
{
    public class HtmlLoadOptions : LoadOptions
    {
        public HtmlLoadOptions() { LoadFormat = LoadFormat.Html; }
        /// <summary>Asked before each linked resource is loaded.</summary>
        public IResourceLoadingCallback ResourceLoadingCallback { get; set; }
        /// <summary>Milliseconds that a remote resource may take.</summary>
        public int WebRequestTimeout { get; set; } = 100000;
    }

    public enum ResourceLoadingAction { Default, Skip }

    public interface IResourceLoadingCallback
    {
        ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args);
    }

    public class ResourceLoadingArgs
    {
        internal ResourceLoadingArgs(string uri) { Uri = uri; }
        public string Uri { get; }
    }
}

namespace Aspose.Words.Saving
{
    public abstract class SaveOptions
    {
        public abstract SaveFormat SaveFormat { get; }
        /// <summary>Where the working files of a save go; the system's temp folder when null.</summary>
        public string TempFolder { get; set; }
        /// <summary>LibreOffice converts in its own process, so there is nothing here to change.</summary>
        public bool MemoryOptimization { get; set; }

        internal static SaveOptions CreateSaveOptions(SaveFormat saveFormat)
        {
            switch (saveFormat)
            {
                case SaveFormat.Pdf: return new PdfSaveOptions();
                case SaveFormat.Html: return new HtmlSaveOptions();
                case SaveFormat.Doc: return new DocSaveOptions(saveFormat);
                default: return new OoxmlSaveOptions(saveFormat);
            }
        }
    }

    public class PdfSaveOptions : SaveOptions
    {
        public override SaveFormat SaveFormat => SaveFormat.Pdf;
    }

    public class DocSaveOptions : SaveOptions
    {
        private readonly SaveFormat format;
        public DocSaveOptions(SaveFormat saveFormat) { format = saveFormat; }
        public override SaveFormat SaveFormat => format;
    }

    /// <summary>Docx, and through CreateSaveOptions the other formats that LibreOffice writes alike.</summary>
    public class OoxmlSaveOptions : SaveOptions
    {
        private readonly SaveFormat format;
        public OoxmlSaveOptions(SaveFormat saveFormat) { format = saveFormat; }
        public override SaveFormat SaveFormat => format;
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public override SaveFormat SaveFormat => SaveFormat.Html;
        /// <summary>Where the images go; the HTML file's folder when empty.</summary>
        public string ImagesFolder { get; set; }
        public IImageSavingCallback ImageSavingCallback { get; set; }
        public IDocumentPartSavingCallback DocumentPartSavingCallback { get; set; }
    }

    public interface IImageSavingCallback
    {
        void ImageSaving(ImageSavingArgs args);
    }

    public class ImageSavingArgs
    {
        internal ImageSavingArgs(string imageFileName) { ImageFileName = imageFileName; }
        public string ImageFileName { get; }
    }

    public interface IDocumentPartSavingCallback
    {
        void DocumentPartSaving(DocumentPartSavingArgs args);
    }

    public class DocumentPartSavingArgs
    {
        internal DocumentPartSavingArgs(string documentPartFileName) { DocumentPartFileName = documentPartFileName; }
        public string DocumentPartFileName { get; }
    }
}
