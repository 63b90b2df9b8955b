/*
 * Declares an empty cloud services demo deriving from NPDisabledFeatureDemo.
 */
using VoxelBusters.Utility;

namespace VoxelBusters.NativePlugins.Demo
{
    public class CloudServicesDemo : NPDisabledFeatureDemo
    {
    }
}
