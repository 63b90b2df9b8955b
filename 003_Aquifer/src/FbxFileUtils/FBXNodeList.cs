using System;
using System.Collections.Generic;

namespace FbxFileUtils
{
    /// <summary>
    /// The indexers return the first matching child or null, and skip null entries. The id indexer
    /// matches a child whose first property is that long id; a child with another or no first
    /// property doesn't match.
    /// </summary>
    public abstract class FbxNodeList
    {
        /// <summary>
        /// Short hand indexer to retrieve a child node by name
        /// </summary>
        /// <param name="name"></param>
        public FbxNode this[string name] => Nodes.Find(n => n != null && n.Name == name);

        /// <summary>
        /// Short hand indexer to retrieve a child node by id
        /// </summary>
        /// <param name="id"></param>
        public FbxNode this[long id] => Nodes.Find(n => n != null && n.Value is long value && value == id);

        /// <summary>
        /// Get a relative node, ex: GetRelative("SubNode/Categories/Category")
        /// </summary>
        /// <param name="path"></param>
        public FbxNode GetRelative(string path)
        {
            // Empty segments are skipped, so leading, trailing or doubled slashes have no effect.
            // A segment that is not found ends the walk with null.
            string[] parts = path.Split('/');

            FbxNodeList target = this;

            foreach (var n in parts)
            {
                if (n == "")
                    continue;

                target = target[n];

                if (target == null)
                    break;
            }

            // With no segments, the result is this object if it is a node, and null otherwise.
            return target as FbxNode;
        }

        /// <summary>
        /// Child Nodes of this node
        /// </summary>
        public List<FbxNode> Nodes { get; set; } = new List<FbxNode>();
    }
}
