/*
 * Loads an HTML file into an Aspose.Words document, sets the first section's paper size and
 * margins from the default printer, and saves the result in the format chosen by
 * RENVETIXDocFormats. When a CallbackReceiver is set, progress is reported in two steps: one after
 * loading and one after saving, followed by Url and Status. Load, save and printer failures are
 * reported through the callback or written to the logger or console, and the method returns
 * without rethrowing.
 */
using Aspose.Words;
using Aspose.Words.Fonts;
using Aspose.Words.Saving;
using Aspose.Words.Settings;
using System;
using System.Xml.XPath;
using System.IO;
using System.Drawing.Printing;
using System.Globalization;
using PaperSize = Aspose.Words.PaperSize;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Converts a given HTML file to a specified document type
    /// </summary>
    public class RENVETIXWordWriter : RENVETIXWriter {

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="callback">Reference to a callback interface implementation</param>
        public RENVETIXWordWriter(IConverterCallback callback)
            : base(callback)
        {
        }

       /// <summary>
       /// Export HTML to some document type
       /// </summary>
       /// <param name="infile">HTML input filename</param>
       /// <param name="outfile">Output filename</param>
       /// <param name="type">The chosen output format. Can be one of the following: 
       /// REPORTDOCX, REPORTDOC, REPORTPDF, REPORTOPENOFFICE,REPORTHTML
       /// </param>
       public void ExportWord(String infile , String outfile , RENVETIXDocFormats type){
            // provide total progress amount for UI progress bar 
            if (CallbackReceiver != null){
                // Two steps, matching the two Done(1) calls after loading and after saving.
                CallbackReceiver.SetMaxProgress(2);
            }

            // Catches anything not handled inside, such as File.OpenRead failing for a missing or
            // locked input file, and reports Status(1).
            try
            {
                // try to open file and create Document, if we fail, then abort for that file 
                Stream filestream = File.OpenRead(infile);
                LoadOptions loadOptions = new LoadOptions();
                // Forces HTML parsing whatever the input file's extension.
                loadOptions.LoadFormat = LoadFormat.Html;
                Aspose.Words.Document doc = null;
                try
                {
                    doc = new Aspose.Words.Document(filestream, loadOptions);
                }
                catch (Exception ex){
                    // On a load failure the stream is closed and the method returns before any
                    // Done call, so the progress bar never advances.
                    String message = "Unable to read document:" + infile;
                    if (CallbackReceiver != null)
                    {
                        CallbackReceiver.Exception(Exceptions.MODIFIED_FILE, message);
                    }
                    else
                    {
                        Logger.LogError(message);
                        Logger.LogError(ex.Message);
                    }
                    filestream.Close();
                    return;
                }

                if (CallbackReceiver != null)
                {
                    CallbackReceiver.Done(1);
                }

                filestream.Close();

                // Only the first section's page setup is changed; any further sections keep their
                // imported settings.
                Section section = doc.FirstSection;
                if (section != null) {
                    PageSetup ps = section.PageSetup;
                    // These margins remain only if the printer lookup throws
                    // InvalidPrinterException; a successful lookup overwrites all four below.
                    ps.TopMargin    = 56.6929134;
                    ps.BottomMargin = 56.6929134;
                    ps.LeftMargin   = 56.6929134;
                    ps.RightMargin  = 56.6929134;

                    // default to A4
                    ps.PaperSize = PaperSize.A4;

                    // PrintDocument is used only to read the default printer's settings and is
                    // disposed by the using block.
                    using (PrintDocument pd = new PrintDocument())
                    {
                        PrinterSettings settings = pd.PrinterSettings;
                        PageSettings pageSettings = new PageSettings(settings);

                        try
                        {
                            // Paper names are compared exactly and case-sensitively; any name not
                            // listed falls through to a custom size.
                            if(pageSettings.PaperSize.PaperName.Equals("A3")){
                                ps.PaperSize = PaperSize.A3;
                            } else if (pageSettings.PaperSize.PaperName.Equals("A4")){
                                ps.PaperSize = PaperSize.A4;
                            } else if (pageSettings.PaperSize.PaperName.Equals("A5")){
                                ps.PaperSize = PaperSize.A5;
                            } else if (pageSettings.PaperSize.PaperName.Equals("B4")){
                                ps.PaperSize = PaperSize.B4;
                            } else if (pageSettings.PaperSize.PaperName.Equals("B5")){
                                ps.PaperSize = PaperSize.B5;
                            } else if (pageSettings.PaperSize.PaperName.Equals("Executive")){
                                ps.PaperSize = PaperSize.Executive;
                            } else if (pageSettings.PaperSize.PaperName.Equals("Legal")){
                                ps.PaperSize = PaperSize.Legal;
                            } else if (pageSettings.PaperSize.PaperName.Equals("Letter")){
                                ps.PaperSize = PaperSize.Letter;
                            } else {
                                ps.PaperSize = PaperSize.Custom;
                                // System.Drawing.Printing gives sizes in hundredths of an inch:
                                // dividing by 100 gives inches and multiplying by 72 gives points.
                                // A width of 827 becomes 8.27 in, or 595.44 pt.
                                ps.PageWidth  = (pageSettings.PaperSize.Width  / 100.0) * 72.0;
                                ps.PageHeight = (pageSettings.PaperSize.Height / 100.0) * 72.0;
                            }

                            // The same conversion applies to the margins, so a margin of 100
                            // becomes 72 pt.
                            ps.TopMargin    = (pageSettings.Margins.Top    / 100.0) * 72.0;
                            ps.BottomMargin = (pageSettings.Margins.Bottom / 100.0) * 72.0;
                            ps.LeftMargin   = (pageSettings.Margins.Left   / 100.0) * 72.0;
                            ps.RightMargin  = (pageSettings.Margins.Right  / 100.0) * 72.0;

                        }
                        catch (InvalidPrinterException e)
                        {

                            // basic handling of USA vs. other 
                            RegionInfo region = RegionInfo.CurrentRegion;
                            // Letter is used for these three regions and A4 for all others; the
                            // margins keep the defaults set above.
                            if (region.EnglishName.Equals("United States") || region.EnglishName.Equals("Canada") || region.EnglishName.Equals("Mexico"))
                            {
                                ps.PaperSize = PaperSize.Letter;
                            }
                            else
                            {
                                ps.PaperSize = PaperSize.A4;
                            }

                            // This case goes only to the console and is never passed to the
                            // callback.
                            Console.WriteLine(e.Message);
                        }
                    }

                }
                

                try
                {
                    if (type == RENVETIXDocFormats.REPORTPDF) {
                        FontSettings fontSettings = new FontSettings();
                        fontSettings.SetFontsFolder("/Library/Fonts/", false);
                        fontSettings.DefaultFontName = "Helvetica";

                        PdfSaveOptions pdfso = new PdfSaveOptions();
                        // MemoryOptimization is set on every options-based save here; the ODT
                        // branch saves without options.
                        pdfso.MemoryOptimization = true;
                        doc.Save(outfile, pdfso);
                    } else if (type == RENVETIXDocFormats.REPORTHTML) {
                        HtmlSaveOptions hso = new HtmlSaveOptions();
                        hso.MemoryOptimization = true;
                        doc.Save(outfile, hso);
                    } else if (type == RENVETIXDocFormats.REPORTOPENOFFICE) {
                         doc.Save(outfile, SaveFormat.Odt);
                    } else if (type == RENVETIXDocFormats.REPORTDOCX) {
                         OoxmlSaveOptions docXTemplate = new OoxmlSaveOptions(SaveFormat.Docx);
                         docXTemplate.MemoryOptimization = true;
                         // The DOCX and DOC saves are given the system temp folder to use.
                         docXTemplate.TempFolder         = Path.GetTempPath();
                         // Stores the page layout view in the output file so it opens in that
                         // view.
                         doc.ViewOptions.ViewType        = ViewType.PageLayout;
                         doc.Save(outfile, docXTemplate);
                    } else {
                        // Covers REPORTDOC and any other enum value, saving as legacy .doc.
                        DocSaveOptions docTemplate = new DocSaveOptions(SaveFormat.Doc);
                        docTemplate.MemoryOptimization = true;
                        docTemplate.TempFolder         = Path.GetTempPath();
                        doc.ViewOptions.ViewType       = ViewType.PageLayout; 
                        doc.Save(outfile, docTemplate);
                    }
                }
                catch (OutOfMemoryException ex) {
                    String message = "out of memory error:" + outfile;
                    if (CallbackReceiver != null) { 
                        // The out-of-memory case reports only the code, with no message text.
                        CallbackReceiver.Exception(Exceptions.OUTOFMEMORY);
                    } else {
                        Console.WriteLine(message);
                        Console.WriteLine(ex.Message);
                    }
                    return;
                }
                catch (System.IO.IOException ex) {
                    if (CallbackReceiver != null) {
                        CallbackReceiver.Exception(Exceptions.OUTFILE_CANNOT_BE_WRITTEN,ex.Message);
                    } else {
                        Console.WriteLine(ex.Message);
                    }
                    return;
                }
                catch (Exception ex) {
                    String message = "Unable to save document:" + outfile;
                    if (CallbackReceiver != null) {
                        CallbackReceiver.Exception(Exceptions.MODIFIED_FILE,message);
                    } else {
                        Console.WriteLine(message);
                        Console.WriteLine(ex.Message);
                    }
                    return;
                }

                // The second Done(1) completes the two-step progress set at the start.
                if (CallbackReceiver != null) {
                    CallbackReceiver.Done(1);  
                }

                if (CallbackReceiver != null) {
                    // The output path is reported only after a successful save.
                    CallbackReceiver.Url(outfile);
                }

                if (CallbackReceiver != null) {
                    CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
                }
            }
            catch (Exception ex)
            {
                // The Status code here is 1, not ReturnCodes.COMPLETED.
                Console.WriteLine("exceptionInfo: couldn't open xml file:");
                Console.WriteLine("exception message " + ex.Message);
                if (CallbackReceiver != null)
                    CallbackReceiver.Status(1);
            }
                  
        }
        
    }
}
