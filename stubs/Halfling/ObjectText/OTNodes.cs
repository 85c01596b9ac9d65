// Small working replacement for the Halfling engine library that ships with Cosmoteer, written from
// what CosmoteerModUpgrader calls: the nodes of an ObjectText file. Each node keeps its own text, so a
// file saved unedited is the same byte for byte, and an edit changes only the text of what it touches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    /// <summary>Any node: a file, a group, a list or a field.</summary>
    public interface IOTNode
    {
    }

    /// <summary>A node that stands in a group, under its name.</summary>
    public interface IOTGroupedNode : IOTNode
    {
        String Name { get; set; }
        String GetDefiningText();
        void Format(OTFormatter formatter);
    }

    /// <summary>A node that stands in a list.</summary>
    public interface OTListedNode : IOTNode
    {
    }

    public abstract class OTNode : IOTNode
    {
        /// <summary>The group or list this node stands in; null for a file.</summary>
        internal OTNode Parent;
        /// <summary>The text between the name and the value, such as " = " or " : base\n".</summary>
        internal String Mid = "";

        /// <summary>Null for a file and for a list's items.</summary>
        public String Name { get; set; }

        public OTFile FileRoot => Parent == null ? (OTFile)this : Parent.FileRoot;

        public String PathWithFile => Parent == null ? FileRoot.FilePath : $"{Parent.PathWithFile}/{Name ?? Parent.Children.Nodes.IndexOf(this).ToString()}";

        internal Int32 Depth => Parent == null ? -1 : Parent.Depth + 1;

        internal OTGroupNode EnclosingGroup
        {
            get
            {
                OTNode node = Parent;
                while (node != null && !(node is OTGroupNode))
                    node = node.Parent;
                return (OTGroupNode)node;
            }
        }

        /// <summary>The children of a group or a list; null for a field.</summary>
        internal virtual OTNodeCollection Children => null;

        /// <summary>The text of the value: a field's value as written, or a group or list with its brackets.</summary>
        internal abstract String ValueText { get; }

        public String GetDefiningText() => Name == null ? ValueText : Name + Mid + ValueText;

        public String GetBodyText() => ValueText;

        public void Format(OTFormatter formatter) => formatter.Layout(this);

        /// <summary>Follows names separated by '/' ('..' for the enclosing group), as group[name] looks them up.</summary>
        internal OTNode FindAtPath(String path)
        {
            OTNode node = this;
            foreach (String name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = name == ".." ? node?.EnclosingGroup : (node as OTGroupNode)?[name] as OTNode;
            return node;
        }
    }

    public class OTGroupNode : OTNode, IEnumerable<IOTGroupedNode>
    {
        /// <summary>The base after ':', as written; null where there is none.</summary>
        internal String BasePath;

        internal OTGroupNode()
        {
            LocalChildren = new OTGroupedNodeCollection(this);
        }

        public OTGroupedNodeCollection LocalChildren { get; }

        internal override OTNodeCollection Children => LocalChildren;

        internal override String ValueText => "{" + LocalChildren.Text + "}";

        /// <summary>The group's own child of that name, else its base's; a base that can't be found is passed over.</summary>
        public IOTGroupedNode this[String name] => LocalChildren[name] ?? (BasePath == null ? null : (OTReferenceNode.Resolve(this, BasePath.TrimStart('&')) as OTGroupNode)?[name]);

        public Boolean Contains(String name) => this[name] != null;

        public Boolean ExistsAtPath(String path) => FindAtPath(path) != null;

        public IEnumerator<IOTGroupedNode> GetEnumerator() => LocalChildren.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class OTGroupedGroupNode : OTGroupNode, IOTGroupedNode
    {
    }

    internal class OTListedGroupNode : OTGroupNode, OTListedNode
    {
    }

    public class OTFile : OTGroupNode
    {
        static readonly Dictionary<String, OTFile> s_files = new Dictionary<String, OTFile>();

        public OTFile(String path)
        {
            FilePath = Path.GetFullPath(path);
            OTParser.Parse(this, File.ReadAllText(FilePath));
            s_files[FilePath] = this;
        }

        public String FilePath { get; }

        internal override String ValueText => LocalChildren.Text;

        /// <summary>Each file is read once, so every edit made to it is saved with it.</summary>
        internal static OTFile Load(String path) => s_files.TryGetValue(Path.GetFullPath(path), out OTFile file) ? file : new OTFile(path);

        public void Save() => File.WriteAllText(FilePath, ValueText);
    }

    public class OTListNode : OTNode, IOTGroupedNode, OTListedNode, IEnumerable<OTListedNode>
    {
        internal OTListNode()
        {
            LocalChildren = new OTNodeCollection(this);
        }

        public OTNodeCollection LocalChildren { get; }

        internal override OTNodeCollection Children => LocalChildren;

        internal override String ValueText => "[" + LocalChildren.Text + "]";

        public IEnumerator<OTListedNode> GetEnumerator() => LocalChildren.Nodes.Cast<OTListedNode>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class OTFieldNode : OTNode
    {
        static readonly Regex s_plainWord = new Regex(@"^[\w.\-]+$");

        /// <summary>The value as written: a quoted string with its quotes and escapes, a word, a reference or an expression.</summary>
        internal String Raw;

        internal override String ValueText => Raw;

        /// <summary>The value, a quoted one without its quotes; a plain word is written bare, anything else quoted.</summary>
        public String Value
        {
            get => Raw.StartsWith('"') ? Regex.Replace(Raw.Substring(1, Raw.Length - 2), @"\\([\s\S])", "$1") : Raw;
            set => Raw = Quote(value);
        }

        internal static String Quote(String value) => s_plainWord.IsMatch(value) ? value : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    public class OTGroupedFieldNode : OTFieldNode, IOTGroupedNode
    {
    }

    internal class OTListedFieldNode : OTFieldNode, OTListedNode
    {
    }

    /// <summary>A list item written '&amp;path'.</summary>
    public class OTReferenceNode : OTFieldNode, OTListedNode
    {
        /// <summary>The path after '&amp;', as written.</summary>
        public String Target => Value.Substring(1);

        public OTNode FindFinalTarget() => Resolve(this, Target);

        /// <summary>
        /// The node a path names, read from the group the holder is written in, or from the file in '&lt;...&gt;'
        /// relative to the holder's file; where that node is a reference too, the node it names. Null where it
        /// can't be found: a path from '/' starts at the game's rules, and the game's own files are not here.
        /// </summary>
        internal static OTNode Resolve(OTNode holder, String target)
        {
            OTNode node = holder.EnclosingGroup;
            if (target.StartsWith('<'))
            {
                Int32 end = target.IndexOf('>');
                String path = Path.Combine(Path.GetDirectoryName(holder.FileRoot.FilePath), target.Substring(1, end - 1).Replace('\\', '/'));
                node = File.Exists(path) ? OTFile.Load(path) : null;
                target = target.Substring(end + 1);
            }
            else if (target.StartsWith('/'))
                node = null;

            node = node?.FindAtPath(target);
            return node is OTFieldNode field && field.Value.StartsWith('&') ? Resolve(field, field.Value.Substring(1)) : node;
        }
    }
}
