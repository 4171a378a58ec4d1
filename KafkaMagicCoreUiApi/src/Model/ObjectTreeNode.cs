/*
 * One node of a recursive tree. It holds an id, a label, a cluster id, an untyped payload, a type
 * string and its child nodes.
 */
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model
{
    public class ObjectTreeNode
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string ClusterId { get; set; }
        public object Data { get; set; }
        public string Type { get; set; }
        public List<ObjectTreeNode> Children { get; set; }
    }
}
