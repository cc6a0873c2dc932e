using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.IO;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Base class for importers that gather sheet rows into a list of T and let the subclass write
    /// that list as XML.
    /// </summary>
    public abstract class RENVETIXItemImporter<T> : RENVETIXLightCellsImporter
    {
        /// <summary>
        /// Items found in the Excel sheet
        /// </summary>
        public List<T> ItemList;

        /// <summary>
        /// The directory where the XML will be written to
        /// </summary>
        protected String OutDirectory;

        /// <summary>
        /// Current source text
        /// </summary>
        protected T CurrentItem;

        public RENVETIXItemImporter(IConverterCallback callback) : base(callback)
        {
            ItemList = new List<T>();
        }

        /// <summary>
        /// Writes the result to XML
        /// </summary>
        /// <param name="filename">Filename.</param>
        protected abstract void WriteToXML(String filename);

        /// <summary>
        /// Chooses a GUID file name in OutDirectory, so OutDirectory must be set before this is
        /// called; then reports the path and status 0.
        /// </summary>
        public void writeToXML()
        {
            String filename = Guid.NewGuid().ToString().ToUpper();
            var outputPath = System.IO.Path.Combine(OutDirectory, filename + ".xml");
            WriteToXML(outputPath);

            if (CallbackReceiver != null)
            {
                CallbackReceiver.Url(outputPath);
                CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
            }
        }
    }

}
