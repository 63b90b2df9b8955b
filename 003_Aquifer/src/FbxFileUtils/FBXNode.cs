using System.Collections.Generic;
using System;

namespace FbxFileUtils
{
    /// <summary>
    /// Represents an Fbx Format Node. This is the fundamental object of Fbx format.
    /// Nodes have a name, and an arbitary number of Properties or Children.
    /// See the FBX Standard documentation as 
    ///     found https://help.autodesk.com/view/FBX/2017/ENU/?guid=__files_GUID_10CDD63C_79C1_4F2D_BB28_AD2BE65A02ED_htm
    /// </summary>
    public class FbxNode : FbxNodeList
    {
        /// <summary>
        /// Name of this node
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Only the two constructors that take a property list set Id; the others leave it at 0.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Properties of this node
        /// </summary>
        public List<object> Properties = new List<object>();

        /// <summary>
        /// This list is shared by every node for the life of the process. CreateGUID adds to it and
        /// no shown code removes entries, so IDs are unique within one run.
        /// </summary>
        private static List<long> IdList = new List<long>();

        /// <summary>
        /// The value of this node, short hand for <see cref="Properties"/>[0]
        /// </summary>
        public object Value
        {
            get
            {
                // Value is Properties[0]. Reading it from an empty list gives null, and setting it
                // on an empty list appends the first property.
                if (Properties.Count >= 1)
                    return Properties[0];
                return null;
            }
            set
            {
                if (Properties.Count < 1)
                    Properties.Add(value);
                else
                    Properties[0] = value;
            }
        }

        /// <summary>
        /// Simple value to test if this node is empty
        /// </summary>
        public bool IsEmpty => (string.IsNullOrEmpty(Name) && Properties.Count == 0 && Nodes.Count == 0);

        /// <summary>
        /// Creates a new Fbx Node
        /// </summary>
        public FbxNode() { }

        /// <summary>
        /// Create a new Fbx Node
        /// </summary>
        /// <param name="name">Name of this new node</param>
        /// <param name="empty">if this node should have a child node</param>
        public FbxNode(string name, bool empty = false)
        {
            Name = name;

            // With empty set, Nodes holds one blank child, for which IsEmpty is true.
            if (empty)
                Nodes = new List<FbxNode> { new FbxNode() };
        }

        public FbxNode(string name, object value, bool empty = false)
        {
            Name = name;
            Value = value;

            if (empty)
                Nodes = new List<FbxNode> { new FbxNode() };
        }

        public FbxNode(string name, List<object> properties, bool empty = false)
        {
            Name = name;
            // The generated ID is placed ahead of the given properties, so Properties[0] and Value
            // hold the ID.
            Id = CreateGUID();
            Properties = new List<object> { Id };
            Properties.AddRange(properties);

            if (empty)
                Nodes = new List<FbxNode> { new FbxNode() };
        }

        public FbxNode(string name, long id, List<object> properties, bool empty = false)
        {
            Name = name;
            Id = id;
            // The list is used as given, and id is not added to it.
            Properties = properties;

            if (empty)
                Nodes = new List<FbxNode> { new FbxNode() };
        }

        public static long CreateGUID()
        {
            Random randomGen = new Random();
            // An ID joins a seven-digit and an eight-digit number. For example, 1234567 and
            // 87654321 give 123456787654321. Random.Next excludes its upper bound, so the first
            // part ranges from 1000000 to 1999998.
            long n1 = randomGen.Next(1000000, 1999999);
            long n2 = randomGen.Next(10000000, 99999999);
            long newID = Convert.ToInt64(n1.ToString() + n2.ToString());

            // A new ID is drawn until one is not already in IdList.
            while (IdList.Contains(newID))
            {
                n1 = randomGen.Next(1000000, 1999999);
                n2 = randomGen.Next(10000000, 99999999);
                newID = Convert.ToInt64(n1.ToString() + n2.ToString());
            }

            IdList.Add(newID);

            return newID;
        }
    }
}
