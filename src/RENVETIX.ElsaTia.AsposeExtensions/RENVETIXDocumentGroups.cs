using System;
using System.IO;
using Aspose.Cells;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Collections.Generic;

using RENVETIX.ElsaTia.AsposeExtensions;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
/// <summary>
/// <para>Imports A2 Document Group Editor Copy/Paste files in .xlsx format.</para>
/// <para>Rows are interpreted starting from row 1.</para>
/// <para>The first column contains document names. Document names must match with the name of the document's HTML file without the ".html" extension.</para>
/// <para>Column headers are document group names. Values of 1 assign the document to the group.</para>
/// <para>Document group names containing commas, like J. Smith, 2006, must be referenced in the form "University::J. Smith, 2006". Quotes for CSV are not supported for now.</para>
/// <para>Group names starting with a single pound sign # take the comma-separated cell values as subgroups. A literal leading # must be doubled within the group name i.e. "##12" instead of "#12".</para>
/// <para>Example file: San_Example_Grounded_Theory.xlsx</para>
/// </summary>
    public class RENVETIXDocumentGroupImporter : RENVETIXItemImporter<RENVETIXDocumentGroupItem>
    {
        //------------------------------------
        protected List<String> Titles;
        //------------------------------------

        /// <summary>
        /// Initializes the importer. 
        /// Inherits from <see cref="RENVETIXItemImporter{RENVETIXDocumentGroupItem}"/>, and forwards 
        /// the initialization to it: <see cref="RENVETIXItemImporter{RENVETIXDocumentGroupItem}.RENVETIXItemImporter(IConverterCallback)"/>
        /// </summary>
        /// <param name="callback">The StandardCallbackExporter callback this importer is called from.</param>
        ///  
        /// <seealso cref="StandardConverterCallback"/>
        /// <seealso cref="StandardCallbackExporter"/>
        /// <seealso cref="RENVETIXItemExporter{T}"/>
        /// <seealso cref="RENVETIXItemImporter{T}"/>
        /// <seealso cref="IConverterCallback"/>
        public RENVETIXDocumentGroupImporter(IConverterCallback callback) : base(callback) { }

        /// <summary>
        /// Handles the import operation.
        /// </summary>
        /// <param name="name">The name of the .xlsx input file.</param>
        /// <param name="outDir">The output directory. Xml files will be created here.</param>
        /// <param name="separator">The file seperator for the output path. On Windows ""\"", else ""/"".</param>
        //------------------------------------------------------------------
        public void Import(string name, string outDir, char separator)
        {
            Titles = new List<String>();
            ItemList.Clear();
            OutDirectory = outDir;
            //............................          
            String outFile = prepareForImport(name, outDir, separator);
            LoadOptions opts = new LoadOptions();
            opts.LightCellsDataHandler = this;              //- thats the requirement for the Import procedure
                                                            //............................
            try
            {
                Workbook wb = new Workbook(outFile, opts);  /*File
                                                             * - is processed iteratively by ProcessCell 
                                                            */
            }
            catch (CellsException e)
            {
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.NOTFOUND, e.Message);
            }
            //............................
            if (CurrentItem != null)
                ItemList.Add(CurrentItem);
        }

        /// <summary>
        /// see base class <see cref="RENVETIXItemImporter{T}.WriteToXML"/>
        /// </summary>
        //------------------------------------------------------------------
        override protected void WriteToXML(String filename)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("<xml>");

            builder.Append("<documents>");
            
            foreach(var document in ItemList)
            {
                builder.Append(document.xmlString());
            }

            builder.Append("</documents></xml>");

            File.WriteAllText(filename, builder.ToString());

            builder.Clear();
        }

        /// <summary>
        /// see base class <see cref="RENVETIXItemExporter{T}.StartRow"/>
        /// </summary>
        // This method indicates the start of processing of a given row.
        public override bool StartRow(Int32 rowIndex)
        {
            if (CurrentItem != null)
                ItemList.Add(CurrentItem);

            CurrentItem = new RENVETIXDocumentGroupItem();
            //............................
            if (this.CallbackReceiver != null)
                this.CallbackReceiver.Done(1);
            //............................
            return true;
        }

        /// <summary>
        /// see base class <see cref="RENVETIXItemExporter{T}.ProcessCell"/>
        /// <para>Is called by Aspose for every cell.</para>
        /// </summary>
        //------------------------------------------------------------------
        public override Boolean ProcessCell(Cell cell)
        {
            if (cell.DisplayStringValue != null)
            {
                if (cell.Row == 0)
                {
                    //At the first row all existing document group names are fetched and appended to the "Titles" list. 
                    Titles.Add(cell.DisplayStringValue);
                }
                else if (cell.Column == 0)
                {
                    //This part is invoked for every first item character in a row. 
                    //This is the document name in which the output will be saved to in the XML
                    //later on.
                    CurrentItem.DocumentName = cell.DisplayStringValue;
                }
                else if (!cell.DisplayStringValue.Equals(String.Empty))
                {
                    string currentHeader = Titles[cell.Column];
                    bool containsHashtag = false;
                    currentHeader = deescapeHashes(currentHeader, ref containsHashtag);
                    if (!containsHashtag)
                    {
                        //Relevant cells are added as group to CurrentItem if their content equals "1".
                        if (cell.DisplayStringValue.Equals("1"))
                        {
                            CurrentItem.addGroupName(currentHeader);
                        }
                    }
                    else
                    {
                        string[] groupnames = cell.DisplayStringValue.Split(',');
                        bool subgroup = false;
                        for (int i = 0; i < groupnames.Length; i++)
                        {
                            string name = groupnames[i];
                            if (i > 0 && name.Equals(string.Empty))
                                subgroup = true;
                            else if (subgroup)
                            {
                                //in this part of the function we append the previously added group name list
                                //with the words that may have came after a comma
                                string subtitle = groupnames[i-2] + "," + name;
                                subgroup = false;
                                string Value = currentHeader.Substring(1) + "::" + subtitle;
                                CurrentItem.addGroupName(Value);
                                
                            }
                            else
                            {
                                if (i + 2 >= groupnames.Length || !groupnames[i+1].Equals(string.Empty))
                                {
                                    //This is the case for every group name without a comma
                                    string Value = currentHeader.Substring(1) + "::" + name;
                                    CurrentItem.addGroupName(Value);
                                }
                            }
                        }
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Interprets built-in escape character for "#" which is "##". 
        /// Normally the ATLAS.ti A2 editor would interpret doubled 
        /// hashes as one regular hash character and omit all text 
        /// after a single one.
        /// </summary>
        //------------------------------------------------------------------
        private String deescapeHashes(string title, ref bool isValue)
        {
            isValue = false;
            int len = title.Length;
            StringBuilder builder = new StringBuilder(len);
            bool first = true;
            for (int i = 0; i < len; i++)
            {
                if (!first || title[i] != '#')
                {
                    builder.Append(title[i]);
                    first = false;
                }
                else if (title[i] == '#' && (i+1 < len && title[i+1] == '#'))
                {
                    builder.Append('#');
                    ++i;
                }
                else
                {
                    if (title[i] == '#')
                        isValue = true;
                    builder.Append(title[i]);
                }
            }
            return builder.ToString();
        }
    }

    //--------------------------------------------------------------------------
    public class RENVETIXDocumentGroupItem
    {
        public String DocumentName;
        public HashSet<String> Groups;
        //------------------------------
        public RENVETIXDocumentGroupItem()
        {
            Groups = new HashSet<string>();
            DocumentName = null;
        }

        /// <summary>
        /// Adds a group name to the document.
        /// </summary>
        //------------------------------------------------------------------
        public void addGroupName(string name)
        {
            Groups.Add(name);
        }
        //------------------------------------------------------------------
        public String xmlString()
        {
            if (DocumentName == null)
                return null;
            //
            StringBuilder builder = new StringBuilder();
            builder.Append("<document name=\"");
            builder.Append(SecurityElement.Escape(DocumentName));
            builder.Append("\">");
            if (Groups.Count > 0)
            {
                builder.Append("<groups>");
                foreach (var group in Groups)
                {
                    builder.Append("<group>");
                    builder.Append(SecurityElement.Escape(group));
                    builder.Append("</group>");
                }
                builder.Append("</groups>");
            }
            builder.Append("</document>\n");
            return Regex.Replace(builder.ToString(),@"\u000B","");
        }
    }
}
