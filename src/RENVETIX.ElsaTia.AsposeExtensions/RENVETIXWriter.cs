using System.Linq;
using System.IO;
using System.Xml;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Converts from Xml to some document/spreadsheet/presentation format 
    /// Does not implement the actual export 
    /// </summary>
    public class RENVETIXWriter : GarsaNo {

        public RENVETIXWriter() {
        }

        public RENVETIXWriter(IConverterCallback callback)
            : base(callback) {
        }

        /// <summary>
        /// to initialize a progress bar, UI components of this application need to know how many 
        /// nodes to process, in the beginning, this method determines how many nodes and sets
        /// the corresponding value in the IConverterCallback 
        /// </summary>
        /// <param name="xmlStream"></param>
        protected bool TellAmountOfNodes(ref FileStream xmlStream) {

            // Elements are counted only when a callback is set. Without one the stream is left
            // untouched and true is returned.
            bool ok = true;
            if (CallbackReceiver != null) { 
                int nodeNumber  = 0;
                // XmlReader.Create leaves the stream open by default, so the stream can still be
                // rewound after the reader is disposed.
                using (XmlReader reader = XmlReader.Create(xmlStream)) {
                    try {
                        while (reader.Read()) {
                            if (reader.NodeType == XmlNodeType.Element) {
                                nodeNumber++;
                            }
                        }
                    } catch (XmlException ex) {
                        ok = false;
                        Logger.LogError("exceptionInfo: " + ex.Message + " in " + xmlStream.Name + " ");
                        // The line number of the XmlException is used to re-read the file and log
                        // the offending line. The stream is closed first so the file can be opened
                        // again.
                        IXmlLineInfo info = (IXmlLineInfo)reader;
                        string path = xmlStream.Name;
                        xmlStream.Close();
                        using (Stream fileIS = File.Open(path, FileMode.Open)) {
                            using (StreamReader brdr = new StreamReader(fileIS)) {
                                string lineText = null;
                                for (int i = 0; i < info.LineNumber; i++) {
                                    lineText = brdr.ReadLine();
                                }
                                Logger.LogTotal("line is " + lineText);
                            }
                            fileIS.Close();
                        }
                    }
                }
                // After a parse error this holds only the elements read before the failure.
                CallbackReceiver.SetMaxProgress(nodeNumber);

                // reset position 
                if (ok) {
                    // Rewound only on success. After a failure the stream is closed, so the caller
                    // must not read from it.
                    xmlStream.Position = 0;
                }
            }

            return ok;
           
        }

        //-------------------------------------------------------------------
        // Enums
        // ------------------------------------------------------------------
        /// <summary>
        /// an enum to handle the state machine parsers, includes all possible states
        /// </summary>
        protected enum ParserStates {
            NOTHING = 0,
            STYLES = 1,
            STYLE = 2,
            DOCS = 3,
            DOC = 4,
            FONT = 5,
            PAGE = 6,
            PARAGRAPH = 7,
            LIST = 8,
            LISTENTRY = 9,
            TABLE = 10,
            TABLEROW = 11,
            TABLECELL = 12,
            LINK = 13,
            BOOKMARK = 14,
            SHEET = 15,
            ROW = 16,
            COL = 17,
            XSPAN = 18,
            YSPAN = 19,
            BACKGROUNDCOLOR = 20,
            TEXTCOLOR = 21,
            TEXTFONT = 22,
            ITALIC = 23,
            BOLD = 24,
            ALIGNMENTLEFT = 25,
            ALIGNMENTCENTER = 26,
            ALIGNMENTRIGHT = 27,
			FINISHIT = 28
        }
    }
}
