/*
 * Three levels, from Permissive through Checked to Strict.
 */
namespace FbxFileUtils
{
    public enum ErrorLevel
    {
        Permissive,
        Checked,
        Strict
    }
}
