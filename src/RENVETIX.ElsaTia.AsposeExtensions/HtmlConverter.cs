/*
 * Converts a word-processing document to HTML with Aspose.Words, first redrawing every embedded
 * image onto an opaque white 24-bit canvas. Convert drives the whole run: it loads the file,
 * passes each image shape through ConvertImage, saves HTML with a CallbackHandler wired to the
 * receiver, rewrites the output through CheckRaw and then reports counts through createFeedback.
 * Errors are not thrown out of Convert; they become Exceptions codes on CallbackReceiver, when one
 * is set, and the method returns false. exceptionMessage is shared state that createFeedback fills
 * and clears while building a report.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Aspose.Words;
using Aspose.Cells;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class HtmlConverter : GarsaNo
    {
        /// <summary>
        /// Collects the soft-failure text built by createFeedback; createFeedback clears it after
        /// sending its report.
        /// </summary>
        private StringBuilder exceptionMessage;

        public HtmlConverter() : base() {
            exceptionMessage = new StringBuilder();
        }
        public HtmlConverter(IConverterCallback callback) : base(callback) {
            exceptionMessage = new StringBuilder();
        }
        
        /// <summary>
        /// Converts infile to HTML at outfile, with its images written into outDir and working
        /// files in tempDir. Every image passes through ConvertImage first. Failures are reported to
        /// the callback and give false.
        /// </summary>
        public bool Convert(string infile, string outfile, string tempDir, string outDir)
        {
            try
            {
                // The password comes from the base class and is set before loading, so a protected
                // file either opens here or raises IncorrectPasswordException, which is caught
                // below.
                Aspose.Words.LoadOptions loadOptions = new Aspose.Words.LoadOptions();
                loadOptions.Password = Password;
                loadOptions.WarningCallback = new HandleDocumentsWarning();
                Aspose.Words.Document doc = new Aspose.Words.Document(infile, loadOptions);

                // An image that ConvertImage cannot redraw counts as missing and stays as it was.
                uint missingImages = 0;
                int imageAmount = 0;
                // The true argument searches the node tree at any depth, so image shapes nested
                // inside tables or groups are included, not only direct children.
                foreach (Aspose.Words.Drawing.Shape shape in doc.GetChildNodes(Aspose.Words.NodeType.Shape, true))
                {
                    if (!shape.HasImage)
                        continue;
                    imageAmount++;
                    // The using block owns the bitmap returned by ConvertImage and disposes it
                    // once SetImage has run; a null result leaves the shape's original image in
                    // place.
                    using (Bitmap converted = ConvertImage(shape.ImageData))
                    {
                        if (converted == null)
                            missingImages++;
                        else
                            shape.ImageData.SetImage(converted);
                    }
                }

                // One handler is registered for image saving, document-part saving and warnings,
                // and it is given CallbackReceiver before Save starts.
                CallbackHandler handler = new CallbackHandler();
                handler.SetCallbackConverter(CallbackReceiver);
                Aspose.Words.Saving.HtmlSaveOptions saveOptions = new Aspose.Words.Saving.HtmlSaveOptions();
                // Images go to outDir and working files to tempDir, while the HTML itself goes to
                // outfile.
                saveOptions.ImagesFolder = outDir;
                saveOptions.TempFolder = tempDir;
                saveOptions.ImageSavingCallback = handler;
                saveOptions.DocumentPartSavingCallback = handler;
                doc.WarningCallback = handler;
                doc.Save(outfile, saveOptions);

                // Must run after Save, because it reads and rewrites the finished HTML file.
                CheckRaw(outfile);
                // Only image losses are counted by this class, so the PDF, media and
                // wrongly-rendered counts are passed as zero.
                createFeedback(0, 0, missingImages, 0, imageAmount);
                return true;
            }
            catch (Aspose.Words.IncorrectPasswordException)
            {
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.PROTECTED);
            }
            catch (Aspose.Words.UnsupportedFileFormatException)
            {
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.UNKNOWNFORMAT);
            }
            catch (OutOfMemoryException)
            {
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.OUTOFMEMORY);
            }
            catch (Exception e)
            {
                // Only unexpected failures are written out together with the input file and output
                // folder before CANTPARSE is reported; the more specific catches above must stay
                // ahead of this one.
                Helper.WriteExceptionData(e, infile, outDir, Logpath);
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.CANTPARSE);
            }
            // Reached only through one of the catch blocks, since the success path returns true.
            return false;
        }

        /// <summary>
        /// Prepends an HTML5 doctype to the saved file and rewrites it as UTF-8, normalizing the
        /// text to form C first when it isn't already. Example: a file starting with "&lt;html&gt;"
        /// ends up starting "&lt;!DOCTYPE html&gt;\n&lt;html&gt;".
        /// </summary>
        private void CheckRaw(string outfile)
        {
            // sometimes it fails: System.ArgumentException (System.Text.NormalizationCheck)
            // therefore normalize first
            string content = File.ReadAllText(outfile, Encoding.Default);
            string res;
            if (!content.IsNormalized())
                res = "<!DOCTYPE html>\n" + content.Normalize();
            else
                res = "<!DOCTYPE html>\n" + content;
            File.WriteAllText(outfile, res, Encoding.UTF8);
        }




        /// <summary>
        /// Returns a new bitmap that the caller must dispose, or null with the error logged when
        /// anything fails; Convert counts null as a missing image.
        /// </summary>
        private Bitmap ConvertImage(Aspose.Words.Drawing.ImageData sourceImage)
        {
            try
            {
                Bitmap converted;
                Image aspyimage = sourceImage.ToImage();

                // Copying into a Bitmap gives a GDI+ image whose pixel size drives the canvas size
                // below.
                converted = new Bitmap(aspyimage);

                // The canvas is scaled by the image resolution against 96 dpi: 300 px at 192 dpi
                // gives 600 px. The whole picture is drawn over the canvas.
                Bitmap finalImage = new Bitmap(
                    (int)(converted.Width * sourceImage.ImageSize.HorizontalResolution / 96),
                    (int)(converted.Height * sourceImage.ImageSize.VerticalResolution / 96),
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // The canvas is marked as 96 dpi whatever resolution the source carried.
                finalImage.SetResolution(96, 96);

                using (Graphics gfx = Graphics.FromImage(finalImage))
                {
                    gfx.CompositingQuality = CompositingQuality.HighQuality;
                    // Clearing to white first means transparent areas of the source end up white,
                    // since the 24-bit canvas has no alpha channel.
                    gfx.Clear(System.Drawing.Color.White);
                    Rectangle finalImageFrame = new Rectangle(0, 0, finalImage.Width, finalImage.Height);
                    gfx.DrawImage(converted, finalImageFrame);
                    // Both intermediate images are released here; only finalImage leaves the
                    // method.
                    converted.Dispose();
                    aspyimage.Dispose();
                    return finalImage;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("cant convert " + e.Message);
                return null;
            }
        }




        /// <summary>
        /// Sends Done(1) first, then ALLIMAGES when every image was lost, otherwise one SOMEIMAGES
        /// message listing the losses. Example: missingImages 2 of imageAmount 5 with the other
        /// counts zero gives "Couldn't convert 2 images"; with missingMedia 1 as well it gives
        /// "Couldn't convert 1 media elements + 2 images". Nothing is sent when there is no
        /// receiver.
        /// </summary>
        private void createFeedback(uint missingPDFs, uint missingMedia, uint missingImages, uint possibleWrongImages, int imageAmount)
        { 
            if (CallbackReceiver != null) {
                // aspose might call callback.Done()  ... always send
                CallbackReceiver.Done(1); 

                // if we lost everything, tell, that's worth an exception
                if (imageAmount > 0 && missingImages >= imageAmount) {
                    CallbackReceiver.Exception(Exceptions.ALLIMAGES);
                    return;
                }

                // if we lost some images/mp3s/pdfs, open a "soft" exception
                if (missingPDFs > 0) {
                    exceptionMessage.Append(missingPDFs);
                    exceptionMessage.Append(" PDFs");
                }
                
                if (missingMedia > 0) {
                    if (exceptionMessage.Length > 0)
                        exceptionMessage.Append(" + ");                                 
                    exceptionMessage.Append(missingMedia);
                    exceptionMessage.Append(" media elements");
                }

                if (missingImages > 0)
                {
                    if (exceptionMessage.Length > 0)
                        exceptionMessage.Append(" + ");
                    exceptionMessage.Append(missingImages);
                    exceptionMessage.Append(" images");
                }

                // The prefix is inserted only after the lost-item parts are joined, so
                // possibleWrongImages on its own gives a message without it, such as " possibly
                // wrong rendered images:3".
                if (exceptionMessage.Length > 0)
                    exceptionMessage.Insert(0, "Couldn't convert ");

                if (possibleWrongImages > 0) {
                    exceptionMessage.Append(" possibly wrong rendered images:");
                    exceptionMessage.Append(possibleWrongImages);                  
                }
                    
                if (exceptionMessage.Length > 0)
                    CallbackReceiver.Exception(Exceptions.SOMEIMAGES, exceptionMessage.ToString());
                        

                exceptionMessage.Clear();               
            }
        }



        /// <summary>
        /// Creates an empty Aspose.Words document and lays out its pages, keeping nothing
        /// afterwards.
        /// </summary>
        public void buildfontcache()
        {
            Aspose.Words.Document aspywordsdoc = new Aspose.Words.Document();
            aspywordsdoc.UpdatePageLayout();
            
        }

    }
}
