/*
 * Names the three coordinate planes: XY, XZ and YZ.
 */
namespace BoingKit
{
    public enum TwoDPlaneEnum
    {
        XY,
        XZ,
        YZ,
    }
}
