namespace FbxFileUtils
{
    /// <summary>
    /// Represents a Fbx Document
    /// </summary>
    public class FbxDocument : FbxNodeList
    {
        /// <summary>
        /// FBX Format Version
        /// </summary>
        public FbxVersion Version { get; set; }

        /// <summary>
        /// Creates a new Fbx Document
        /// </summary>
        public FbxDocument()
        {
        }

        /// <summary>
        /// Creates a new Fbx Document
        /// </summary>
        /// <param name="version">the version to create with</param>
        public FbxDocument(FbxVersion version)
        {
            // Only this constructor sets Version; the parameterless one leaves it at the default
            // value of FbxVersion.
            Version = version;
        }
    }
}
