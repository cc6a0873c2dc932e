/*
 * Runs one import, export or document conversion per call by building a specific importer or
 * writer around the shared callback and, when the work completes, calling Finished for the source
 * file. The import methods and ConvertDocument write into a fresh GUID-named folder under the path
 * given to the constructor, which Execute sets to the output file name when one exists and
 * otherwise to the working directory. The callback is created lazily on first use unless _Callback
 * was assigned beforehand.
 */
using System;
using System.IO;
using System.Text;
using RENVETIX.ElsaTia.AsposeExtensions;

namespace RENVETIX
{
    public class Converter
    {
        /// <summary>
        /// Set directly by ArgumentParser.Execute so the converter reports through the parser's
        /// callback.
        /// </summary>
        internal ConverterCallback _Callback;
        private readonly string Identifier = Guid.NewGuid().ToString();
        private readonly string TempDir;
        private readonly string LogPath;
        private readonly string Application;
        private readonly string ApplicationVersion;

        /// <summary>
        /// Builds a new callback on every read; the Callback property caches the first one so all
        /// steps share it.
        /// </summary>
        private ConverterCallback DefaultConverterCallback
        {
            get { return new ConverterCallback(Identifier); }
        }

        /// <summary>
        /// Evaluated once per process: the assembly names of three converter types and two Aspose
        /// build versions, one per line.
        /// </summary>
        public static string VersionInfo { get; } = $"{typeof(HtmlConverter).Assembly.GetName()}\n" +
                                                    $"{typeof(RENVETIXExcelWriter).Assembly.GetName()}\n" +
                                                    $"{typeof(RENVETIXSurveyImporter).Assembly.GetName()}\n" +
                                                    $"aspose words version: {Aspose.Words.BuildVersionInfo.Version}\n" +
                                                    $"aspose imaging version: {Aspose.Imaging.BuildVersionInfo.FileVersion}";

        private ConverterCallback Callback
        {
            // Lazily assigns the default callback, so the converter always has one to report
            // through.
            get { return _Callback ?? (_Callback = DefaultConverterCallback); }
            set => _Callback = value;
        }

        public Converter(string tempDir, string logPath, string application, string applicationVersion)
        {
            TempDir = tempDir;
            LogPath = logPath;
            Application = application;
            ApplicationVersion = applicationVersion;
        }

        /// <summary>
        /// The string must be a numeric code page; a non-numeric value makes Convert.ToInt32 throw.
        /// "65001" yields UTF-8, and 2 selects Encoding.Default.
        /// </summary>
        private static Encoding EncodingFromString(string encodingString)
        {
            var codePage = Convert.ToInt32(encodingString);
            return codePage == 2 ? Encoding.Default : Encoding.GetEncoding(codePage);
        }

        /// <summary>
        /// A new uppercase GUID folder per call keeps outputs of separate runs apart;
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static string CreateOutdir(string tempDir)
        {
            var outDir = Path.Combine(tempDir, Guid.NewGuid().ToString().ToUpper());
            Directory.CreateDirectory(outDir);
            return outDir;
        }

        /// <summary>
        /// A directory gets a new GUID subfolder with an extensionless GUID file name inside it;
        /// any other path is returned as the target file. File.GetAttributes throws if the path
        /// does not exist.
        /// </summary>
        private static string ValidatedOutfileName(string tempDirOrOutfile)
        {
            string outfile;
            if (File.GetAttributes(tempDirOrOutfile).HasFlag(FileAttributes.Directory))
                outfile = Path.Combine(CreateOutdir(tempDirOrOutfile), Guid.NewGuid().ToString().ToUpper());
            else
                outfile = tempDirOrOutfile;
            return outfile;
        }

        public void ExportExcel(string sourceFile, string targetFile, int spreadSheetFormat, string separator = ";")
        {
            var writer = new RENVETIXExcelWriter(Callback);
            var spreadsheetformat = (SpreadSheetFormats)spreadSheetFormat;
            // Only the first character of the separator reaches the writer, and an empty string
            // would throw here.
            writer.ExportExcel(sourceFile, targetFile, spreadsheetformat, separator[0]);
            Callback.Finished(sourceFile);
        }
        public void ExportWord(string sourceFile, string targetFile, int documentFormat)
        {
            var writer = new RENVETIXWordWriter(Callback);
            var documentformat = (RENVETIXDocFormats)documentFormat;
            writer.ExportWord(sourceFile, targetFile, documentformat);
            Callback.Finished(sourceFile);
        }

        public void ConvertToWord(string sourceFile, string targetFile)
        {
            var renvetixHtmlToDocConverter = new SSDHTMLToDocWriter(Callback);
            renvetixHtmlToDocConverter.convertHTMLtoDocx(sourceFile, targetFile);
            Callback.Finished(sourceFile);
        }
        public void ImportCodebook(string sourceFile, string separator = ";")
        {
            var importer = new RENVETIXCodeBookImporter(Callback);
            var outDir = CreateOutdir(this.TempDir);
            // A failed import stops before the XML is written and before Finished is called.
            if (!importer.Import(sourceFile, outDir, separator[0]))
                return;
            importer.writeToXML();
            Callback.Finished(sourceFile);
        }

        public void ImportExcel(string sourceFile, string separator = ";")
        {
            var importer = new RENVETIXExcelImporter(Callback);
            var outDir = CreateOutdir(this.TempDir);
            importer.import(sourceFile, outDir, separator[0]);

            Callback.Finished(sourceFile);
        }

        public void ImportF4(string sourceFile)
        {
            var importer = new SSDF4Converter(Callback);
            var outFile = ValidatedOutfileName(TempDir);
            importer.Convert(sourceFile, outFile);
            Callback.Finished(sourceFile);
        }

        public void ImportSurvey(string sourceFile, string separator = ";", string encodingString = null, string password = null)
        {
            var importer = new RENVETIXSurveyImporter(Callback)
            {
                application = Application,
                applicationVersion = ApplicationVersion
            };
            if (encodingString != null)
            {
                var encoding = EncodingFromString(encodingString);
                importer.SetEncoding(encoding);
            }
            if (password != null)
                importer.Password = password;
            var outdir = CreateOutdir(this.TempDir);
            importer.Convert(sourceFile, outdir, separator[0]);
            Callback.Finished(sourceFile);
        }

        public void ImportDocumentGroups(string sourceFile, string separator = ";")
        {
            var importer = new RENVETIXDocumentGroupImporter(Callback);
            var outDir = CreateOutdir(this.TempDir);
            importer.Import(sourceFile, outDir, separator[0]);
            importer.writeToXML();
            Callback.Finished(sourceFile);
        }

        public void ConvertDocument(string sourceFile, string password = null)
        {
            var resultDir = CreateOutdir(TempDir);
            var outFile = Path.Combine(resultDir, Guid.NewGuid().ToString().ToUpper() + ".html");
            // The extension test is case-insensitive, so ".txt" and ".TXT" both take the
            // plain-text path.
            if (Path.GetExtension(sourceFile)?.ToUpper() == ".TXT")
            {
                var converter = new RENVETIXPureTextConverter(Callback);
                converter.application = Application;
                converter.applicationVersion = ApplicationVersion;
                converter.originalFile = sourceFile;
                converter.ParseText(sourceFile, outFile);
                converter.ProcessResult(outFile, resultDir);
                converter.RenameFile(outFile);
                Callback.Finished(sourceFile);
                return;
            }
            // A missing log path becomes an empty string before it reaches the HTML converter.
            var htmlConverter = new HtmlConverter(Callback)
            {
                application = Application,
                applicationVersion = ApplicationVersion,
                originalFile = sourceFile,
                Logpath = LogPath ?? string.Empty
            };
            if (password != null)
                htmlConverter.Password = password;
            // An empty source file skips real conversion and produces an empty result named after
            // the source. A failed conversion reports Finished and stops before post-processing.
            if (new FileInfo(sourceFile).Length == 0)
            {
                htmlConverter.setDocumentName(sourceFile);
                htmlConverter.SaveEmpty(outFile);
            }
            else if (!htmlConverter.Convert(sourceFile, outFile, TempDir, resultDir))
            {
                Callback.Finished(sourceFile);
                return;
            }
            // Post-processing runs on the HTML in the result folder before the file is renamed, so
            // RenameFile must come last.
            htmlConverter.ProcessResult(outFile, resultDir);
            htmlConverter.RenameFile(outFile);
            Callback.Finished(sourceFile);
        }

        /// <summary>
        /// Forces a page layout of an empty Aspose.Words document; any exception is logged and
        /// swallowed, so the process still exits normally.
        /// </summary>
        public static void BuildFontCache()
        {
            try
            {
                var doc = new Aspose.Words.Document();
                doc.UpdatePageLayout();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex + "\nException caught.");
            }
        }
    }
}
