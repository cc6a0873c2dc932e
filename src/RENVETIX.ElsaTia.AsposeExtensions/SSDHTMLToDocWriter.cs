using System;
using System.Text;
using Aspose.Words;
using Aspose.Words.Loading;
using System.IO;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Converts an HTML file into a Doc file
    /// </summary>
    public class SSDHTMLToDocWriter : RENVETIXWriter
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="callback">Reference to a callback interface implementation</param>
        public SSDHTMLToDocWriter(IConverterCallback callback)
            : base(callback)
        {
        }

        /// <summary>
        /// converts a HTML file into the format of the output file's extension, a docx file when
        /// the extension names no format
        /// </summary>
        /// <param name="htmlInFile">the input file, script: .htm .html urls, also .doc and .docx files to provide compatibility with WDW</param>
        /// <param name="docOutFile">the output file, discover at runtime: .pdf .doc .docx others that Aspose supports</param>
        /// <returns>if conversion was successful</returns>
        public bool convertHTMLtoDocx(String htmlInFile, String docOutFile) {

            bool success = false;

            //needed to pick up embedded files
            CallbackHandler ch = new CallbackHandler();
            if (CallbackReceiver != null) {
                ch.SetCallbackConverter( CallbackReceiver ); 
            } 

            // source document
            // NOTE for now we are reading the whole thing into memory .. seems weird 
            String tempString = File.ReadAllText(htmlInFile);
            // Removes every "-aw-import:ignore", with an optional following semicolon and in any
            // letter case, before loading. For example, style="-aw-import:ignore;color:red"
            // becomes style="color:red".
            System.Text.RegularExpressions.Regex awImportIgnore = 
            new System.Text.RegularExpressions.Regex("(-aw-import:ignore);?", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            String htmlString = awImportIgnore.Replace(tempString,"");
            // The cleaned text is re-encoded as UTF-8 without a byte order mark, whatever encoding
            // the file had.
            byte[] byteArr = UTF8Encoding.UTF8.GetBytes(htmlString);
            MemoryStream htmlStream = new MemoryStream(byteArr);

            HtmlLoadOptions hlo = new HtmlLoadOptions();
            // Relative links in the HTML resolve against the input file's folder.
            hlo.BaseUri = Path.GetDirectoryName(htmlInFile);
            hlo.ResourceLoadingCallback = ch;
            // Time limit in milliseconds for each external resource request.
            hlo.WebRequestTimeout       = 5000; // 5 sec 
            // Reading and loading sit outside the try below, so their exceptions reach the caller.
            Document sourceDoc = new Document(htmlStream, hlo);

            // for some reason does not work with simple html processing 
            DocumentBuilder builder = new DocumentBuilder();
            // The HTML document is inserted into a new blank document and keeps its own formatting
            // instead of taking the target's styles.
            builder.InsertDocument(sourceDoc, ImportFormatMode.KeepSourceFormatting);                
            Document doc = builder.Document;

                try {
                    // Save warnings also go to the handler.
                    doc.WarningCallback = ch;
                    SaveFormat format;
                    doc.Save(docOutFile, Enum.TryParse(Path.GetExtension(docOutFile).TrimStart('.'), true, out format) ? format : SaveFormat.Docx);
                    // success is set only here, so every catch path returns false.
                    success = true;
                }
                catch (OutOfMemoryException ex) {
                    String message = "out of memory error:" + docOutFile;
                    if (CallbackReceiver != null) {
                        CallbackReceiver.Exception(Exceptions.OUTOFMEMORY);
                    } else {
                        Logger.LogError(message);
                        Logger.LogError(ex.Message);
                    }
                    return false;
                }
                catch (System.IO.IOException ex) {
                    if (CallbackReceiver != null) {
                        CallbackReceiver.Exception(Exceptions.OUTFILE_CANNOT_BE_WRITTEN, ex.Message);
                    } else {
                        Logger.LogError(ex.Message);
                    }
                    return false;
                }
                catch (Exception ex) {
                    String message = "Unable to save document:" + docOutFile + " " + ex.Message;
                    if (CallbackReceiver != null){
                        CallbackReceiver.Exception(Exceptions.MODIFIED_FILE, message);
                    } else {
                        Logger.LogError(message);

                    }
                    return false;
                }

            // Progress, Url and Status(0) are reported only after a successful save.
            if (CallbackReceiver != null) {
                CallbackReceiver.Done(1);
            }

            // update callback 
            if (CallbackReceiver != null) {
                CallbackReceiver.Url(docOutFile);
            }

            // log 
            if (CallbackReceiver != null) {
                CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
            }

            return success;
           
         }


   }

    

}
