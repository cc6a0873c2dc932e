using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using Aspose.Cells;
using System.Text.RegularExpressions;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// The RENVETIXPrimaryDocument class does most of the work of extracting an HTML/XML pair needed
    /// to populate an ATLAS.ti hermeneutic unit.
    /// </summary>
    public class RENVETIXPrimaryDocument
    {


        public string Name;
        public string Author;
        public string Comment;
        public string documentName;
        public string assemblyName;
        public string assemblyVersion;
        public string application;
        public string applicationVersion;        
        public DateTime Date;

        /** 
         * The Document stringBuilder accumulates the source document until it is ready
         * to be exported. The document content is the combination of the Header string and various 
         * Paragraph blocks.
         */
        private StringBuilder Document;
        private StringBuilder Xml;

        /**
         * The RENVETIX converter supports the concept of a Code which is a thing to be attached to
         * a Quotation containing a reference to a portion of the Document stringBuilder. Codes
         * are the central device for indexing and classifying bits of information in
         * an ATLAS.ti HU
         */
        private Dictionary<string, RENVETIXCode> Codes;

        /// <summary>
        /// List of all quotations     
        /// </summary>
        private List<RENVETIXQuotation> Quotations;

        private List<RENVETIXLink> Links;

        public Dictionary<string, RENVETIXComment> Comments;

        /// <summary>
        /// Each family has a string as a key, which is the group identifier.
        /// For example, Gender::male
        /// </summary>
        private Dictionary<string, RENVETIXFamily> Families;

        /// <summary>
        /// The HTML head and opening body tag that every document starts with
        /// </summary>
        private string Header;

        /// <summary>
        /// The span of the current paragraph in UTF16 string elements
        /// </summary>
        private int Length;

        /// <summary>
        /// NaturalTextIndex is the start id for the next paragraph
        /// </summary>
        private int NaturalTextIndex;

        /// <summary>
        /// The main converter can set up a callback so that we can talk with the 
        /// UI. 
        /// </summary>
        private IConverterCallback Callback = null;

        /// <summary>
        /// StringBuilder ids, used to mark places in the StringBuilder
        /// </summary>
        private int AtlasID = 1;

        /// <summary>
        /// Construct a new Primary Document with a callback object in case
        /// we need to report errors.
        /// </summary>
        /// <param name="c"></param>
        public RENVETIXPrimaryDocument(IConverterCallback c)
        {

            documentName = string.Empty;
            assemblyName = string.Empty;
            assemblyVersion = string.Empty;
            application = null;
            applicationVersion = null;
            Document = new StringBuilder();
            Xml = new StringBuilder();
            Quotations = new List<RENVETIXQuotation>();
            Links = new List<RENVETIXLink>();
            Families = new Dictionary<string, RENVETIXFamily>();
            Codes = new Dictionary<string,RENVETIXCode>();
            Comments = new Dictionary<string,RENVETIXComment>();
            Date = DateTime.MinValue;
            Callback = c;
            Length = 0;
            NaturalTextIndex = 0;
            Header = null;
            AtlasID = 1;
        }

       
        /// <summary>
        /// Build a string containing all the formatting information we need
        /// </summary>
        private void buildHeader()
        {

            StringBuilder htmlHead = new StringBuilder();
            htmlHead.Capacity = 560;
            htmlHead.Append("<!DOCTYPE html>\n");
            htmlHead.Append("<html>\n");
            htmlHead.Append("<head>\n");
            htmlHead.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\n");
            htmlHead.Append("<meta http-equiv=\"Content-Style-Type\" content=\"text/css\" />\n");
            htmlHead.Append("<meta name=\"assembly name\" content=\"");
            htmlHead.Append(assemblyName);
            htmlHead.Append("\"/>");            
            htmlHead.Append("<meta name=\"assembly version\" content=\"");
            htmlHead.Append(assemblyVersion);
            htmlHead.Append("\"/>");
            htmlHead.Append("<meta name=\"document name\" content=\"");
            htmlHead.Append(documentName);
            htmlHead.Append("\"/>"); 
            if (application != null)
            {
                htmlHead.Append("<meta name=\"application\" content=\"");
                htmlHead.Append(application);
                htmlHead.Append("\"/>");
            }
            if (applicationVersion != null)
            {
                htmlHead.Append("<meta name=\"applicationVersion\" content=\"");
                htmlHead.Append(applicationVersion);
                htmlHead.Append("\"/>");
            }
            htmlHead.Append("<meta name=\"generator\" content=\"survey\"/>");
            htmlHead.Append("    <style type=\"text/css\">\n");
            htmlHead.Append("    table {\n");
            htmlHead.Append("    table-layout: fixed;\n");
            htmlHead.Append("    word-wrap: break-word;\n");
            htmlHead.Append("    border-collapse: collapse;\n");
            htmlHead.Append("    }\n");
            htmlHead.Append("    .caseHeader {\n");
            htmlHead.Append("        font-style:italic; font-weight:bold;\n");
            htmlHead.Append("\t\t color:#666666;\n");
            htmlHead.Append("     }\n");
            htmlHead.Append("    </style>\n");
            htmlHead.Append("<title></title>\n");
            htmlHead.Append("</head>\n");
            htmlHead.Append("<body style=\"white-space:pre-wrap\" id=\"0\">");
            Header = htmlHead.ToString();
            htmlHead.Clear();

        }

        /// <summary>
        /// The caller is telling us that it's time to export our precious things
        /// back to physical media.
        /// </summary>
        /// <param name="outdir">the directory were we are supposed to put our artifacts.</param>
        public void Export(string outdir)
        {
            // A document with no case paragraphs still ends with the body tag from the header, so
            // it gets one empty paragraph carrying ids 1 and 2 and the HTML always has at least
            // one addressable element.
            if (Document.ToString().EndsWith("<body style=\"white-space:pre-wrap\" id=\"0\">"))
            {
                Document.Append("<p id=\"1\"><br id=\"2\"/></p></body></html>");
            }
            else
            {
                Document.Append("</body></html>");
            }
            // The same upper-case GUID names the HTML file, the XML file and the data source id,
            // so the descriptor and its document always pair up.
            string guid = Guid.NewGuid().ToString().ToUpper();
            string htmlfileloc = Path.Combine(outdir, guid + ".html");
            string xmlfileloc = Path.Combine(outdir, guid + ".xml");
            // Spans that ended up empty are dropped only from the written HTML. Their ids are not
            // reused, so quotation ids stay as they were counted.
            File.WriteAllText(htmlfileloc, Regex.Replace(Document.ToString(),"<span id=\"[0-9]+\"><\\/span>",String.Empty));
            // The document text is written out by now. Clearing it and forcing a collection frees
            // the buffer before the XML is built.
            Document.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Callback != null) Callback.Url(htmlfileloc);
            // This id ties the primDoc to every document group item below. It is new on each
            // export, unlike the file GUID.
            string AtlasDocumentId = "doc_" + Guid.NewGuid().ToString().ToUpper();
            Xml.Clear();
            // One data source for the HTML plus one text file per comment. Comments is never
            // cleared in Clear, so every comment collected so far is listed on every export.
            int count = Comments.Count + 1;
            Xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n");
            Xml.Append("<survey>\n");
            Xml.Append("<dataSources size=\"");
            Xml.Append(count);
            Xml.Append("\">\n");
            Xml.Append("<dataSource id=\"");
            Xml.Append(guid);
            Xml.Append("\" loc=\"");
            Xml.Append(htmlfileloc);
            Xml.Append("\" ext=\"html\" mime=\"text/ahtml\" />\n");
            foreach (KeyValuePair<string, RENVETIXComment> entry in Comments)
            {
                RENVETIXComment sc = entry.Value;
                Xml.Append("<dataSource id =\"");
                Xml.Append(sc.CommentId);
                Xml.Append("\" loc=\"");
                Xml.Append(sc.Fileloc);
                Xml.Append("\" ext=\"txt\" mime=\"text/plain\" />\n");
            }
            Xml.Append("</dataSources>\n");
            Xml.Append("<primDocs size=\"1\">\n");
            Xml.Append("<primDoc name =\"");
            Xml.Append(PercentEncode(Name));
            Xml.Append("\" id=\"");
            Xml.Append(AtlasDocumentId);
            Xml.Append("\" loc=\"");
            Xml.Append(guid);
            Xml.Append("\"");
            // Author must not be null here. Clear sets it to an empty string, so Export is only
            // reached after Clear.
            if (Author.Trim().Length > 0)
            {
                Xml.Append(" au=\"");
                Xml.Append(PercentEncode(Author));
                Xml.Append("\" ");
            }
            // DateTime.MinValue means no date was set or parsed, and then cDate is left out.
            if (Date != DateTime.MinValue)
            {
                Xml.Append(" cDate=\"");
                Xml.Append(Date.ToString("s"));
                Xml.Append("\"");
            }
            if (Comment != null && Comment.Length > 0)
            {
                Xml.Append(" comment=\"");
                Xml.Append(PercentEncode(Comment));
                Xml.Append("\"");
            }
            Xml.Append(">\n");
            // Each quotation's start is the first non-empty span of its paragraph at offset 0. Its
            // end is the last span id plus the UTF-16 offset within it.
            if (Quotations.Count > 0)
            {
                Xml.Append("<quotations size=\"");
                Xml.Append(Quotations.Count);
                Xml.Append("\">\n");
                foreach (RENVETIXQuotation quote in Quotations)
                {
                    Xml.Append("<q id=\"");
                    Xml.Append(quote.GetID());
                    Xml.Append("\" startID=\"");
                    Xml.Append(quote.StartElementIndex);
                    Xml.Append("\" name=\"");
                    Xml.Append(PercentEncode(quote.Name));
                    Xml.Append("\" startIndex=\"");
                    Xml.Append(quote.StartIndex);
                    Xml.Append("\" endID=\"");
                    Xml.Append(quote.EndElementIndex);
                    Xml.Append("\" endIndex=\"");
                    Xml.Append(quote.EndIndex);
                    Xml.Append("\"/>\n");
                }
                Xml.Append("</quotations>");
            }
            if (Codes.Count > 0)
            {
                Xml.Append("<codes size=\"");
                Xml.Append(Codes.Count);
                Xml.Append("\">\n");
                foreach (RENVETIXCode code in Codes.Values)
                {
                    Xml.Append("<code name=\"");
                    Xml.Append(PercentEncode(code.Name));
                    Xml.Append("\" id=\"");
                    Xml.Append(code.GetID());
                    if (code.Comment != null && code.Comment.Length > 0)
                    {
                        Xml.Append("\" comment=\"");
                        Xml.Append(PercentEncode(code.Comment));
                    }
                    Xml.Append("\" />\n");
                }
                Xml.Append("</codes>");
            }
            if (Links.Count > 0)
            {
                Xml.Append("<links size=\"");
                Xml.Append(Links.Count);
                Xml.Append("\">\n");
                foreach (RENVETIXLink link in Links)
                {
                    Xml.Append("<ilink target=\"");
                    Xml.Append(link.ObjID);
                    Xml.Append("\" qRef=\"");
                    Xml.Append(link.QRefID);
                    Xml.Append("\" codeName=\"");
                    Xml.Append(PercentEncode(link.CodeName));
                    Xml.Append("\" />\n");
                }
                Xml.Append("</links>");
            }
            if (Families.Count > 0)
            {
                Xml.Append("<families size=\"");
                Xml.Append(Families.Count);
                Xml.Append("\">\n");
                // Group ids are positions 0, 1, 2 in dictionary enumeration order, so they are
                // only unique within this one file.
                int i = 0;
                foreach (RENVETIXFamily family in Families.Values)
                {
                    Xml.Append("<documentGroup name=\"");
                    Xml.Append(PercentEncode(family.Name));
                    if (family.Comment != null && family.Comment.Length > 0)
                    {
                        Xml.Append("\" comment=\"");
                        Xml.Append(PercentEncode(family.Comment));
                    }
                    Xml.Append("\" id=\"");
                    Xml.Append(i);
                    Xml.Append("\">\n");
                    Xml.Append("<item id=\"");
                    Xml.Append(AtlasDocumentId);
                    Xml.Append("\" />\n</documentGroup>\n");
                    i++;
                }
                Xml.Append("</families>\n");
            }
            Xml.Append("</primDoc></primDocs></survey>");
            File.WriteAllText(xmlfileloc, Xml.ToString());
            Xml.Clear();
        }

        /// <summary>
        /// Escapes text for XML attributes. Under Mono it percent-encodes the text; elsewhere it
        /// HTML-encodes it, so the importing side must accept either form.
        /// </summary>
        private string PercentEncode(String inputString)
        {
            String ret;

            if (Type.GetType("Mono.Runtime") != null)
            {
                ret = Uri.EscapeDataString(inputString);
            }
            else
            {
                ret = WebUtility.HtmlEncode(inputString);
            }

            return ret;
        }

        /*
         * The writer object is called upon to reuse this primary document
         */
        public void Clear()
        {

            // The header is built once, on first reuse, from the assembly, document and
            // application fields set by then. Later changes to those fields do not reach it.
            if (Header == null)
                buildHeader();
            Name = "";
            Author = "";
            Comment = "";
            documentName = "";
            Date = DateTime.MinValue;
            Document.Clear();
            // Every case document starts with the header, which ends with the body tag that Export
            // tests for.
            Document.Append(Header);
            Links.Clear();
            Quotations.Clear();
            Codes.Clear();
            Families.Clear();
            Xml.Clear();
            Length = 0;
            NaturalTextIndex = 0;
            // Ids restart at 1 for each case, because quotation ids only need to be unique within
            // one HTML file.
            AtlasID = 1;
        }

        /// <summary>
        /// The PD gets content to turn into paragraphs
        /// </summary>
        /// <param name="headline">Small string serves as the title for each case</param>
        /// <param name="content">Usually a body of text as as string</param>
        /// <param name="comment">An associated comment, or null</param>
        /// <returns>int for an Atlas id for this paragraph</returns>
        public int Append(string headline, string content, RENVETIXComment comment)
        {

            // Ids are taken in this order: paragraph, headline span, break, content span. On the
            // first call, with AtlasID at 1, these are 1, 2, 3 and 4, and AtlasID is left at 5.
            Document.Append("<p id=\"");
            Document.Append(AtlasID++);
            Document.Append("\">");
            Document.Append("<span class=\"caseHeader\" id=\"");
            Document.Append(AtlasID++);
            Document.Append("\">");
            StringInfo headlineInfo = new StringInfo(headline);
            Document.Append(WebUtility.HtmlEncode(headline));
            Document.Append("</span>");
            Document.Append("<br id=\"");
            Document.Append(AtlasID++);
            Document.Append("\" />");
            // This stays -1 while no visible character is seen. Content made only of line breaks
            // then yields a quotation starting at id -1.
            int blockStartId = -1;
            Document.Append("<span id=\"");
            Document.Append(AtlasID++);
            Document.Append("\">");
            StringBuilder textContentBuilder = new StringBuilder();
            StringBuilder htmlContentBuilder = new StringBuilder();
            // Trailing line breaks are removed so they do not open empty spans at the end of the
            // paragraph.
            content = content.TrimEnd(new char[] { '\n', '\r' });
            TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(content);
            // This tracks the span holding the last text. It starts at the first content span and
            // moves to each new span opened after "\n".
            int endid = AtlasID - 1;
            int endIndex = 0;
            int breaks = 0;
            bool breakPending = false;
            while (elements.MoveNext())
            {
                string c = elements.GetTextElement();
                // Each "\n" closes the current span and opens a new one, so end offsets are
                // counted from the start of the newest span.
                if (c.Equals("\n"))
                {
                    htmlContentBuilder.Append("</span>");
                    htmlContentBuilder.Append("<br id=\"");
                    htmlContentBuilder.Append(AtlasID++);
                    htmlContentBuilder.Append("\"/><span id=\"");
                    htmlContentBuilder.Append(AtlasID++);
                    htmlContentBuilder.Append("\">");
                    breakPending = false;
                    endid = AtlasID - 1;
                    breaks++;
                    endIndex = 0;
                }
                else if (c.Equals("\r"))
                {
                    // A "\r" opens no span. Its break is written only after the next visible
                    // character, and it stays pending if none follows.
                    breakPending = true;
                }
                else
                {
                    if (blockStartId == -1) blockStartId = AtlasID - 1;
                    textContentBuilder.Append(c);
                    string encodedchar = WebUtility.HtmlEncode(c);
                    htmlContentBuilder.Append(encodedchar);
                    // This counts UTF-16 units, not text elements, so a surrogate pair adds 2. It
                    // matches the endIndex offset that is written to the XML.
                    endIndex += c.Length;
                    if (breakPending)
                    {
                        htmlContentBuilder.Append("<br id=\"");
                        htmlContentBuilder.Append(AtlasID++);
                        htmlContentBuilder.Append("\"/>");
                        breaks++;
                        breakPending = false;
                    }
                }
            }
            String htmlContent = Regex.Replace(htmlContentBuilder.ToString(), "<span id=\"[0-9]+\"><\\/span>", String.Empty);
            StringInfo textContentInfo = new StringInfo(textContentBuilder.ToString());
            // Each break counts as one element. For example, "ab\ncd" gives 4 text elements plus 1
            // break, so Length is 5.
            Length = textContentInfo.LengthInTextElements + breaks;
            Document.Append(htmlContent);
            Document.Append("</span></p>");
            // The 2 covers the headline break and the paragraph end. With a 3-element headline and
            // Length 5, the index grows by 10.
            NaturalTextIndex +=headlineInfo.LengthInTextElements + Length + 2;
            // The headline serves as the code name, so every paragraph under the same header
            // column gets a quotation linked to one shared code.
            CreateCode(headline, comment, content, blockStartId, endid, endIndex);
            textContentBuilder.Clear();
            htmlContentBuilder.Clear();
            return blockStartId;
        }

        /// <summary>
        /// Accept a string time expression from the XLSX file and attempt to parse it
        /// into a DateTime
        /// </summary>
        /// <param name="timestamp">a string expression of a time, specific format expected.</param>
        public void Timestamp(string timestamp)
        {
            // If parsing fails, the date is reset to MinValue, which Export treats as no date.
            if (!DateTime.TryParse(timestamp, out Date))
            {
                Date = DateTime.MinValue;
            }
        }
        /// <summary>
        /// Create a new RENVETIXFamily if needed
        /// </summary>
        /// <param name="familyName">The name of the family</param>
        public void CreateFamily(string familyName, RENVETIXComment comment)
        {

            RENVETIXFamily family;
            // An existing family keeps its first comment. A comment passed for an existing name is
            // not added.
            if (Families.ContainsKey(familyName))
            {
                family = Families[familyName];
                return;
            }
            else
            {
                family = new RENVETIXFamily();
                family.Name = familyName;
                if (comment != null)
                {
                    // Comments are deduplicated by text, so the family gets the id of the first
                    // comment with that text.
                    comment = AddComment(comment);
                    family.Comment = comment.CommentId;
                }

                Families.Add(familyName, family);
            }
        }

        /// <summary>
        /// Create a code for a bit of text.
        /// </summary>
        /// <param name="code">The name of the code</param>
        /// <param name="comment">Any comment associated with the code, which may be null</param>
        /// <param name="name">The name of the quotation</param>
        /// <param name="blockId">The id of the StringBuilder tag from which this quotation should start</param>
        /// <param name="endId">The id of the StringBuilder tag at which the quotation should end</param>
        /// <param name="endLength">the character distance from the end of the StringBuilder tag</param>
        public void CreateCode(string code, RENVETIXComment comment, string name, int blockId, int endId, int endLength)
        {
            RENVETIXCode actualCode;
            // The first comment seen for a code name is kept. Later ones are ignored, but a new
            // quotation and link are still created on every call.
            if (Codes.ContainsKey(code))
            {
                actualCode = Codes[code];
            }
            else
            {
                actualCode = new RENVETIXCode();
                actualCode.Name = code;
                if (comment != null)
                {
                    comment = AddComment(comment);
                    actualCode.Comment = comment.CommentId;
                }
                Codes.Add(code, actualCode);
            }
            // Start offset 0 is the beginning of the block's first span.
            RENVETIXQuotation quote = new RENVETIXQuotation(blockId, 0, endId, endLength);
            quote.Name = name;
            Quotations.Add(quote);
            RENVETIXLink link = new RENVETIXLink(quote.GetID(), actualCode.GetID(), code);
            Links.Add(link);
        }

        public RENVETIXComment AddComment(RENVETIXComment comment)
        {
            // Comment text is the key. A duplicate returns the stored instance, so its CommentId
            // and file location are the ones already listed in Export.
            if (Comments.ContainsKey(comment.Comment))
            {
                comment = Comments[comment.Comment];
            }
            else
            {
                Comments.Add(comment.Comment, comment);
            }

            return comment;
        }

        public void SetPDComment(RENVETIXComment comment)
        {

            comment = AddComment(comment);
            this.Comment = comment.CommentId;

        }

    }

    /// <summary>
    /// A Quotation is a portion of a document, starting at one place in a document 
    /// and ending at another.
    /// </summary>
    public class RENVETIXQuotation :RENVETIXEntity
    {
        public int StartElementIndex;
        public int StartIndex;
        public int EndElementIndex;
        public int EndIndex;

        /// <summary>
        /// Blank constructor will generate an ID for this Quotation, so it
        /// can be linked to an RENVETIXCode
        /// </summary>
        public RENVETIXQuotation()
            : base()
        {
            // Every quotation, code and family gets a fresh upper-case GUID id with a type prefix,
            // so ids never collide across entity kinds.
            ID = "quote_" + Guid.NewGuid().ToString().ToUpper();
        }

        public RENVETIXQuotation(int startId, int start, int endId, int end)
            : this()
        {
            StartElementIndex = startId;
            StartIndex = start;
            EndElementIndex = endId;
            EndIndex = end;
        }
    }

    /// <summary>
    /// An RENVETIXCode is a summary of a breif piece of information that needs to 
    /// be classified in the HU.
    /// </summary>
    public class RENVETIXCode : RENVETIXEntity
    {
        public RENVETIXCode()
            : base()
        {
            ID = "code_" + Guid.NewGuid().ToString().ToUpper();
        }
    }

    /// <summary>
    /// Links are the things in RENVETIX that tie an RENVETIXCode to a bit of text (Quotation), 
    /// or a CodedFamily to a Document.
    /// </summary>
    public class RENVETIXLink 
    {
        public string ObjID;
        public string QRefID;
        public string CodeName;

        public RENVETIXLink(string obj, string QRef, string name)
        {
            ObjID = obj;
            QRefID = QRef;
            CodeName = name;
        }

    }

    /// <summary>
    /// The RENVETIX things (Quotation, Code, Family and Comment) are pretty simple objects
    /// that have a string ID.
    /// </summary>
    public class RENVETIXEntity
    {
        public string Name;
        public string Author;
        public string Comment;
        public string CommentId;
        protected String ID;

        public RENVETIXEntity()
        {
        }

        public string GetID()
        {
            return ID;
        }

    }

    public class RENVETIXHeaderCell
    {
        public CellType Type;
        public string Comment;
        public string Title;
    }

    /// <summary>
    /// Implements a Codified Family for use in RENVETIX.
    /// </summary>
    public class RENVETIXFamily : RENVETIXEntity
    {
        public RENVETIXFamily()
            : base()
        {
            ID = "family_" + Guid.NewGuid().ToString().ToUpper();
        }
    }

    public class RENVETIXComment : RENVETIXEntity
    {
        public string Fileloc;
    }
}
