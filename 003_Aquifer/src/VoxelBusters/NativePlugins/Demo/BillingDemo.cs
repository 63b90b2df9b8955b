/*
 * Declares an empty billing demo deriving from NPDisabledFeatureDemo.
 */
using UnityEngine;
using VoxelBusters.Utility;

namespace VoxelBusters.NativePlugins.Demo
{
    public class BillingDemo : NPDisabledFeatureDemo
    {
    }
}
