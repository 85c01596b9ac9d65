// Small working replacement for the Halfling engine library that ships with Cosmoteer, written from
// what CosmoteerModUpgrader calls: the children of a group or a list, with the text between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    public class OTNodeCollection
    {
        internal readonly OTNode Owner;
        internal readonly List<OTNode> Nodes = new List<OTNode>();
        /// <summary>Gaps[i] is the text before Nodes[i] (white space, separators, comments); the last is the text before the closing bracket.</summary>
        internal readonly List<String> Gaps = new List<String>();

        internal OTNodeCollection(OTNode owner)
        {
            Owner = owner;
        }

        public Int32 Count => Nodes.Count;

        public Int32 IndexOf(IOTNode node) => Nodes.IndexOf(node as OTNode);

        internal String Text
        {
            get
            {
                StringBuilder text = new StringBuilder();
                for (Int32 i = 0; i < Nodes.Count; i++)
                    text.Append(Gaps[i]).Append(Nodes[i].GetDefiningText());
                return text.Append(Gaps[Nodes.Count]).ToString();
            }
        }
    }

    public class OTGroupedNodeCollection : OTNodeCollection, IEnumerable<IOTGroupedNode>
    {
        static readonly Regex s_restOfLine = new Regex(@"^(?:[;,]|[^\S\r\n])*(?://[^\r\n]*)?(?=\r?\n)");

        internal OTGroupedNodeCollection(OTGroupNode owner) : base(owner)
        {
        }

        public IOTGroupedNode this[String name] => (IOTGroupedNode)Nodes.FirstOrDefault(node => node.Name == name);

        public Boolean Contains(String name) => this[name] != null;

        public Boolean Remove(String name) => Remove(this[name]);

        public Boolean Remove(IOTNode node)
        {
            Int32 index = IndexOf(node);
            if (index < 0)
                return false;
            Nodes.RemoveAt(index);
            // What stood on its line after it goes with it; where the gaps hold no lines, the one after it goes,
            // but where it was the last child the closing bracket keeps its own.
            String before = Gaps[index];
            String after = Gaps[index + 1];
            Int32 lineEnd = before.LastIndexOf('\n');
            Match restOfLine = s_restOfLine.Match(after);
            Gaps[index] = lineEnd >= 0 && restOfLine.Success ? before.Substring(0, lineEnd).TrimEnd('\r') + after.Substring(restOfLine.Length) : index == Nodes.Count ? after : before;
            Gaps.RemoveAt(index + 1);
            return true;
        }

        public void Clear()
        {
            Nodes.Clear();
            Gaps.RemoveRange(0, Gaps.Count - 1);
        }

        public IList<IOTGroupedNode> Add(String text) => Insert(Count, text);

        /// <summary>Parses the text as nodes and puts them where child 'index' stood.</summary>
        public IList<IOTGroupedNode> Insert(Int32 index, String text)
        {
            OTNodeCollection parsed = OTParser.ParseNodes(text);
            List<String> gaps = parsed.Gaps;
            if (index == Count)
            {
                // After the last child, separated from it as it is from the child before it.
                gaps[0] = (Count == 0 ? Gaps[0] : Separator(Gaps[Count - 1])) + gaps[0];
                gaps.RemoveAt(gaps.Count - 1);
                Gaps.InsertRange(index, gaps);
            }
            else
            {
                // The child that stood there follows after the white space the text ends with, else the one it had.
                String after = gaps[gaps.Count - 1].Length > 0 ? gaps[gaps.Count - 1] : Separator(Gaps[index]);
                Gaps[index] += gaps[0];
                gaps.RemoveAt(0);
                gaps[gaps.Count - 1] = after;
                Gaps.InsertRange(index + 1, gaps);
            }
            foreach (OTNode node in parsed.Nodes)
                node.Parent = Owner;
            Nodes.InsertRange(index, parsed.Nodes);
            return parsed.Nodes.Cast<IOTGroupedNode>().ToList();
        }

        /// <summary>Puts the node the text holds in the place of the old one.</summary>
        internal void Replace(IOTGroupedNode old, String text)
        {
            OTNode node = OTParser.ParseNodes(text).Nodes[0];
            node.Parent = Owner;
            Nodes[IndexOf(old)] = node;
        }

        /// <summary>What of a gap follows its last comment; a space where nothing would keep two nodes apart.</summary>
        static String Separator(String gap)
        {
            Match comment = OTParser.s_comment.Matches(gap).LastOrDefault();
            String tail = comment == null ? gap : gap.Substring(comment.Index + comment.Length);
            return tail.Length > 0 ? tail : " ";
        }

        public IEnumerator<IOTGroupedNode> GetEnumerator() => Nodes.Cast<IOTGroupedNode>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
