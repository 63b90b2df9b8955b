/*
 * Gradient direction is vertical, horizontal or either diagonal; gradient mode is global or local.
 */
namespace UnityEngine.UI.Extensions
{
    public enum GradientDir
    {
        Vertical,
        Horizontal,
        DiagonalLeftToRight,
        DiagonalRightToLeft
    }

    public enum GradientMode
    {
        Global,
        Local
    }
}
