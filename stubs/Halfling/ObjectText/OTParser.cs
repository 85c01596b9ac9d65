// Small working replacement for the Halfling engine library that ships with Cosmoteer, written from
// what CosmoteerModUpgrader calls: reads ObjectText into nodes that keep every character of it.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    internal class OTParser
    {
        internal static readonly Regex s_comment = new Regex(@"//[^\r\n]*|/\*[\s\S]*?\*/");
        // Between nodes: white space, ';', ',' and comments. Between a name and its value: white space and comments.
        static readonly Regex s_gap = new Regex(@"\G(?:[\s;,]|//[^\r\n]*|/\*[\s\S]*?\*/)*");
        static readonly Regex s_space = new Regex(@"\G(?:\s|//[^\r\n]*|/\*[\s\S]*?\*/)*");
        // A name, a bare value or a reference; a <file> part may hold spaces.
        static readonly Regex s_word = new Regex(@"\G(?:<[^>]*>|(?!//|/\*)[^\s{}\[\]=:;,""])+");
        static readonly Regex s_string = new Regex(@"\G""(?:\\[\s\S]|[^""\\])*""");
        // A math expression: parentheses, and what follows them on the line up to a separator.
        static readonly Regex s_expression = new Regex(@"\G\((?>[^()]+|\((?<open>)|\)(?<-open>))*(?(open)(?!))\)(?:[^\r\n;,}\]/]|/(?![/*]))*(?<!\s)");

        readonly String m_text;
        Int32 m_position;

        OTParser(String text)
        {
            m_text = text;
        }

        /// <summary>Reads the text as the body of the owner, a group with no brackets.</summary>
        internal static void Parse(OTGroupNode owner, String text)
        {
            OTParser parser = new OTParser(text);
            parser.ParseBody(owner, '\0');
        }

        internal static OTNodeCollection ParseNodes(String text)
        {
            OTGroupNode group = new OTGroupNode();
            Parse(group, text);
            return group.Children;
        }

        void ParseBody(OTNode owner, Char close)
        {
            while (true)
            {
                owner.Children.Gaps.Add(Read(s_gap, null));
                if (close == '\0' ? m_position == m_text.Length : At(close))
                {
                    if (close != '\0')
                        m_position++;
                    return;
                }
                OTNode node = owner is OTListNode ? ParseValue(false) : ParseGrouped();
                node.Parent = owner;
                owner.Children.Nodes.Add(node);
            }
        }

        OTNode ParseGrouped()
        {
            String name = Read(s_word, "a name");
            Int32 start = m_position;
            Read(s_space, null);
            String basePath = null;
            if (At(':'))
            {
                m_position++;
                Read(s_space, null);
                basePath = Read(s_word, "a base");
                Read(s_space, null);
                if (!At('{'))
                    throw Error("'{'");
            }
            else if (At('='))
            {
                m_position++;
                Read(s_space, null);
            }
            String mid = m_text.Substring(start, m_position - start);
            OTNode node = ParseValue(true);
            node.Name = name;
            node.Mid = mid;
            if (node is OTGroupNode group)
                group.BasePath = basePath;
            return node;
        }

        OTNode ParseValue(Boolean grouped)
        {
            if (At('{') || At('['))
            {
                Char close = At('[') ? ']' : '}';
                OTNode node = At('[') ? new OTListNode() : grouped ? new OTGroupedGroupNode() : new OTListedGroupNode();
                m_position++;
                ParseBody(node, close);
                return node;
            }
            String raw = At('"') ? Read(s_string, "a closing '\"'") : At('(') ? Read(s_expression, "a closing ')'") : Read(s_word, "a value");
            OTFieldNode field = grouped ? new OTGroupedFieldNode() : raw.StartsWith('&') ? new OTReferenceNode() : new OTListedFieldNode();
            field.Raw = raw;
            return field;
        }

        Boolean At(Char c) => m_position < m_text.Length && m_text[m_position] == c;

        String Read(Regex regex, String expected)
        {
            Match match = regex.Match(m_text, m_position);
            if (!match.Success)
                throw Error(expected);
            m_position += match.Length;
            return match.Value;
        }

        FormatException Error(String expected) =>
            new FormatException($"ObjectText: {expected} expected at line {m_text.Take(m_position).Count(c => c == '\n') + 1}, near '{m_text.Substring(m_position, Math.Min(20, m_text.Length - m_position))}'.");
    }
}
