// Small working replacement for the Halfling engine library that ships with Cosmoteer, written from
// what CosmoteerModUpgrader calls: reads and writes strings, booleans and lists of strings at paths.
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.ObjectText;

namespace Halfling.Serialization.ObjectText
{
    public class ObjectTextSerializer
    {
        /// <summary>The flag CosmoteerModUpgrader passes changes nothing that it reads or writes, so it is not kept.</summary>
        public ObjectTextSerializer(Boolean flag)
        {
        }

        public T ReadFromPath<T>(IOTNode node, String path) =>
            Read<T>(((OTNode)node).FindAtPath(path) ?? throw new KeyNotFoundException($"Nothing at '{path}' in '{((OTNode)node).PathWithFile}'."));

        public T ReadOptionalFromPath<T>(IOTNode node, String path, T defaultValue = default)
        {
            OTNode found = ((OTNode)node).FindAtPath(path);
            return found == null ? defaultValue : Read<T>(found);
        }

        /// <summary>Sets the value at the path; a node whose kind changes is replaced, a missing one added at the end.</summary>
        public void WriteToPath<T>(IOTNode node, String path, T value)
        {
            Int32 slash = path.LastIndexOf('/');
            OTGroupNode group = (OTGroupNode)(slash < 0 ? node : ((OTNode)node).FindAtPath(path.Substring(0, slash)));
            String name = path.Substring(slash + 1);
            IOTGroupedNode old = group.LocalChildren[name];
            String text = value is List<String> list ? $"{name} = [{String.Join(", ", list.Select(OTFieldNode.Quote))}]" : $"{name} = {OTFieldNode.Quote((String)(Object)value)}";
            if (old is OTGroupedFieldNode field && value is String newValue)
                field.Value = newValue;
            else if (old != null)
                group.LocalChildren.Replace(old, text);
            else
                group.LocalChildren.Add(text);
        }

        static T Read<T>(OTNode node)
        {
            if (typeof(T) == typeof(List<String>))
                return (T)(Object)((OTListNode)node).LocalChildren.Nodes.Select(item => ((OTFieldNode)item).Value).ToList();
            String value = ((OTFieldNode)node).Value;
            return typeof(T) == typeof(Boolean) ? (T)(Object)Boolean.Parse(value) : (T)(Object)value;
        }
    }
}
