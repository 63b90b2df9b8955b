namespace FbxFileUtils
{
    /// <summary>
    /// Versions of the Fbx format. The value is the number stored in the binary header and in
    /// FBXHeaderExtension/FBXVersion, e.g. 7400 for FBX 7.4. From 7500 on, the binary node records
    /// use 64-bit offsets.
    /// </summary>
    public enum FbxVersion
    {
        v6000 = 6000,
        v6100 = 6100,
        v7000 = 7000,
        v7100 = 7100,
        v7200 = 7200,
        v7300 = 7300,
        v7400 = 7400,
        v7500 = 7500,
        v7600 = 7600,
        v7700 = 7700
    }
}
