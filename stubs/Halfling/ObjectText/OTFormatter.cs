// Small working replacement for the Halfling engine library that ships with Cosmoteer, written from
// what CosmoteerModUpgrader calls: lays a node out like the game's own files.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    public static class OTFormatters
    {
        public static readonly OTFormatter HumanReadable = new OTFormatter();
    }

    public class OTFormatter
    {
        /// <summary>
        /// One child a line, indented with tabs by its depth in the file; a group's brackets on lines of their own
        /// under its name; a list of plain values on one line. Values and comments are kept.
        /// </summary>
        internal void Layout(OTNode node)
        {
            OTNodeCollection children = node.Children;
            Boolean oneLine = children == null || (node is OTListNode && children.Nodes.All(child => child is OTFieldNode) && !children.Gaps.Any(OTParser.s_comment.IsMatch));
            String indent = new String('\t', node.Depth);
            if (node.Name != null)
                node.Mid = oneLine ? " = " : (node is OTGroupNode group && group.BasePath != null ? " : " + group.BasePath : "") + "\n" + indent;
            if (children == null)
                return;

            for (Int32 i = 0; i < children.Gaps.Count; i++)
            {
                Boolean closing = i == children.Nodes.Count;
                children.Gaps[i] = oneLine ? (i == 0 || closing ? "" : ", ") : Gap(children.Gaps[i], indent + "\t", closing ? indent : indent + "\t");
            }
            foreach (OTNode child in children.Nodes)
                Layout(child);
        }

        /// <summary>The comments of a gap, a trailing one kept on its line, then a new line indented for what follows.</summary>
        static String Gap(String old, String commentIndent, String endIndent)
        {
            StringBuilder gap = new StringBuilder();
            Int32 end = 0;
            foreach (Match comment in OTParser.s_comment.Matches(old))
            {
                gap.Append(old.IndexOf('\n', end, comment.Index - end) < 0 ? " " : "\n" + commentIndent).Append(comment.Value);
                end = comment.Index + comment.Length;
            }
            return gap.Append('\n').Append(endIndent).ToString();
        }
    }
}
