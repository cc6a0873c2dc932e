/*
 * Holds one code book entry and renders it as a <code> XML fragment with its name, an optional
 * colour, a comment and group elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class RENVETIXCodeListItem
    {

        public String CodeName;
        public String CodeForegroundColor;
        public String CodeBackgroundColor;
        public String CodeComment;
        public HashSet<String> CodeGroups;

        public RENVETIXCodeListItem()
        {
            // Strings start as null so that xmlString can tell which elements to emit.
            CodeGroups = new HashSet<string>();
            CodeName = null;
            CodeForegroundColor = null;
            CodeBackgroundColor = null;
            CodeComment = null;
        }

        public void addGroupName(String groupname)
        {
            // Duplicate group names collapse, so the same group in two columns yields one <group>,
            // and output order follows HashSet enumeration.
            CodeGroups.Add(groupname);
        }

        public String xmlString()
        {

            // Without a name the whole entry is dropped.
            if (CodeName == null) return null;

            StringBuilder sb = new StringBuilder();

            sb.Append("<code>");

            sb.Append("<name>");
            sb.Append(SecurityElement.Escape(CodeName));
            sb.Append("</name>");

            if ((CodeForegroundColor != null) &&
                (CodeForegroundColor.Length > 0) &&
                (CodeForegroundColor != null))
            {
                sb.Append("<color>");
                // The colour is written unescaped; the importer only assigns values that start
                // with '#'.
                sb.Append(CodeForegroundColor);
                sb.Append("</color>");
            }

            if (CodeComment != null)
            {
                sb.Append("<comment>");
                sb.Append(SecurityElement.Escape(CodeComment));
                sb.Append("</comment>");
            }

            if (CodeGroups.Count > 0)
            {
                sb.Append("<groups>");
                foreach (String Group in CodeGroups)
                {
                    sb.Append("<group>");
                    sb.Append(SecurityElement.Escape(Group));
                    sb.Append("</group>");
                }
                sb.Append("</groups>");
            }

            sb.Append("</code>");

            // Strips vertical-tab characters, which XML 1.0 does not allow, including any left in
            // the cell text after escaping.
            return Regex.Replace(sb.ToString(), @"\v", ""); ;

        }

    }

}
