/*
 * Cleans up HTML produced by a document converter into a flat structure in which every element
 * carries a unique numeric id, then returns it or writes it back to its file. ProcessResult reads
 * a file and passes the text to ProcessInMemory, which applies regex replacements and then calls
 * CheckHTML and Handlespan in that order. CheckHTML parses with HtmlAgilityPack, adds charset,
 * assembly and document meta tags and a base stylesheet to the head, and then reshapes the body
 * with FlattenHierachy, FindAnchorIDs and CheckBranch, strictly in that sequence. The AtlasID
 * counter, the AnchorTargets and Filelist maps and OutDir are instance state shared by these
 * steps. Handlespan then gives ids to the elements still lacking one and forces void tags to
 * self-close; progress and errors go to an optional IConverterCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using HtmlAgilityPack;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// One instance keeps state between calls: CheckHTML resets the id counter, the anchor map, the
    /// image map and the output folder at the start of each body pass, while Password,
    /// originalFile, application and applicationVersion keep whatever the caller last assigned.
    /// </summary>
    public class GarsaNo
    {
        /// <summary>
        /// May be null; every use in this class checks for null first, so an instance built with
        /// the parameterless constructor reports nothing through a callback.
        /// </summary>
        protected readonly IConverterCallback CallbackReceiver;

        /// <summary>
        /// Next numeric id to hand out. The body always gets "0" and CheckHTML restarts the count
        /// at 1; FindAnchorIDs and Handlespan then continue from wherever the previous step
        /// stopped, which keeps ids unique within one document.
        /// </summary>
        protected int AtlasID = 0; //0 reserved for body
        /// <summary>
        /// Reusable buffer for GetAtlasID; it is cleared at the start of each call.
        /// </summary>
        protected StringBuilder AtlasIDBuilder;
        /// <summary>
        /// Counts spans that CheckBranch removed or merged into a neighbour; CheckHTML sets it back
        /// to zero for each document.
        /// </summary>
        protected uint RemovedSpans = 0;
        /// <summary>
        /// Incremented every time CheckBranch descends into a node that has children; Init resets
        /// it and CheckHTML does not.
        /// </summary>
        protected uint recursionCounter;

        /// <summary>
        /// Maps an img src value, exactly as it appears in the HTML, to the hash-based name the
        /// file was moved to, so a repeated reference to the same image reuses that name instead of
        /// hashing and moving the file again.
        /// </summary>
        protected Dictionary<string, string> Filelist;
        /// <summary>
        /// Maps an anchor's former name or id value to the numeric id FindAnchorIDs gave it;
        /// CheckBranch looks up href targets here.
        /// </summary>
        protected Dictionary<string, int> AnchorTargets;

        /// <summary>
        /// Folder that image sources are resolved against and that they must stay inside; CheckHTML
        /// sets it from its outdir argument.
        /// </summary>
        protected string OutDir;
        /// <summary>
        /// File name only, without folders, set by setDocumentName; it goes into the "document
        /// name" meta tag when originalFile is null.
        /// </summary>
        protected string documentName;

        public string Password = null;
        public string Logpath;
        /// <summary>
        /// When not null, this is written as the "document name" meta tag in place of documentName.
        /// </summary>
        public string originalFile = null;
        /// <summary>
        /// The "application" and "application version" meta tags are written only for values that
        /// are not null.
        /// </summary>
        public string application = null;
        public string applicationVersion = null;

        // HTML elements with display:block
        protected string[] BlockElements;
        /// <summary>
        /// Picks which timestamp pattern CheckBranch removes from text nodes; Unknown turns removal
        /// off. ProcessResult sets it, while calling ProcessInMemory directly keeps whatever value
        /// the instance already had.
        /// </summary>
        protected TimestampFormat timestampFormat;

        /// <summary>
        /// Builds a converter without a callback receiver.
        /// </summary>
        public GarsaNo()
        {
            Init();
        }

        /// <summary>
        /// The receiver gets image paths, final URLs, status codes, warnings and exception codes
        /// from the methods below.
        /// </summary>
        public GarsaNo(IConverterCallback converterCallback)
        {
            this.CallbackReceiver = converterCallback;
            Init();
        }

        /// <summary>
        /// Loads the license file for three Aspose libraries by relative name, so it is looked up
        /// from the process working directory, then resets the per-instance fields. Both
        /// constructors call this virtual method, so an override runs before the body of a derived
        /// constructor.
        /// </summary>
        protected virtual void Init()
        {
            new Aspose.Cells.License().SetLicense("Aspose.Total.lic");
            new Aspose.Words.License().SetLicense("Aspose.Total.lic");
            new Aspose.Imaging.License().SetLicense("Aspose.Total.lic");

            Password = null;
            originalFile = null;
            application = null;
            applicationVersion = null;
            AtlasID = 0; //0 reserved for body
            Logpath = "";
            recursionCounter = 0;
            AtlasIDBuilder = new StringBuilder();
            // Names are lower case; IsBlockElement lower-cases its argument before the lookup, so
            // matching ignores case.
            BlockElements = new string[] { "p", "h1", "h2", "h3", "h4", "h5", "h6", "div", "table", "ol", "ul", "blockquote", "pre" };
        }

        /// <summary>
        /// Writes a minimal document: the standard header followed by a body with id 0 that holds
        /// one paragraph (id 1) with a single-space span (id 2), giving consumers the same id
        /// layout as a processed document.
        /// </summary>
        public void SaveEmpty(string outfile)
        {
            string head = CreateHeader();
            string body = "<body style=\"white-space:pre-wrap\" id=\"0\"><p id=\"1\"><span id=\"2\"> </span></p></body></html>";

            // CreateHeader leaves html open, so the body string supplies the closing html tag.
            var data = head + body;
            File.WriteAllText(outfile, data);
        }

        /// <summary>
        /// Returns an attribute fragment ready to splice into markup and advances the counter; with
        /// AtlasID at 5 it returns ` id="5"` and leaves the counter at 6.
        /// </summary>
        protected string GetAtlasID()
        {
            AtlasIDBuilder.Clear();
            AtlasIDBuilder.Append(" id=\"");
            AtlasIDBuilder.Append(AtlasID++);
            AtlasIDBuilder.Append("\"");
            return AtlasIDBuilder.ToString();
        }

        /// <summary>
        /// Renames the output file to the hexadecimal form of its partial MD5 hash, keeping its
        /// folder and extension. On success the receiver gets the new path and COMPLETED; any
        /// exception is logged and reported as FINALIZEERROR rather than thrown.
        /// </summary>
        public void RenameFile(string outfile)
        {
            String newFilename = String.Empty;
            try
            {
                // BitConverter.ToString yields pairs joined by hyphens, such as "0A-1B-2C";
                // removing the hyphens gives "0A1B2C", which can serve as a file name.
                var pmd5 = BitConverter.ToString(PartialMD5.ComputeHash(outfile)).Replace("-", string.Empty);
                // Only the file name is replaced; the folders stay as they are.
                newFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outfile), pmd5 + System.IO.Path.GetExtension(outfile));

                // File.Move throws if a file with the new name already exists, and that exception
                // is handled by the catch below.
                System.IO.File.Move(outfile, newFilename);

                if (CallbackReceiver != null)
                {
                    CallbackReceiver.Url(newFilename);
                    CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
                }
            }
            catch (Exception e)
            {
                // If hashing failed, newFilename is still the empty string at this point.
                Helper.WriteExceptionData(e, outfile, System.IO.Path.GetDirectoryName(newFilename), Logpath);

                if (CallbackReceiver != null)
                {
                    CallbackReceiver.Exception(Exceptions.FINALIZEERROR);
                }
            }
        }

        /// <summary>
        /// Returns null and reports UNKNOWNFORMAT when the parsed document has no head or no body;
        /// otherwise it returns the reworked document as a string in Unicode normalization form C.
        /// The head is completed first, and only then is the body reshaped.
        /// </summary>
        public string CheckHTML(string html, string outdir)
        {
            HtmlDocument doc = new HtmlDocument();
            // With this option, elements without content are written in self-closing form, for
            // example `<col />`.
            doc.OptionWriteEmptyNodes = true;
            doc.LoadHtml(html);
            doc.OptionDefaultStreamEncoding = Encoding.UTF8;

            RemovedSpans = 0;

            var head = doc.DocumentNode.SelectSingleNode("//head");
            if (head == null)
            {
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.UNKNOWNFORMAT);
                return null;
            }

            // Matches the http-equiv value exactly, case included, so a tag written as
            // "content-type" is not found here.
            var metaCharsetNodes = head.Descendants("meta").Where(n => n.GetAttributeValue("http-equiv", string.Empty).Equals("Content-Type"));

            bool utf8charsetIsKnown = false;

            if (!metaCharsetNodes.Any())
            {// no charset meta information included
                utf8charsetIsKnown = false;
            }
            else
            {// check if UTF-8 encoding is defined
                foreach (var node in metaCharsetNodes)
                {
                    // Also an exact, case-sensitive comparison: "text/html; charset=UTF-8" does
                    // not count, and in that case both new meta tags are appended.
                    if (node.GetAttributeValue("content", string.Empty).Equals("text/html; charset=utf-8"))
                    {
                        utf8charsetIsKnown = true;
                        break;
                    }
                }
            }

            if (!utf8charsetIsKnown)
            {// no charset is known -> add charset as aspose metainfo is unreliable
                head.AppendChild(HtmlNode.CreateNode("<meta charset=\"utf-8\"/>"));
                head.AppendChild(HtmlNode.CreateNode("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>"));
            }
            else if (!head.FirstChild.GetAttributeValue("charset", string.Empty).Equals("utf-8"))
            {// check if charset meta information is the first node (for representation reasons only)
                // The charset tag is inserted after the current first child, so it lands in second
                // position; if that first child is a whitespace text node, it has no charset
                // attribute and the insertion happens as well.
                head.InsertAfter(HtmlNode.CreateNode("<meta charset=\"utf-8\"/>"), head.FirstChild);
            }

            // add assembly and document metadata
            string assmeblyname = string.Empty;
            string assemblyVersion = string.Empty;
            // GetAssemblyMetadata reads the assembly of its calling method, which is this method.
            GetAssemblyMetadata(ref assmeblyname, ref assemblyVersion);
            head.AppendChild(HtmlNode.CreateNode("<meta name=\"assembly name\" content=\"" + assmeblyname + "\"/>"));
            head.AppendChild(HtmlNode.CreateNode("<meta name=\"assembly version\" content=\"" + assemblyVersion + "\"/>"));

            // Concatenating a null documentName in C# yields an empty string, so the tag is
            // written with empty content when setDocumentName was never called.
            if (originalFile != null) // original document name is known -> use it
                head.AppendChild(HtmlNode.CreateNode("<meta name=\"document name\" content=\"" + this.originalFile + "\"/>"));
            else // try to extract document name
                head.AppendChild(HtmlNode.CreateNode("<meta name=\"document name\" content=\"" + this.documentName + "\"/>"));

            if (application != null)
                head.AppendChild(HtmlNode.CreateNode("<meta name=\"application\" content=\"" + this.application + "\"/>"));
            if (applicationVersion != null)
                head.AppendChild(HtmlNode.CreateNode("<meta name=\"application version\" content=\"" + this.applicationVersion + "\"/>"));

            // Each existing style block is rewritten rule by rule through CleanStyle, which drops
            // absolute positioning and display declarations.
            IEnumerable<HtmlNode> headStyles = head.Descendants("style");
            if (headStyles.Any())
                CheckHeadStyle(ref headStyles);

            // Appended after any existing style blocks, so for selectors of equal specificity
            // these rules win: paragraphs lose their top and bottom margins, and tables get fixed
            // layout, word wrapping and collapsed borders.
            StringBuilder styleString = new StringBuilder();
            styleString.Append("<style type=\"text/css\">");
            styleString.Append("p { ");
            styleString.Append("margin-top: 0px; ");
            styleString.Append("margin-bottom: 0px; ");
            styleString.Append("} ");
            styleString.Append("table { ");
            styleString.Append("table-layout: fixed; ");
            styleString.Append("word-wrap: break-word; ");
            styleString.Append("border-collapse: collapse; ");
            styleString.Append("}");
            styleString.Append("</style>");
            var appendStyle = styleString.ToString();
            styleString.Clear();

            HtmlNode newstyle = HtmlNode.CreateNode(appendStyle);
            head.AppendChild(newstyle);

            // Adds an empty title element only when the head has none.
            if (!head.Descendants("title").Any())
                head.AppendChild(HtmlNode.CreateNode("<title>"));

            // Forces a full collection and waits for finalizers before the body pass; this affects
            // memory use only and leaves the document unchanged.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            HtmlNode body = doc.DocumentNode.SelectSingleNode("//body");

            if (body == null)
            {
                if (CallbackReceiver != null)
                {
                    CallbackReceiver.Exception(Exceptions.UNKNOWNFORMAT);
                }
                return null;
            }

            // Any existing style and id on the body are overwritten; id 0 belongs to the body,
            // which is why the counter restarts at 1 below.
            body.SetAttributeValue("style", "white-space:pre-wrap");
            body.SetAttributeValue("id", "0");

            AtlasID = 1;

            // New maps for every document, so anchor ids and image names from an earlier run on
            // the same instance do not carry over.
            AnchorTargets = new Dictionary<string, int>();
            Filelist = new Dictionary<string, string>();
            OutDir = outdir;

            // The order matters: block elements must already be lifted before anchors are
            // numbered, and AnchorTargets must be complete before CheckBranch rewrites any href.
            FlattenHierachy(body.ChildNodes);
            FindAnchorIDs(body.ChildNodes);
            CheckBranch(body.Descendants());

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // A last sweep removes paragraphs that have no child nodes at all; a paragraph holding
            // only whitespace text is kept.
            var delParagraphs = doc.DocumentNode.SelectNodes("//p");
            if (delParagraphs != null)
            {
                foreach (HtmlNode delParagraph in delParagraphs)
                {
                    if (!delParagraph.HasChildNodes)
                    {
                        delParagraph.Remove();
                    }
                }
            }

            // Form C composes a base letter with a following combining mark where a precomposed
            // character exists, so "e" followed by U+0301 becomes the single character U+00E9.
            return doc.DocumentNode.OuterHtml.Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Repeats passes over the given nodes until one pass changes nothing. In a node other than
        /// a table, each block-element child is moved out to follow its parent, and a shallow clone
        /// of the parent is placed after it to take the inline children that follow. Example:
        /// `&lt;p&gt;a&lt;h1&gt;b&lt;/h1&gt;c&lt;/p&gt;` becomes
        /// `&lt;p&gt;a&lt;/p&gt;&lt;h1&gt;b&lt;/h1&gt;&lt;p&gt;c&lt;/p&gt;`. A clone carries the
        /// parent's id as well, and FindAnchorIDs later drops that duplicate because the key is
        /// already taken.
        /// </summary>
        private void FlattenHierachy(IEnumerable<HtmlNode> Nodes)
        {
            if (Nodes != null)
            {
                bool nodesWereChanged;
                do
                {
                    // The list is rebuilt from the live collection on every pass, so nodes lifted
                    // to this level in the previous pass are examined too.
                    var ParentNodes = Nodes.ToList();
                    nodesWereChanged = false;

                    foreach (var ParentNode in ParentNodes)
                    {
                        // Divs are renamed to paragraphs before their children are checked, so the
                        // shallow clones made below are paragraphs as well.
                        if (string.Equals(ParentNode.Name, "div", StringComparison.OrdinalIgnoreCase))
                            ParentNode.Name = "p";

                        if (ParentNode.HasChildNodes && !string.Equals(ParentNode.Name, "table", StringComparison.OrdinalIgnoreCase))
                        {
                            var ChildNodes = ParentNode.ChildNodes.ToList();
                            var lastNode = ParentNode;
                            foreach (var childnode in ChildNodes)
                            {
                                if (IsBlockElement(childnode.Name))
                                {
                                    nodesWereChanged = true;
                                    childnode.Remove();
                                    // lastNode starts as the parent itself, so the first block
                                    // child lands directly after the parent and each later one
                                    // after the most recent clone.
                                    ParentNode.ParentNode.InsertAfter(childnode, lastNode);
                                    lastNode = ParentNode.CloneNode(false);
                                    ParentNode.ParentNode.InsertAfter(lastNode, childnode);
                                }
                                else if (!lastNode.Equals(ParentNode))
                                {
                                    // Inline children before the first block child stay where they
                                    // are; only those after a block child move into the current
                                    // clone. If nothing follows the last block child, the clone
                                    // stays empty and is removed later as an empty paragraph.
                                    nodesWereChanged = true;
                                    childnode.Remove();
                                    lastNode.AppendChild(childnode);
                                }
                            }
                            ChildNodes.Clear();
                        }
                    }
                    ParentNodes.Clear();
                } while (nodesWereChanged);
            }
        }

        /// <summary>
        /// Walks the tree depth first and replaces each name or id attribute with a fresh numeric
        /// id. Example with AtlasID at 1: `&lt;a name="sec2"&gt;` becomes `&lt;a id="1"&gt;`,
        /// AnchorTargets gets "sec2" mapped to 1, and the counter moves to 2. A later node with the
        /// same key loses the attribute and gets no id here.
        /// </summary>
        private void FindAnchorIDs(IEnumerable<HtmlNode> Nodes)
        {
            if (Nodes != null)
            {
                var currentNodes = Nodes.ToList();
                int nlen = currentNodes.Count;
                for (int nindex = 0; nindex < nlen; nindex++)
                {
                    HtmlNode node = currentNodes[nindex];
                    // When a node has a name, its existing id is discarded and the name becomes
                    // the key.
                    if (node.Attributes["name"] != null)
                    {
                        node.Attributes.Remove("id");
                        if (!AnchorTargets.ContainsKey(node.Attributes["name"].Value))
                        {
                            node.Attributes.Add("id", AtlasID.ToString());

                            AnchorTargets.Add(node.Attributes["name"].Value, this.AtlasID);

                            AtlasID++;
                        }

                        node.Attributes.Remove("name");
                    }
                    else
                    {
                        // A node without a name is keyed by its old id value instead.
                        if (node.Attributes["id"] != null)
                        {
                            var anchorId = node.Attributes["id"].Value;
                            node.Attributes.Remove("id");
                            if (!AnchorTargets.ContainsKey(anchorId))
                            {
                                node.Attributes.Add("id", AtlasID.ToString());
                                AnchorTargets.Add(anchorId, this.AtlasID);
                                AtlasID++;
                            }
                        }
                    }

                    if (node.HasChildNodes)
                    {
                        FindAnchorIDs(node.ChildNodes);
                    }
                }
                currentNodes.Clear();
            }
        }
        /// <summary>
        /// Processes one level recursively and returns true when anything changed at this level or
        /// below. For each sibling it first recurses into the children, then cleans the style,
        /// rewrites internal hrefs, removes timestamps, wraps a lone text node in a span and
        /// applies the tag-specific rules of the switch. The level is repeated while a pass changes
        /// the tree, and a final cleanup removes empty nodes and merges neighbouring spans.
        /// CheckHTML passes all descendants of body rather than only its children, so at the top
        /// level most nodes are handled more than once.
        /// </summary>
        private bool CheckBranch(IEnumerable<HtmlNode> Nodes)
        {
            bool changesDone = false;

            if (Nodes != null)
            {
                var nodesWereChanged = false;
                StringBuilder wrapperString = new StringBuilder();
                List<HtmlNode> siblings;

                do
                {
                    nodesWereChanged = false;
                    // Snapshot of the current siblings; nodes removed during the pass are still
                    // visited from this list.
                    siblings = Nodes.ToList();

                    foreach (HtmlNode currentNode in siblings)
                    {
                        // Recursion happens only for nodes with children; empty text nodes are
                        // skipped.
                        if (currentNode.HasChildNodes || currentNode.NodeType == HtmlNodeType.Text) //check empty elements
                        {
                            if (!(currentNode.NodeType == HtmlNodeType.Text && currentNode.InnerText.Length == 0))
                            {
                                if (currentNode.HasChildNodes)
                                {
                                    recursionCounter++;

                                    // Recursion happens before this node's own handling. If a
                                    // child branch changed anything, the foreach is abandoned and
                                    // the sibling list is rebuilt, because the tree may have
                                    // shifted under the snapshot. A change made earlier in this
                                    // pass is kept.
                                    if (CheckBranch(currentNode.ChildNodes))
                                    {
                                        nodesWereChanged = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (currentNode.HasAttributes)
                        {
                            if (currentNode.Attributes.Contains("style"))
                            {
                                string styleString = currentNode.Attributes["style"].Value;

                                // CleanStyle reports whether it changed the string, and only then
                                // is the attribute replaced with the new value.
                                if (CleanStyle(ref styleString))
                                {
                                    currentNode.Attributes.Remove("style");
                                    currentNode.Attributes.Add("style", styleString);
                                }
                            }
                            if (currentNode.Attributes["href"] != null && currentNode.Attributes["href"].Value.Length > 0)
                            {
                                // The href is assumed to start with "#". The first character is
                                // dropped and the rest is looked up among the renumbered anchors.
                                // Unknown targets, including external links, stay unchanged, and
                                // so does an empty href.
                                var link = currentNode.Attributes["href"].Value.Substring(1);
                                // Example: with "sec2" mapped to 7, href "#sec2" becomes "#7".
                                if (AnchorTargets.ContainsKey(link))
                                {
                                    currentNode.Attributes.Remove("href");
                                    currentNode.Attributes.Add("href", "#" + AnchorTargets[link]);
                                }
                            }
                        }

                        if (currentNode.NodeType == HtmlNodeType.Text)
                        {//handle timestamp
                            if (timestampFormat != TimestampFormat.Unknown)
                            {
                                string cleaned = currentNode.InnerHtml;
                                string rexformat;
                                // The F4 pattern removes text such as "#12:34:56-7#"; any other
                                // known format removes text such as "[12:34:56]". The pattern is
                                // applied to the node's markup.
                                if (timestampFormat == TimestampFormat.F4)
                                {
                                    rexformat = "#\\d\\d\\:\\d\\d\\:\\d\\d-\\d#";
                                }
                                else
                                {
                                    rexformat = "(\\[\\d\\d\\:\\d\\d\\:\\d\\d\\])";
                                }
                                Regex timestampFilter = new Regex(rexformat, RegexOptions.IgnoreCase);
                                currentNode.InnerHtml = timestampFilter.Replace(cleaned, "");
                            }

                            // A text node that is the only child of a p, div or body is placed
                            // inside a new span, so the paragraph holds a span element that can
                            // take an id.
                            if (currentNode.ParentNode != null && currentNode.ParentNode.ChildNodes.Count <= 1)
                            {
                                //check if textnode is only child node
                                var parent = currentNode.ParentNode.Name.ToLower();

                                if (parent == "p" || parent == "div" || parent == "body")
                                { // enclose textnode in span element
                                    HtmlNode span = HtmlNode.CreateNode("<span></span>");
                                    HtmlNode parentNode = currentNode.ParentNode;

                                    span.AppendChild(currentNode);
                                    parentNode.ReplaceChild(span, currentNode);
                                }
                            }
                        }
                        else
                        {
                            // Element names are lower-cased before dispatch, so the cases below
                            // match in any case.
                            var nodeName = currentNode.Name.ToLower();

                            switch (nodeName)
                            {
                                // An empty div is removed through RemoveNode, which may also
                                // remove ancestors left empty. A div inside a span, p or div is
                                // unwrapped: its children are appended to the end of that parent
                                // and the div is detached. Divs under any other parent are kept.
                                case "div":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        RemoveNode(currentNode);
                                        nodesWereChanged = true;
                                        break;
                                    }

                                    var parent = currentNode.ParentNode;
                                    var parentName = parent.Name.ToLower();

                                    if (!parentName.Equals("span") && !parentName.Equals("p") && !parentName.Equals("div"))
                                        break;

                                    parent.AppendChildren(currentNode.ChildNodes);
                                    currentNode.Remove();
                                    nodesWereChanged = true;
                                    break;


                                // An empty anchor gets a span holding one space, so it has content
                                // and the empty-node rules do not remove it.
                                case "a":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        //handle empty anchor
                                        HtmlNode addedText = HtmlNode.CreateNode("<span> </span>");
                                        currentNode.AppendChild(addedText);
                                        nodesWereChanged = true;
                                    }
                                    break;

                                // An empty paragraph is detached directly rather than through
                                // RemoveNode, so its ancestors are not checked for emptiness here.
                                case "p":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        if (currentNode.ParentNode != null)
                                        {
                                            currentNode.ParentNode.RemoveChild(currentNode);
                                            nodesWereChanged = true;
                                        }
                                    }
                                    break;

                                // An empty span whose style contains "width:" gets a single space
                                // and is kept, so it still takes up room; any other empty span is
                                // removed and counted.
                                case "span":
                                    var span = currentNode;
                                    if (!currentNode.HasChildNodes)
                                    {
                                        if (currentNode.Attributes.Contains("style"))
                                        {
                                            string styleString = currentNode.Attributes["style"].Value;

                                            if (styleString.Contains("width:"))
                                            {
                                                HtmlTextNode space = (HtmlTextNode)HtmlNode.CreateNode(" ");
                                                currentNode.AppendChild(space);
                                            }

                                        }
                                        if (currentNode.HasChildNodes)
                                            break;

                                        RemoveNode(currentNode);
                                        span = null;
                                        RemovedSpans++;
                                        nodesWereChanged = true;
                                        break;
                                    }

                                    if (span.ChildNodes.Count() == 1 && span.FirstChild.NodeType == HtmlNodeType.Text)
                                    {
                                        // combining diacritics (0300-036F, 1AB0-1AFF, 1DC0-1DFF, FE20-FE2F)
                                        // see http://www.unicode.org/notes/tn22/
                                        // http://www.unicode.org/charts/#symbols
                                        // http://www.codetable.net/unicode/768
                                        var textNode = span.FirstChild;
                                        var innertext = textNode.InnerText;
                                        if (innertext.Length > 0)
                                        {
                                            // Checks only the first character; the rest of the
                                            // text is examined only after a leading combining mark
                                            // is found.
                                            var firstchar = innertext[0];
                                            if (IsCombiningDiacriticalMark(firstchar))
                                            {
                                                // The leading run of combining marks is moved to the
                                                // end of the previous span's first child, so each
                                                // mark follows the letter it modifies. Example:
                                                // previous span "cafe", this span U+0301 followed by
                                                // " au lait"; the previous span becomes "café" and
                                                // this span keeps " au lait". When there is no
                                                // previous span to take the marks, this span is
                                                // removed.
                                                var textSection = span.PreviousSibling;
                                                if (textSection != null && string.Equals(textSection.Name, "span", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    var textNodes = textSection.FirstChild;
                                                    if (textNodes != null)
                                                    {
                                                        var diacriticChars = new StringBuilder();

                                                        diacriticChars.Append(firstchar);
                                                        // Collects the consecutive combining marks at the
                                                        // start of the text and stops at the first character
                                                        // that is not one.
                                                        for (var i = 1; i < innertext.Length; i++)
                                                        {
                                                            var newchar = innertext[i];
                                                            if (IsCombiningDiacriticalMark(newchar))
                                                            {
                                                                diacriticChars.Append(newchar);
                                                            }
                                                            else
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        if (diacriticChars.Length > 0)
                                                        {
                                                            // The marks are removed from this span's text and
                                                            // appended to the previous span's text.
                                                            textNode.InnerHtml = innertext.Substring(diacriticChars.Length);
                                                            diacriticChars.Insert(0, textNodes.InnerHtml);
                                                            textNodes.InnerHtml = diacriticChars.ToString();
                                                        }

                                                        // A span that held nothing but combining marks is
                                                        // empty now and is removed.
                                                        if (textNode.InnerText.Length == 0)
                                                        {
                                                            RemoveNode(span);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RemoveNode(span);
                                                    }
                                                }
                                                else
                                                {
                                                    RemoveNode(span);
                                                }
                                            }
                                        }
                                    }

                                    // The span was removed above or is no longer attached, so the
                                    // nesting rules below cannot apply to it.
                                    if (span == null || span.ParentNode == null)
                                    {
                                        break;
                                    }

                                    // A span nested in another span is re-inserted as a clone
                                    // right after that span, and the original is removed. What
                                    // followed it moves into a shallow copy of the outer span
                                    // after the clone, so the text keeps its order.
                                    if (string.Equals(span.ParentNode.Name, "span", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // don't nest span nodes
                                        // insert node into parents parent node and remove span

                                        var spanParent = span.ParentNode;
                                        // The shallow copy drops its id, so the original id stays
                                        // unique to the outer span.
                                        var restSpan = spanParent.CloneNode(false);
                                        restSpan.Attributes.Remove("id");
                                        while (span.NextSibling != null)
                                            restSpan.AppendChild(spanParent.RemoveChild(span.NextSibling));

                                        // Both inserts go directly after the outer span, so
                                        // inserting restSpan first and the clone second gives the
                                        // order outer span, clone, rest.
                                        var cpSpan = span.Clone();
                                        spanParent.ParentNode.InsertAfter(restSpan, spanParent);
                                        spanParent.ParentNode.InsertAfter(cpSpan, spanParent);
                                        RemoveNode(span);
                                        nodesWereChanged = true;
                                        break;
                                    }
                                    else if (string.Equals(span.ParentNode.Name, "tr", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A span sitting directly in a table row is unwrapped: its
                                        // children are appended to the row, and its attributes are
                                        // copied to the row.
                                        span.ParentNode.AppendChildren(span.ChildNodes);
                                        //delete id attribute of the removed node since they must be unique (invalid html error of aspose)
                                        span.Attributes.Remove("id");
                                        //transfer attributes from previous node
                                        //e.g. widths that are specified with css classes in the original html
                                        foreach (HtmlAttribute spanAttr in span.Attributes)
                                        {
                                            // An attribute the row lacks is added; one it already
                                            // has gets the span's value appended after "; ", so a
                                            // row style "width:10pt" and a span style "color:red"
                                            // give "width:10pt; color:red".
                                            if (!span.ParentNode.Attributes.Contains(spanAttr.Name))
                                            {//add attribute from removed node
                                                span.ParentNode.Attributes.Append(spanAttr);
                                            }
                                            else
                                            {//merge attributes' values
                                                var attr = span.ParentNode.Attributes[spanAttr.Name];
                                                span.ParentNode.Attributes.Remove(attr);
                                                attr.Value = attr.Value + "; " + spanAttr.Value;
                                                span.ParentNode.Attributes.Append(attr);
                                            }
                                        }

                                        // The span is detached after its children and attributes
                                        // have been passed on to the row.
                                        span.Remove();
                                        break;
                                    }
                                    break;
                                // The src is replaced with the hash-based file name; it stays
                                // unchanged when the file lies outside OutDir.
                                case "img":
                                    if (currentNode.Attributes["src"] != null)
                                    {
                                        var src = currentNode.Attributes["src"].Value;
                                        var newfile = GetImageFileName(OutDir, Filelist, src);
                                        currentNode.Attributes["src"].Value = newfile;
                                    }
                                    break;
                                // A break directly under body is wrapped in a new paragraph.
                                // Elsewhere the code walks upward while the break, and then each
                                // ancestor, is the last child. At the first block ancestor the
                                // trailing run of breaks moves out, each into its own paragraph
                                // after that block; a td ancestor stops the walk without changes.
                                case "br":
                                    //handle chained breaks
                                    var isLast = false;
                                    var parentNode = currentNode.ParentNode;
                                    var prevNode = currentNode;
                                    //handle root level breaks
                                    if (string.Equals(parentNode.Name, "body", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The clone goes into the new paragraph, and that
                                        // paragraph replaces the original break in the body.
                                        var breakClone = currentNode.Clone();
                                        var paragraphNode = HtmlNode.CreateNode("<p>");
                                        paragraphNode.AppendChild(breakClone);
                                        parentNode.ReplaceChild(paragraphNode, currentNode);
                                        break;
                                    }
                                    // prevNode climbs with parentNode, so each step checks whether
                                    // the ancestor just left is the last child of the next one.
                                    do
                                    {//check isLast
                                        if (parentNode.LastChild.Equals(prevNode))
                                        {
                                            isLast = true;
                                        }
                                        else
                                        {
                                            isLast = false;
                                            break;
                                        }
                                        if (IsBlockElement(parentNode.Name))
                                        {
                                            if (isLast)
                                            {
                                                //enclose in new paragraph only if there is no paragraph ancestor
                                                var prevSibling = currentNode;
                                                // A paragraph that holds nothing but this break is
                                                // left unchanged.
                                                if (string.Equals(parentNode.Name, "p", StringComparison.OrdinalIgnoreCase) && parentNode.ChildNodes.Count == 1)
                                                {
                                                    break;
                                                }
                                                // Trace for `<p>text<br><br></p>`: the last break
                                                // moves into a new paragraph after p, then the first
                                                // break does too and lands directly after p, ahead
                                                // of the earlier one; p is down to one child, so the
                                                // loop ends with
                                                // `<p>text</p><p><br></p><p><br></p>`.
                                                do
                                                {
                                                    var remnode = prevSibling.PreviousSibling;
                                                    prevSibling.Remove();
                                                    var paragraphNode = HtmlNode.CreateNode("<p>");
                                                    paragraphNode.AppendChild(prevSibling);
                                                    parentNode.ParentNode.InsertAfter(paragraphNode, parentNode);
                                                    prevSibling = remnode;
                                                    if (parentNode.ChildNodes.Count <= 1 || prevSibling == null)
                                                        break;
                                                } while (string.Equals(prevSibling.Name, "br", StringComparison.OrdinalIgnoreCase));
                                            }
                                            break;
                                        }
                                        else if (string.Equals(parentNode.Name, "td", StringComparison.OrdinalIgnoreCase))
                                        {
                                            isLast = false;
                                            break;
                                        }
                                        prevNode = parentNode;
                                        parentNode = parentNode.ParentNode;
                                    } while (!string.Equals(parentNode.Name, "body", StringComparison.OrdinalIgnoreCase));

                                    if (isLast && !isLast && !string.Equals(currentNode.ParentNode.Name, "p", StringComparison.OrdinalIgnoreCase))
                                    {//check if parent is a div and enclose break in paragraph
                                        var parNode = currentNode.ParentNode;
                                        currentNode.Remove();
                                        var paragraphNode = HtmlNode.CreateNode("<p>");
                                        paragraphNode.AppendChild(currentNode);
                                        parNode.ParentNode.InsertAfter(paragraphNode, parNode);
                                    }
                                    break;

                                // Adds a colgroup when the table has none, puts direct row
                                // children into a tbody appended at the end, or, when a tbody
                                // already exists, moves the last tbody to the end. The colgroup is
                                // prepended last, so it comes first in the table.
                                case "table":
                                    var tableChildren = currentNode.ChildNodes;
                                    HtmlNode colgroup = HtmlNode.CreateNode("<colgroup>");

                                    // The new colgroup node only supplies a name to compare with;
                                    // ContainsNode looks at direct children only.
                                    if (!ContainsNode(colgroup, tableChildren))
                                    {
                                        // The column count is the highest number of td descendants
                                        // found in any single row, so rows with 2 and 3 cells give
                                        // 3 col elements. th cells are not counted, and cells of
                                        // nested tables count toward their outer rows.
                                        var rows = currentNode.SelectNodes(".//tr");
                                        var cols = 0;

                                        if (rows != null && rows.Count > 0)
                                        {
                                            for (var i = 0; i < rows.Count; i++)
                                            {
                                                var tableData = rows[i].SelectNodes(".//td");

                                                if (tableData != null && tableData.Count > cols)
                                                    cols = tableData.Count;
                                            }
                                        }

                                        if (cols > 0)
                                        {
                                            for (var i = 0; i < cols; i++)
                                            {
                                                HtmlNode col = HtmlNode.CreateNode("<col />");
                                                colgroup.AppendChild(col);
                                            }
                                        }

                                        tableChildren = currentNode.ChildNodes;
                                    }
                                    else
                                    {
                                        colgroup = null;
                                    }

                                    // Only tr elements that are direct children of the table move
                                    // into the new tbody; other children stay in place.
                                    HtmlNode tbodyNode = HtmlNode.CreateNode("<tbody>");
                                    if (!ContainsNode(tbodyNode, tableChildren))
                                    {
                                        //add tbody-wrapper for rows
                                        var kidList = tableChildren.ToList();
                                        foreach (HtmlNode tableNode in kidList)
                                        {
                                            if (string.Equals(tableNode.Name, "tr", StringComparison.OrdinalIgnoreCase))
                                            {
                                                currentNode.RemoveChild(tableNode);
                                                tbodyNode.AppendChild(tableNode);
                                            }
                                        }
                                        kidList.Clear();

                                        currentNode.AppendChild(tbodyNode);
                                    }
                                    else if (!string.Equals(currentNode.LastChild.Name, "tbody", StringComparison.OrdinalIgnoreCase))
                                    {//otherwise make tbody the last element (happens when there is a tfoot element, which is still shown last)
                                        // When a tbody exists but another element comes after it,
                                        // the last tbody is detached and appended again so that it
                                        // becomes the last child.
                                        currentNode.AppendChild(currentNode.RemoveChild(currentNode.ChildNodes.Last(n => string.Equals(n.Name, "tbody", StringComparison.OrdinalIgnoreCase))));
                                    }

                                    if (colgroup != null)
                                        currentNode.PrependChild(colgroup);
                                    break;

                                case "hr":
                                    // A rule nested inside other elements is moved out before its
                                    // ancestor that stands in body.
                                    if (string.Equals(currentNode.ParentNode.Name, "body", StringComparison.OrdinalIgnoreCase))
                                        break;

                                    //move horizontal rules out of nested elements
                                    var hrParent = currentNode.ParentNode;
                                    // Climbs to the ancestor that sits directly in body; the
                                    // rule's clone is inserted before that ancestor, and the
                                    // original is removed through RemoveNode, which may also
                                    // remove ancestors left empty.
                                    while (hrParent.ParentNode != null && !string.Equals(hrParent.ParentNode.Name, "body", StringComparison.OrdinalIgnoreCase))
                                        hrParent = hrParent.ParentNode;
                                    var hrClone = currentNode.Clone();
                                    hrParent.ParentNode.InsertBefore(hrClone, hrParent);
                                    RemoveNode(currentNode);
                                    nodesWereChanged = true;
                                    break;

                                // These elements are removed together with everything inside them.
                                case "xml":
                                case "style":
                                case "frameset":
                                case "frame":
                                case "ruby":
                                case "font":
                                    RemoveNode(currentNode);
                                    break;
                                // Form controls are removed, and each removal is logged by node
                                // name.
                                case "button":
                                case "input":
                                    RemoveNode(currentNode);
                                    Logger.LogTotal("a form node " + currentNode.Name);
                                    break;
                                // Inserted or deleted content is reported as a changed document,
                                // and the element is removed either way, whether or not it has
                                // content.
                                case "ins":
                                case "del":
                                    if (currentNode.HasChildNodes && CallbackReceiver != null)
                                    {
                                        CallbackReceiver.Exception(Exceptions.CHANGEDDOCUMENT);
                                    }
                                    RemoveNode(currentNode);
                                    break;

                                // Media, embedded and form-related elements are removed together
                                // with their content.
                                case "video":
                                case "audio":
                                case "option":
                                case "embed":
                                case "object":
                                case "form":
                                case "fieldset":
                                case "legend":
                                case "label":
                                case "datalist":
                                case "optgroup":
                                case "textarea":
                                case "keygen":
                                case "output":
                                case "progress":
                                case "meter":
                                case "select":
                                case "map":
                                case "area":
                                case "iframe":
                                    RemoveNode(currentNode);
                                    break;

                                // These containers and inline formatting elements are kept and
                                // removed only when they have no children.
                                case "tr":
                                case "tfoot":
                                case "address":
                                case "article":
                                case "aside":
                                case "blockquote":
                                case "canvas":
                                case "dd":
                                case "dl":
                                case "figcaption":
                                case "figure":
                                case "footer":
                                case "h1":
                                case "h2":
                                case "h3":
                                case "h4":
                                case "h5":
                                case "h6":
                                case "li":
                                case "main":
                                case "nav":
                                case "noscript":
                                case "pre":
                                case "section":
                                case "b":
                                case "i":
                                case "em":
                                case "q":
                                case "strong":
                                case "sub":
                                case "sup":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        RemoveNode(currentNode);
                                    }
                                    break;
                                // An empty cell gets a break, so it still has a child and keeps
                                // its place in the row.
                                case "td":
                                case "th":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        HtmlNode br = HtmlNode.CreateNode("<br/>");
                                        currentNode.AppendChild(br);
                                    }
                                    break;
                                // An empty tbody gets one row with one cell holding a break, so
                                // the table body is not empty.
                                case "tbody":
                                    if (!currentNode.HasChildNodes)
                                    {
                                        HtmlNode tr = HtmlNode.CreateNode("<tr>");
                                        currentNode.AppendChild(tr);
                                        HtmlNode td = HtmlNode.CreateNode("<td>");
                                        tr.AppendChild(td);
                                        HtmlNode br = HtmlNode.CreateNode("<br/>");
                                        td.AppendChild(br);
                                    }
                                    break;

                                // Any other non-block element directly under body is replaced by a
                                // new `<p><span>…</span></p>` parsed from its markup, so the
                                // element inside is a copy built from that markup.
                                default:
                                    //enclose elements outside the body in paragraph element
                                    if (!IsBlockElement(currentNode.Name) && currentNode.ParentNode != null && string.Equals(currentNode.ParentNode.Name, "body", StringComparison.OrdinalIgnoreCase))
                                    {
                                        wrapperString.Append("<p><span>");
                                        wrapperString.Append(currentNode.OuterHtml);
                                        wrapperString.Append("</span></p>");
                                        HtmlNode enclosedNode = HtmlNode.CreateNode(wrapperString.ToString());
                                        currentNode.ParentNode.ReplaceChild(enclosedNode, currentNode);
                                        wrapperString.Clear();
                                    }
                                    break;
                            }
                        }
                    }//end of foreach

                    // changesDone remembers that some pass at this level changed the tree, even
                    // though the last pass, which ended the loop, changed nothing.
                    if (nodesWereChanged)
                    {
                        changesDone = true;
                    }

                } while (nodesWereChanged);

                //delete empty nodes
                foreach (HtmlNode currentnode in siblings)
                {
                    // Cleanup over the last snapshot: empty text nodes go first, then spans, list
                    // items and block elements without children.
                    var nodeText = currentnode.InnerText;

                    if (!currentnode.HasChildNodes && currentnode.NodeType == HtmlNodeType.Text)
                    {
                        if (nodeText.Length == 0)
                        {//removes text nodes with empty String ""
                            RemoveNode(currentnode);
                            changesDone = true;
                            continue;
                        }
                    }

                    // td is not in BlockElements, so an empty cell is not removed by this rule.
                    if (!currentnode.HasChildNodes)
                    {
                        if (string.Equals(currentnode.Name, "span", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(currentnode.Name, "li", StringComparison.OrdinalIgnoreCase) ||
                            IsBlockElement(currentnode.Name))
                        {
                            //p, div, pre, table, td, or any heading
                            RemoveNode(currentnode);
                            changesDone = true;
                            continue;
                        }
                    }//nodes with empty string ""

                    // Adjacent spans that each hold a single text node are merged when both have
                    // no style or the same style string. The InnerText of a text node is its
                    // markup as written, so entities in it stay encoded.
                    if (currentnode.HasChildNodes && currentnode.ChildNodes.Count == 1 && currentnode.FirstChild.NodeType == HtmlNodeType.Text)
                    {//merge adjascent nodes
                        // Only spans are merged, and only when both the current span and its
                        // previous sibling hold exactly one text node.
                        if (string.Equals(currentnode.Name, "span", StringComparison.OrdinalIgnoreCase))
                        {
                            HtmlNode previousNode = currentnode.PreviousSibling;
                            if (previousNode != null && previousNode.HasChildNodes && previousNode.ChildNodes.Count == 1 && previousNode.FirstChild.NodeType == HtmlNodeType.Text)
                            {
                                if (string.Equals(previousNode.Name, "span", StringComparison.OrdinalIgnoreCase))
                                {
                                    string previousStyle = null, currentStyle = null;

                                    if (previousNode.Attributes.Contains("style"))
                                    {
                                        previousStyle = previousNode.Attributes["style"].Value;
                                    }
                                    if (currentnode.Attributes.Contains("style"))
                                    {
                                        currentStyle = currentnode.Attributes["style"].Value;
                                    }

                                    // Styles are compared as exact strings, so "color:red" and
                                    // "color: red" keep two spans apart.
                                    var mergeSpans = false;
                                    if (previousStyle == null && currentStyle == null)
                                    {
                                        mergeSpans = true;
                                    }
                                    else if (previousStyle != null && currentStyle != null && previousStyle.Equals(currentStyle))
                                    {
                                        mergeSpans = true;

                                    }

                                    if (mergeSpans)
                                    {
                                        var prevSubNode = previousNode.FirstChild;
                                        var innerText = currentnode.FirstChild.InnerText;
                                        // Example: a previous span "Hello" and a current span "
                                        // world" with equal styles leave "Hello world" in the
                                        // previous span and remove the current one.
                                        prevSubNode.InnerHtml = prevSubNode.InnerText + innerText;

                                        currentnode.Remove();

                                        RemovedSpans++;
                                        changesDone = true;
                                    }
                                }
                            }
                        }
                    }
                }

                siblings.Clear();
            }
            return changesDone;
        }

#region node handling

        /// <summary>
        /// Compares names only, case-sensitively, against the direct children of the collection;
        /// the passed node serves only to carry the name.
        /// </summary>
        private bool ContainsNode(HtmlNode node, HtmlNodeCollection collection)
        {
            foreach (HtmlNode newNode in collection)
            {
                if (node.Name.Equals(newNode.Name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Detaches the node, then climbs its ancestors and removes each one left without content.
        /// Example: removing the only span in
        /// `&lt;td&gt;&lt;p&gt;&lt;span/&gt;&lt;/p&gt;&lt;/td&gt;` detaches the span and then the
        /// now empty p, while the td gets a `&lt;br&gt;` and stops the climb. It returns the
        /// ancestor where the climb stopped, or null when it reached the top.
        /// </summary>
        private HtmlNode RemoveNode(HtmlNode node)
        {
            HtmlNode returnNode = node;
            HtmlNode returnParent = node.ParentNode;

            //remove node at all cost
            returnNode.Remove();

            // Stays true while the ancestor just examined may be removed in the next step.
            bool nodeWasEmpty = true;

            while (nodeWasEmpty && returnParent != null)
            {
                // On the first step this detaches the node again; on later steps it detaches the
                // ancestor found empty.
                returnNode.Remove();

                var parentName = returnParent.Name.ToLower();
                switch (parentName)
                {
                    // An anchor with content stops the climb. An empty anchor with attributes gets
                    // a placeholder span and stops it; an empty anchor without attributes is
                    // removed in the next step.
                    case "a":
                        if (returnParent.HasChildNodes)
                        {
                            nodeWasEmpty = false;
                            break;
                        }
                        if (!returnParent.HasAttributes)
                        {
                            break;
                        }

                        HtmlNode addedText = HtmlNode.CreateNode("<span name='added'> </span>");
                        returnParent.AppendChild(addedText);

                        nodeWasEmpty = false;
                        break;

                    // These containers stop the climb when they still have children and are
                    // removed in the next step when they are empty.
                    case "span":
                    case "p":
                    case "div":
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                    case "li":
                    case "ul":
                    case "ol":
                    case "table":
                    case "tr":
                        if (returnParent.HasChildNodes)
                        {
                            nodeWasEmpty = false;
                        }
                        break;
                    // A cell is never removed here; an empty one gets a break.
                    case "td":
                        if (!returnParent.HasChildNodes)
                        {
                            HtmlNode br = HtmlNode.CreateNode("<br>");
                            returnParent.AppendChild(br);
                        }
                        nodeWasEmpty = false;
                        break;
                    // The climb always stops at a table body or the document body.
                    case "tbody":
                    case "body":
                        nodeWasEmpty = false;
                        break;
                    default:
                        break;
                }

                if (nodeWasEmpty)
                {
                    returnNode = returnParent;
                    returnParent = returnParent.ParentNode;
                }
            }

            return returnParent;
        }

        /// <summary>
        /// Returns the nearest ancestor whose name is in the target list for the node's kind, or
        /// body, whichever comes first; returns null when neither occurs. The target names are
        /// compared case-sensitively, while "body" is matched ignoring case.
        /// </summary>
        private HtmlNode FindParent(HtmlNode node)
        {
            string[] targets;
            var name = node.Name.ToLower();
            switch (name)
            {
                case "li":
                    targets = new string[] { "ul", "ol" };
                    break;

                case "td":
                    targets = new string[] { "th", "tr" };
                    break;

                case "tr":
                    targets = new string[] { "tbody" };
                    break;

                case "div":
                    targets = new string[] { "body", "div" };
                    break;

                case "hr":
                    targets = new string[] { "body" };
                    break;

                default:
                    targets = new string[] { "p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "blockquote", "pre", "td" };
                    break;
            }

            var parent = node.ParentNode;
            while (parent != null)
            {
                if (targets.Contains(parent.Name) || string.Equals(parent.Name, "body", StringComparison.OrdinalIgnoreCase))
                    break;

                parent = parent.ParentNode;
            }

            return parent;
        }

        /// <summary>
        /// Example: "H1", "h1" and "TABLE" all count as block elements, while "span" and "td" do
        /// not.
        /// </summary>
        private bool IsBlockElement(string nodeName)
        {
            return BlockElements.Contains(nodeName.ToLower());
        }

        /// <summary>
        /// Decides by Unicode category rather than by code point range: spacing, non-spacing and
        /// enclosing marks all count, so U+0301 (a non-spacing mark) returns true and a letter
        /// returns false.
        /// </summary>
        private bool IsCombiningDiacriticalMark(char c)
        {
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
            return cat == UnicodeCategory.SpacingCombiningMark || cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.EnclosingMark;
        }

#endregion node handling

#region css handling
        /// <summary>
        /// Splits each style block's text at "}" and each piece at "{"; a piece with exactly one
        /// "{" has its declaration part cleaned by CleanStyle. Example: "p{color:red;display:none}"
        /// becomes "p{color:red}". Pieces holding more than one "{", such as at-rules that wrap
        /// other rules, are kept unchanged.
        /// </summary>
        private void CheckHeadStyle(ref IEnumerable<HtmlNode> headStyles)
        {
            foreach (HtmlNode headStyle in headStyles)
            {
                var doChange = false;
                var styles = new List<string>();
                // Splitting at "}" leaves a trailing piece after the last rule; it passes through
                // unchanged and is joined back, so the closing brace survives.
                var cssRules = headStyle.InnerHtml.Split('}');

                foreach (var cssRule in cssRules)
                {
                    var css = cssRule.Split('{');

                    // Exactly two parts means selector and declarations; the cleaned declarations
                    // are joined back behind the selector with "{".
                    if (css.Length == 2)
                    {
                        if (CleanStyle(ref css[1]))
                        {
                            styles.Add(string.Join("{", css));
                            doChange = true;
                        }
                        else
                            styles.Add(cssRule);
                    }
                    else
                    {
                        styles.Add(cssRule);
                    }

                    Array.Clear(css, 0, css.Length);
                }

                Array.Clear(cssRules, 0, cssRules.Length);

                if (doChange)
                    headStyle.InnerHtml = string.Join("}", styles);

                styles.Clear();
            }
        }

        /// <summary>
        /// Splits at ";" and drops every declaration containing "position:absolute" or containing
        /// "display" anywhere; quotes around "inherit" are removed. Matching is case-sensitive
        /// substring matching, so "position: absolute" with a space is kept. Example:
        /// `width:10pt;display:none;font-family:"inherit"` becomes
        /// `width:10pt;font-family:inherit`. Returns true only when something changed.
        /// </summary>
        protected bool CleanStyle(ref string styleString)
        { //remove absolute positions
            bool doChange = false;
            var styles = new List<string>();

            // A trailing ";" produces an empty last piece that is kept, so the rejoined string
            // ends in ";" again.
            var styleList = styleString.Split(';');
            foreach (string style in styleList)
            {
                // The checks run in this order, so a declaration containing both "display" and a
                // quoted inherit is dropped, not rewritten.
                if (style.Contains("position:absolute"))
                {
                    doChange = true;
                }
                else if (style.Contains("display"))
                {//ignore display:none style and nodes that get invisible this way
                    doChange = true;
                }
                else if (style.Contains("\"inherit\""))
                {
                    styles.Add(style.Replace("\"inherit\"", "inherit"));
                    doChange = true;
                }
                else if (style.Contains("'inherit'"))
                {
                    styles.Add(style.Replace("'inherit'", "inherit"));
                    doChange = true;
                }
                else
                    styles.Add(style);
            }

            Array.Clear(styleList, 0, styleList.Length);

            // The string is rebuilt only on change, so unchanged input keeps its exact original
            // spacing.
            if (doChange)
            {
                styleString = string.Join(";", styles);
            }

            styles.Clear();

            return doChange;
        }

#endregion

        /// <summary>
        /// Overwrites the input file in place with the processed HTML. Returns false and leaves the
        /// file untouched when processing returns null.
        /// </summary>
        public bool ProcessResult(string filename, string outdir, TimestampFormat timestampformat = TimestampFormat.Unknown)
        {
            this.timestampFormat = timestampformat;
            // The whole file is read into memory; ProcessInMemory works on the full string.
            var rawText = File.ReadAllText(filename);

            var newText = ProcessInMemory(rawText, outdir);
            if (newText != null)
            {
                File.WriteAllText(filename, newText);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies text-level replacements, then CheckHTML and Handlespan. Returns null and reports
        /// status -1 when CheckHTML fails.
        /// </summary>
        public string ProcessInMemory(string rawText, string outdir)
        {
            // Non-breaking spaces, both as the literal U+00A0 character and as the "&#xa0;" and
            // "&nbsp;" entities, are turned into plain spaces. Carriage returns are dropped. This
            // happens before any length comparison, so these replacements never trigger the
            // absolute-position warning below.
            var filteredText = Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(rawText, @"\u00A0", " "), "&#xa0;", " "), @"\r", string.Empty), "&nbsp;", " ");

            // set blank if pdf is broken
            string newText = Regex.Replace(Regex.Replace(Regex.Replace(filteredText, "style=\"width:35.45pt; text-indent:0pt; display:inline-block\">", "class='pre-ws'>\t"), "</span><span style=\"font-family:'Apple Color Emoji'; color:#?\\w{6}?\">", string.Empty), "\\s*letter-spacing:-?\\d+\\.?(\\d+)?pt;?", string.Empty);
            //letter-spacing gets called to late so some letter spacing stays unchanged

            if (newText.Length != filteredText.Length)
            {
                // The lengths differ when any of the three replacements above matched: a
                // fixed-width inline-block span turned into a tab with the pre-ws class, a span
                // boundary with one particular font family and colour removed, or a letter-spacing
                // declaration such as " letter-spacing:-0.5pt;" removed. The handler gets the
                // receiver only when one exists, and the warning is issued either way.
                var newcbHandler = new CallbackHandler();
                if (this.CallbackReceiver != null)
                {
                    newcbHandler.SetCallbackConverter(this.CallbackReceiver);
                }
                newcbHandler.Warning("found absolute positions");
            }

            //free original text before checks are executed to save memory
            filteredText = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // A null result means CheckHTML found no head or body and has already reported
            // UNKNOWNFORMAT.
            var html = CheckHTML(newText, outdir);

            if (html != null)
            {
                var finishedHtml = Handlespan(html);

                html = null;
                return finishedHtml;
            }

            if (this.CallbackReceiver != null)
            {
                this.CallbackReceiver.Status(-1);
            }
            return null;
        }

        /// <summary>
        /// Resolves the source against outdir; sources that resolve outside it are returned
        /// unchanged. Otherwise the file is hashed and the file-name part of the source without
        /// extension is replaced with the hash, so "img/photo.png" keeps its folder "img" and
        /// extension ".png".
        /// </summary>
        private string GetImageFileName(
            string outdir,
            Dictionary<string, string> filelist,
            string image
            )
        {
            string newfilename;

            // A source seen before returns its recorded name without touching the file again.
            if (!filelist.TryGetValue(image, out newfilename))
            { //new image
                String filename = Path.Combine(outdir, image);
                if (!IsInsideFolder(outdir, filename))
                {
                    return image;
                }

                var bArrHash = PartialMD5.ComputeHash(filename);
                var strHash = BitConverter.ToString(bArrHash);
                Array.Clear(bArrHash, 0, bArrHash.Length);

                var pmd5 = strHash.Replace("-", string.Empty);
                // Only the file name without extension is swapped; the relative folder and the
                // extension in the source stay as they were.
                newfilename = image.Replace(Path.GetFileNameWithoutExtension(image), pmd5);


                // The new path is checked against outdir as well before anything is moved.
                var newpath = Path.Combine(outdir, newfilename);
                if (!IsInsideFolder(outdir, newpath))
                {
                    return image;
                }
                // If a file with the hash name already exists, nothing is moved and nothing is
                // recorded, but the hash name is still returned.
                if (!File.Exists(newpath))
                {
                    try
                    {
                        // The mapping is recorded and the receiver told only after the move
                        // succeeded.
                        File.Move(filename, newpath);
                        filelist.Add(image, newfilename);

                        if (CallbackReceiver != null)
                        {
                            CallbackReceiver.Image(newpath);
                        }
                    }
                    catch (IOException e)
                    {
                        // Only IOException is caught; on it the source keeps its old name. Other
                        // exceptions from the move are not handled here.
                        Logger.LogError("exception during image copy occured: " + e);
                        newfilename = image;
                    }
                }
            }
            return newfilename;
        }

        /// <summary>
        /// Compares full paths, with a separator appended to the folder, so a folder "/out" does
        /// not contain "/output/x". An empty or null folder means the current directory, and the
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // A null or empty folder is replaced by "." before it is turned into a full path.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // A path equal to the folder itself lacks the appended separator and therefore does
            // not count as inside it.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the HTML again and gives an id, continuing from AtlasID, to every non-text
        /// descendant of body that lacks one, then adds self-closing slashes and normalizes to form
        /// C. This document is loaded without OptionWriteEmptyNodes, so void elements come out as,
        /// for example, `&lt;br&gt;`, and the regexes turn that into `&lt;br/&gt;`.
        /// </summary>
        private string Handlespan(string source)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(source);

            var nodes =
                from n in
                    doc.DocumentNode.SelectSingleNode("//body").Descendants()
                select n;

            if (nodes != null)
            {
                var nodeList = nodes.ToList();

                // Nodes with attributes but no id get one; nodes without any attributes get one
                // unless they are text nodes.
                foreach (var node in nodeList)
                {
                    if (node.HasAttributes)
                    {
                        if (node.Attributes["id"] == null)
                        {
                            node.Attributes.Add("id", this.AtlasID.ToString());
                            this.AtlasID++;
                        }
                    }
                    else if (node.NodeType != HtmlNodeType.Text)
                    {
                        node.Attributes.Add("id", this.AtlasID.ToString());
                        this.AtlasID++;
                    }
                }
                nodeList.Clear();
            }

            // Serializes the whole document, head included; only body descendants received ids
            // above.
            string body = doc.DocumentNode.OuterHtml;

            // force self closing meta, br, image etc. tags

            doc = null;

            // The col pattern requires a space after "col", so "<colgroup>" is not matched; a col
            // element has one here because it received an id attribute above.
            string selfClosed = Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(body,
                "<meta(.*?)>", "<meta$1/>"),
                "<br(.*?)>", "<br$1/>"),
                "<img(.*?)>", "<img$1/>"),
                "<hr(.*?)>", "<hr$1/>"),
                "<col (.*?)>", "<col $1/>");

            // Normalizing again recomposes characters in the re-serialized output, for example "e"
            // followed by U+0301 into "é".
            return selfClosed.Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Keeps only the file name, so "in/report.docx" is stored as "report.docx".
        /// </summary>
        public void setDocumentName(string filepath)
        {
            documentName = Path.GetFileName(filepath);
        }

        /// <summary>
        /// An assembly full name has the form "Name, Version=…, Culture=…"; the first
        /// comma-separated part is the name, and the text after "=" in the second part is the
        /// version. The leading space of the second part stays in front of "=" and does not reach
        /// the version.
        /// </summary>
        protected void GetAssemblyMetadata(ref string name, ref string version)
        {
            string[] assemblyMeta = System.Reflection.Assembly.GetCallingAssembly().FullName.Split(',');
            string[] assemblyVersion = assemblyMeta[1].Split('=');

            name = assemblyMeta[0];
            version = assemblyVersion[1];
        }

        /// <summary>
        /// Returns the doctype, an opening html tag and a complete head with UTF-8 charset tags, a
        /// generator tag and a fixed title; the body and the closing html tag are left to the
        /// caller, as SaveEmpty does.
        /// </summary>
        public string CreateHeader()
        {
            StringBuilder headSB = new StringBuilder();
            headSB.Append("<!DOCTYPE html>\n<html>");
            headSB.Append("<head>");
            headSB.Append("<meta charset=\"utf-8\"/><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>");
            headSB.Append("<meta name=\"generator\" content=\"pure text\"/>");
            headSB.Append("<title>ATLAS.ti</title>");
            headSB.Append("</head>");
            return headSB.ToString();
        }
    }
}
