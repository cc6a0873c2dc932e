/*
 * Turns the command-line arguments into one command and runs it. Parse reads the source file, a
 * working directory and key=value options into an ArgumentParser. Execute then dispatches on the
 * collected command and export format to a matching Converter method. ConverterCallback receives
 * the converter's progress, results, warnings and errors, keeps the latest values, and prints them
 * as timestamped console lines when the global Logger verbosity is high enough. Parse must run
 * before Execute, because Execute relies on the fields Parse sets, and a null from Parse means
 * nothing should run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENVETIX.ElsaTia.AsposeExtensions;

namespace RENVETIX
{
    /// <summary>
    /// Holds one parsed invocation; every field keeps its default until Parse assigns it, and
    /// Execute reads them without further validation.
    /// </summary>
    internal class ArgumentParser
    {
        private string Command;
        /// <summary>
        /// Overwritten by the survey, import and delimiter options, each taking only the first
        /// character of its value, so ';' survives only when none of them carries a value.
        /// </summary>
        private char Separator = DefaultSeparator;
        private SpreadSheetFormats SpreadSheetFormat = SpreadSheetFormats.EXCEL;
        private const char DefaultSeparator = ';';
        private RENVETIXExportFormats ExportFormat;
        private RENVETIXDocFormats DocumentFormat;
        private string LogPath;
        private string Password;
        private string Application;
        private string ApplicationVersion;
        /// <summary>
        /// Falls back to the system temp path only when no working directory was assigned, for
        /// instance when Execute runs on an instance Parse did not fill.
        /// </summary>
        private string TempDir => _TempDir ?? Path.GetTempPath();
        /// <summary>
        /// Becomes the Converter's working path: an output file name from a write, export or
        /// converthtmlto option takes precedence over the working directory.
        /// </summary>
        private string TempDirOrOutFileName => OutFileName ?? TempDir;

        private string SourceFile;
        private string _TempDir;
        private string OutFileName;

        private string EncodingString;

        private readonly ConverterCallback Callback;

        public ArgumentParser(ConverterCallback converterCallback = null)
        {
            // Without a supplied callback a console callback is used; passing a prepared
            // ArgumentParser to Parse is the way to route output elsewhere.
            Callback = converterCallback ?? new ConverterCallback("Commandline", RENVETIXVerbosityLevel.TOTAL);
        }

        /// <summary>
        /// Expects the arguments in the order: source file or flag, working directory, then any
        /// number of key=value options; any missing required position makes the result null.
        /// </summary>
        public static ArgumentParser Parse(IEnumerable<string> arguments, ArgumentParser result = null)
        {
            var enumerator = arguments.GetEnumerator();
            if (!enumerator.MoveNext())
                return null;
            if (result == null)
                result = new ArgumentParser();
            var path = enumerator.Current;
            // The flag check is case-insensitive, so "-ShowVersion" matches too, and the remaining
            // arguments are not read at all.
            if (path.ToLower() == "-showversion")
            {
                result.Command = "showversion";
                return result;
            }
            if (path.ToLower() == "-buildfontcache")
            {
                result.Command = "buildfontcache";
                return result;
            }
            // The source file is checked before anything else is parsed, so a missing file stops
            // parsing with a console message and a null result.
            if (File.Exists(path))
                result.SourceFile = path;
            else
            {
                Console.WriteLine($"File does not exist: '{path}'");
                return null;
            }
            // The working directory is required but not checked here; it is only used later when
            // Converter creates folders inside it.
            if (!enumerator.MoveNext())
                return null;
            result._TempDir = enumerator.Current;
            // Options are applied in order and later ones overwrite earlier ones, so "survey=,
            // delimiter=|" leaves '|' as the separator, and two write options keep only the last
            // file name and format.
            while (enumerator.MoveNext())
            {
                // Only the first '=' splits, so a value may contain '=' itself. Split never
                // returns an empty array, so the Length check never skips.
                var section = enumerator.Current.Split(new[] { '=' }, 2);
                if (section.Length == 0)
                    continue;
                var key = section[0].ToLower();
                string value = null;
                if (section.Length > 1)
                {
                    // Every single quote is removed, not only surrounding ones: "'a b'" becomes a
                    // b, and a path containing an apostrophe loses it.
                    value = section[1].Replace("'", string.Empty);
                }
                // Only the key is lowered; values keep their case, which matters for passwords and
                // file names.
                switch (key)
                {
                    case "survey":
                        result.ExportFormat = RENVETIXExportFormats.SURVEY;
                        // Only the first character of the value becomes the separator. An empty
                        // value such as "survey=" keeps the default separator.
                        result.Separator = string.IsNullOrEmpty(value) ? DefaultSeparator : value[0];
                        result.Command = "convert";
                        break;
                    case "importcodebook":
                        result.ExportFormat = RENVETIXExportFormats.CODEBOOK;
                        result.Separator = string.IsNullOrEmpty(value) ? DefaultSeparator : value[0];
                        result.Command = "convert";
                        break;
                    case "importdocumentgroups":
                        result.ExportFormat = RENVETIXExportFormats.DOCUMENTGROUPS;
                        result.Separator = string.IsNullOrEmpty(value) ? DefaultSeparator : value[0];
                        result.Command = "convert";
                        break;
                    case "importexcel":
                        result.ExportFormat = RENVETIXExportFormats.EXCELIMPORT;
                        result.Separator = string.IsNullOrEmpty(value) ? DefaultSeparator : value[0];
                        result.Command = "convert";
                        break;
                    case "logpath":
                        result.LogPath = value;
                        break;
                    case "password":
                        result.Password = value;
                        break;
                    case "application":
                        result.Application = value;
                        break;
                    case "applicationversion":
                        result.ApplicationVersion = value;
                        break;
                    // Changes only the separator and selects no command, so it cannot make a run
                    // convert on its own.
                    case "delimiter":
                        result.Separator = string.IsNullOrEmpty(value) ? DefaultSeparator : value[0];
                        break;
                    case "encoding":
                        result.EncodingString = value;
                        break;
                    case "writeexcel":
                        // The value is URL-decoded after quote removal: "out%20file.csv" becomes
                        // "out file.csv", and a literal '+' turns into a space.
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTEXCEL;
                        result.SpreadSheetFormat = SpreadSheetFormats.EXCEL;
                        result.Command = "convert";
                        break;
                    case "writeexcelxml":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTEXCEL;
                        result.SpreadSheetFormat = SpreadSheetFormats.EXCELXML;
                        result.Command = "convert";
                        break;
                    case "writeopenoffice":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTEXCEL;
                        result.SpreadSheetFormat = SpreadSheetFormats.OPENOFFICE;
                        result.Command = "convert";
                        break;
                    case "writecsv":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTEXCEL;
                        result.SpreadSheetFormat = SpreadSheetFormats.CSV;
                        result.Command = "convert";
                        break;
                    case "exportdoc":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTWORD;
                        result.DocumentFormat = RENVETIXDocFormats.REPORTDOC;
                        result.Command = "convert";
                        break;
                    case "exportdocx":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTWORD;
                        result.DocumentFormat = RENVETIXDocFormats.REPORTDOCX;
                        result.Command = "convert";
                        break;
                    case "exporthtml":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTWORD;
                        result.DocumentFormat = RENVETIXDocFormats.REPORTHTML;
                        result.Command = "convert";
                        break;
                    case "exportopenoffice":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTWORD;
                        result.DocumentFormat = RENVETIXDocFormats.REPORTOPENOFFICE;
                        result.Command = "convert";
                        break;
                    case "exportpdf":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.REPORTWORD;
                        result.DocumentFormat = RENVETIXDocFormats.REPORTPDF;
                        result.Command = "convert";
                        break;
                    case "converthtmlto":
                        result.OutFileName = System.Web.HttpUtility.UrlDecode(value);
                        result.ExportFormat = RENVETIXExportFormats.DOCXEXPORT;
                        result.Command = "convert";
                        break;
                    // Takes no value and sets no output file, so the F4 import works inside the
                    // working directory.
                    case "adocf4":
                        result.ExportFormat = RENVETIXExportFormats.F4;
                        result.Command = "convert";
                        break;
                    // EPUB has no entry in Execute's dispatch table, so this option ends in
                    // Converter.ConvertDocument.
                    case "epub":
                        result.ExportFormat = RENVETIXExportFormats.EPUB;
                        result.Command = "convert";
                        break;
                    
                    // Unknown keys are reported and skipped; parsing continues with the next
                    // argument.
                    default:
                        Console.WriteLine($"Ignoring unknown parameter '{key}' from {path}");
                        break;
                }
            }
            // SourceFile is always set by this point, so a run without a recognised command
            // becomes a plain conversion with the default export format, Excel spreadsheet and DOC
            // document settings.
            if (result.Command == null && result.SourceFile != null)
            {
                result.ExportFormat = default(RENVETIXExportFormats);
                result.SpreadSheetFormat = SpreadSheetFormats.EXCEL;
                result.DocumentFormat = RENVETIXDocFormats.REPORTDOC;
                result.Command = "convert";
            }
            // A null here tells Main to skip Execute.
            return result.Command == null ? null : result;
        }

        /// <summary>
        /// The two flag commands return before a Converter is built, so they neither need a working
        /// directory nor print anything beyond their own work.
        /// </summary>
        public void Execute()
        {
            switch (Command)
            {
                case "showversion":
                {
                    LogVersion();
                    return;
                }
                case "buildfontcache":
                {
                    Converter.BuildFontCache();
                    return;
                }
            }
            // The parser's callback is handed to the converter, so conversion events and the
            // version line share one output channel.
            var converter = new Converter(TempDirOrOutFileName, LogPath, Application, ApplicationVersion)
            {
                _Callback = Callback
            };

            // The char becomes a one-character string because the Converter methods take strings;
            // each of them reads back only index 0.
            var separator = $"{Separator}";
            // Only these eight formats have dedicated handlers; any other format, including EPUB
            // and the default value, goes to ConvertDocument.
            var convertChain = new Dictionary<RENVETIXExportFormats, Action>
            {
                { RENVETIXExportFormats.SURVEY, () => converter.ImportSurvey(SourceFile, separator, EncodingString, Password) },
                { RENVETIXExportFormats.CODEBOOK, () => converter.ImportCodebook(SourceFile, separator) },
                { RENVETIXExportFormats.EXCELIMPORT, () => converter.ImportExcel(SourceFile, separator) },
                { RENVETIXExportFormats.REPORTEXCEL, () => converter.ExportExcel(SourceFile, OutFileName, (int) SpreadSheetFormat, separator) },
                { RENVETIXExportFormats.F4, () => converter.ImportF4(SourceFile) },
                { RENVETIXExportFormats.REPORTWORD, () => converter.ExportWord(SourceFile, OutFileName, (int) DocumentFormat) },
                { RENVETIXExportFormats.DOCXEXPORT, () => converter.ConvertToWord(SourceFile, OutFileName)},
                { RENVETIXExportFormats.DOCUMENTGROUPS, () => converter.ImportDocumentGroups(SourceFile, separator) },
            };

            // Version information is printed before every conversion, ahead of any progress or
            // error lines.
            LogVersion();
            if (convertChain.ContainsKey(ExportFormat))
                convertChain[ExportFormat]();
            else
                converter.ConvertDocument(SourceFile, Password);
        }
        
        private void LogVersion()
        {
            Callback.Output(Converter.VersionInfo);
        }
    }

    /// <summary>
    /// Records what the converter reports and echoes each event to the console.
    /// </summary>
    internal class ConverterCallback : IConverterCallback
    {
        protected readonly string Identifier;
        public int MaxFilesToProcess;
        public int FilesProcessed;
        public int StatusCode { get; private set; }
        public string TargetFilePath { get; private set; }
        public List<string> AdditionalFiles { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        public int ExceptionCode { get; private set; }

        public string ExceptionInfo { get; private set; }


        /// <summary>
        /// Only the identifier is stored.
        /// </summary>
        public ConverterCallback(string identifier, RENVETIXVerbosityLevel verbosityLevel = RENVETIXVerbosityLevel.TOTAL)
        {
            Identifier = identifier;
        }

        public void Exception(Exceptions converterException)
        {
            ExceptionCode = (int) converterException;
            // The check reads the process-wide Logger.VerbosityLevel, not a per-callback setting:
            // exceptions print above SILENT, while the other events need more than ERROR.
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.SILENT)
                Output($"exception:{ExceptionCode}");
        }

        /// <summary>
        /// Overwrites both code and text, so after several calls only the last exception is kept.
        /// </summary>
        public void Exception(Exceptions converterException, string info)
        {
            ExceptionCode = (int) converterException;
            ExceptionInfo = info;
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.SILENT)
                Output($"exceptionInfo:{ExceptionInfo}");
        }

        /// <summary>
        /// The last reported target path wins.
        /// </summary>
        public void Url(string urlstring)
        {
            TargetFilePath = urlstring;
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"url:{urlstring}");
        }
        public void Status(int status)
        {
            StatusCode = status;
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"return:{StatusCode}");
        }

        public void Warning(string warning)
        {
            Warnings.Add(warning);
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"warning:{warning}");
        }

        public void Image(string image)
        {
            AdditionalFiles.Add(image);
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"image:{image}");
        }

        /// <summary>
        /// Stores the total that the done events count towards.
        /// </summary>
        public virtual void SetMaxProgress(int max)
        {
            MaxFilesToProcess = max;
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"max:{MaxFilesToProcess}");
        }

        /// <summary>
        /// FilesProcessed counts calls, one per event, whatever the argument; the argument itself
        /// is only printed.
        /// </summary>
        public virtual void Done(int done)
        {
            FilesProcessed++;
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
                Output($"done:{done}");
        }

        /// <summary>
        /// Each line starts with '∞' and an invariant-culture timestamp, so the format does not
        /// depend on the machine's locale.
        /// </summary>
        public virtual void Output(string message)
        {
            if (Logger.VerbosityLevel > RENVETIXVerbosityLevel.SILENT)
                Console.WriteLine($"∞{DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture)} {message}");
        }

        /// <summary>
        /// Does nothing here; being virtual, it lets a subclass react once a source file has been
        /// handled.
        /// </summary>
        public virtual void Finished(string sourceFilePath)
        {
        }
    }
}
