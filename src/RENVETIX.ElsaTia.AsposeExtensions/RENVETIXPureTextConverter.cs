/*
 * Turns a plain text file into an HTML page with one paragraph per line and special characters
 * escaped. ParseText builds the body by scanning characters with a small TextStates machine, joins
 * it to the base class header, then reparses the result with HtmlAgilityPack to drop empty spans.
 * The page is written out as UTF-8 in Unicode normal form C.
 */
using System.Text;
using Aspose.Words;
using Aspose.Cells;

using System.IO;
using System;

using System.Collections.Generic;
using System.Linq;


using HtmlAgilityPack;



namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class RENVETIXPureTextConverter : GarsaNo
    {
        public RENVETIXPureTextConverter() : base() { }

        public RENVETIXPureTextConverter(IConverterCallback callback) : base(callback) { }

        /// <summary>
        /// Reads infile with Encoding.Default. Example: "a\r\n\r\nb" first yields
        /// "&lt;p&gt;&lt;span&gt;a&lt;/span&gt;&lt;/p&gt;&lt;p&gt;&lt;span&gt;&lt;/span&gt;&lt;/p&gt;&lt;p&gt;&lt;span&gt;b&lt;/span&gt;&lt;/p&gt;",
        /// and the cleanup below replaces the empty middle span with a br.
        /// </summary>
        public void ParseText(string infile, string outfile)
        {
            setDocumentName(infile);

            TextStates textstate = TextStates.NORMAL;
            StringBuilder sb = new StringBuilder();
            // The pre-wrap style keeps runs of spaces visible, since spaces are copied unchanged.
            sb.Append("<body style=\"white-space:pre-wrap\"");
			sb.Append(GetAtlasID());
			sb.Append("><p><span>");
            string fileContent = File.ReadAllText(infile, Encoding.Default);
            int filelen = fileContent.Length;
            for (int i = 0; i < filelen; i++)
            {
                char ch = fileContent[i];
                switch (ch)
                {
                    case ' ':
                        sb.Append(" ");
                        break;
                    // Each markup-significant character is written as an entity, so the source
                    // text cannot form tags in the output.
                    case '<':
                        CheckBreak(ref sb, textstate);
                        sb.Append("&lt;");
                        textstate = TextStates.NORMAL;
                        break;
                    case '>':
                        CheckBreak(ref sb, textstate);
                        sb.Append("&gt;");
                        textstate = TextStates.NORMAL;
                        break;
                    case '&':
                        CheckBreak(ref sb, textstate);
                        sb.Append("&amp;");
                        textstate = TextStates.NORMAL;
                        break;
                    case '"':
                        CheckBreak(ref sb, textstate);
                        sb.Append("&quot;");
                        textstate = TextStates.NORMAL;
                        break;
                    case '\'':
                        CheckBreak(ref sb, textstate);
                        sb.Append("&#39;");
                        textstate = TextStates.NORMAL;
                        break;
                    // Tabs are dropped from the output.
                    case '\t':
                        CheckBreak(ref sb, textstate);  
                        textstate = TextStates.NORMAL;                  
                        break;                        
                    // A carriage return is never written and only changes state, so "\r\n" gives a
                    // single paragraph break from the newline, and a lone "\r" leaves no trace.
                    case '\r':
                        if (textstate == TextStates.CARRIAGEBREAK)
                            continue;
                        if (textstate == TextStates.BREAK)
                            textstate = TextStates.CARRIAGEBREAK;
                        else
                            textstate = TextStates.CARRIAGE;
                        break;
                    case '\n':
                        sb.Append("</span></p><p><span>");
                        textstate = TextStates.NEWLINE;
                        break;
                    default:
                        if (textstate == TextStates.BREAK) {
                            sb.Append("<p><br /></p>");
                        }
                        // Any other character, including non-ASCII text, is copied unchanged.
                        sb.Append(ch);
                        textstate = TextStates.NORMAL;
                        break;
                }
            }
            sb.Append("</span></p></body></html>");
            string content = CreateHeader() + sb.ToString();
            sb.Clear();

            // OptionFixNestedTags lets the parser close the paragraphs and spans built above
            // before they are inspected.
            HtmlDocument doc = new HtmlDocument();
            doc.OptionFixNestedTags = true;
            uint surpressed = 0;
            doc.LoadHtml(content);
            var spaceless = doc.DocumentNode.SelectSingleNode("//body").Descendants();
            if (spaceless != null)
            {
                // The descendants are copied into a list first because nodes are removed while
                // looping over them.
                foreach (HtmlNode e in spaceless.ToList())
                {
                    if (e.Name == "span" && !e.HasChildNodes) {
                        Logger.LogTotal("found empty span, remove it");
                        HtmlNode parent = e.ParentNode;
                        e.Remove();
                        surpressed++;
                        // it was the only child
                        if (parent != null && !parent.HasChildNodes) {
                            // An emptied paragraph gets a br so the blank line stays in the page
                            // rather than leaving an empty paragraph.
                            HtmlNode newParagraph = HtmlNode.CreateNode("<br />");
                            parent.AppendChild(newParagraph);
                            Logger.LogTotal("-> but inserted a br" );
                        }
                    }
                }
            }
            Logger.LogTotal("surpressed " + surpressed + " spans");

            
            // Written as UTF-8 after form C normalization, whatever encoding the input was read
            // with.
            File.WriteAllText(outfile, doc.DocumentNode.OuterHtml.Normalize(NormalizationForm.FormC), Encoding.UTF8);

            return;
        }

        private void CheckBreak(ref StringBuilder sb, TextStates textState)
        {
            if (textState == TextStates.BREAK)
            {
                sb.Append("<br/>");
            }
        }

    }



}
