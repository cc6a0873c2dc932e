/*
 * Lists the error kinds and return codes that converters report, and declares IConverterCallback,
 * through which they send errors, progress, output locations and status. In the importer, Done
 * adds progress units, Url passes the written output path, and Status receives a ReturnCodes value
 * cast to int once work is complete. Errors raised by Aspose are passed on as Exceptions values,
 * with the library message as Info.
 */
using System;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public enum Exceptions
    {
        PRE97,
        UNKNOWNFORMAT,
        CANTPARSE,
        ASSETERROR,
        FINALIZEERROR,
        SOMEIMAGES,
        ALLIMAGES,
        XMLMALFORMED,
        PROTECTED,
        CONTAINSMULTIMEDIA,
        CONTAINSPDF,
        CONTAINSMEDIAANDPDF,
        OUTOFMEMORY,
        CHANGEDDOCUMENT,
        MODIFIED_FILE,
        NOTFOUND,
        OUTFILE_CANNOT_BE_WRITTEN,
        UNKNOWN_ERROR,
        ExceptionTargetInvalidData
    }

    public enum ReturnCodes
    {
        /// <summary>
        /// Passed as (int)ReturnCodes.COMPLETED to IConverterCallback.Status after the output has
        /// been written.
        /// </summary>
        COMPLETED,
        ISPDFNOW
    }

    public interface IConverterCallback
    {
        void Exception(Exceptions converterException);
        void Exception(Exceptions converterException, String Info);
        void SetMaxProgress(int max);
        /// <summary>
        /// The value is a progress increment, not a total: the importer sends 1 for each row, and
        /// the Words handler sends 10 for each image and 2 for each part.
        /// </summary>
        void Done(int done);
        void Url(String urlstring);
        void Status(int status);
        void Output(String message);
        void Warning(String warning);
        void Image(String image);
    }

    public enum RENVETIXExportFormats {
        AHTML,
        SURVEY,
        REPORTEXCEL,
        REPORTWORD,
        REPORTWORDHTML,
        F4,
        CODEBOOK,
        DOCUMENTGROUPS,
        EXCELIMPORT,
        DOCXEXPORT,
        EPUB
    }

    
    public enum OleTypes
    {
        WORD,
        SPREADSHEET,
        PIC
    }

}
